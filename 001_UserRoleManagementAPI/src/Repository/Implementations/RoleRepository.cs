/*
 * Reads and writes roles, their employee assignments, and the module, submodule and functionality
 * permissions attached to them, using Dapper over one injected IDbConnection that every method
 * shares. Methods that open the connection first check that it is closed, and those with a finally
 * block close it there. Multi-statement writes run inside one transaction that commits before a
 * success reply and rolls back on any exception. Every method returning ServiceResponse catches
 * its errors and replies with a 500 carrying the exception message; DeleteEmployeeFromRoleAsync
 * rethrows, and GetImageAsPathUrl returns an empty string. The readers build module trees in
 * memory: flat rows are grouped by ID, functionalities are attached to their submodule, and
 * submodules to their module or parent submodule.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;
using UserRoleManagement_API.Models;
using UserRoleManagement_API.Repository.Interfaces;

namespace UserRoleManagement_API.Repository.Implementations
{
    /// <summary>
    /// Holds no state besides the connection, so the open and close bookkeeping in each method is
    /// what decides the state the next call finds it in.
    /// </summary>
    public class RoleRepository : IRoleRepository
    {
        /// <summary>
        /// Shared by every method of an instance. Transactions begun on it are bound to it, so each
        /// statement that belongs to a transaction has to be given that transaction explicitly.
        /// </summary>
        private readonly IDbConnection _connection;

        /// <summary>
        /// The repository opens and closes this connection but never disposes it.
        /// </summary>
        public RoleRepository(IDbConnection connection)
        {
            _connection = connection;
        }
        /// <summary>
        /// Creates a role from request.Role, always with isDefault 0, and maps every employee in
        /// request.UserRoleMappings to it in one transaction. Replies 201 with the string Success,
        /// or 500 with the exception message after rollback.
        /// </summary>
        public async Task<ServiceResponse<string>> SetRolePermission(SetRolePermissionRequest request)
        {
            // BeginTransaction needs an open connection. Only the Closed state is checked, so a
            // connection that is already open is reused as it is.
            if (_connection.State == ConnectionState.Closed) _connection.Open();

            // While this transaction is pending, a command on the same connection that is not
            // given the transaction fails, which is why each Dapper call below passes it.
            using var transaction = _connection.BeginTransaction();
            try
            {
                // Insert into tbl_UserRole
                var roleInsertQuery = @"INSERT INTO [tblUserRole] (UserRoleName, IsActive, InstituteID, isDefault) 
                                         VALUES (@UserRoleName, @IsActive, @InstituteID, 0);
                                         SELECT CAST(SCOPE_IDENTITY() as int)";

                // SCOPE_IDENTITY in the same batch returns the identity this insert generated,
                // cast to int so QuerySingleAsync<int> can read it. Dapper binds @UserRoleName,
                // @IsActive and @InstituteID from the properties of request.Role.
                var roleId = await _connection.QuerySingleAsync<int>(roleInsertQuery, request.Role, transaction);

                // Insert into tbl_UserRoleMapping
                var mappingQuery = @"INSERT INTO [tblUserRoleMapping] (RoleID, EmployeeID) 
                                            VALUES (@RoleID, @EmployeeID)";

                foreach (var mapping in request.UserRoleMappings)
                {
                    mapping.RoleID = roleId; // Assign inserted RoleID to mappings
                    // The mapping object itself is the parameter source, so the RoleID assigned
                    // just above is what @RoleID binds. The caller's request objects also keep the
                    // new ID afterwards.
                    await _connection.ExecuteAsync(mappingQuery, mapping, transaction);
                }

                transaction.Commit();
                return new ServiceResponse<string>(true, "Permission Set Successfully", "Success", 201);
            }
            catch (Exception ex)
            {
                // Rollback also removes the role row, so a failing mapping insert leaves no role
                // behind without its employees.
                transaction.Rollback();
                return new ServiceResponse<string>(false, ex.Message , null, 500);
            }
            finally
            {
                // Runs on both success and failure, so the shared connection is left closed for
                // the next call.
                if (_connection.State == ConnectionState.Open) _connection.Close();
            }
        }

        /// <summary>
        /// Lists every role in every institute together with the IDs of the employees mapped to it.
        /// This method never opens the connection itself; Dapper opens a closed connection for the
        /// query and closes it again afterwards.
        /// </summary>
        public async Task<ServiceResponse<List<UserRoleWithPermissionsResponse>>> GetAllUserRoles()
        {
            try
            {
                // The LEFT JOIN keeps roles that have no mappings, and ISNULL turns their missing
                // EmployeeID into 0. Such a role therefore comes back with EmployeeIDs [0] rather
                // than an empty list.
                var query = @"SELECT ur.RoleID, ur.UserRoleName, ur.IsActive, ur.InstituteID,ur.isDefault, IsNull(urm.EmployeeID,0) EmployeeID
                               FROM [tblUserRole] ur
                               LEFT JOIN [tblUserRoleMapping] urm ON ur.RoleID = urm.RoleID";

                // Multi-mapping splits each row at EmployeeID: the columns before it fill a Role,
                // and the EmployeeID column is read as the int second argument. Each row yields
                // one response whose list holds a single ID.
                var rolesWithPermissions = await _connection.QueryAsync<Role, int, UserRoleWithPermissionsResponse>(
                    query,
                    (userRole, employeeID) => new UserRoleWithPermissionsResponse
                    {
                        RoleID = userRole.RoleID,
                        UserRoleName = userRole.UserRoleName,
                        IsActive = userRole.IsActive,
                        InstituteID = userRole.InstituteID,
                        isDefault = userRole.isDefault,
                        EmployeeIDs = new List<int> { employeeID },
                    }, splitOn: "EmployeeID"
                );

                // Groups the one-row responses on all five role fields and concatenates their
                // lists. Example: rows (5, 7) and (5, 9) for role 5 become one role 5 with
                // EmployeeIDs [7, 9].
                var result = rolesWithPermissions
                    .GroupBy(rm => new { rm.RoleID, rm.UserRoleName, rm.IsActive,rm.InstituteID ,rm.isDefault })
                    .Select(g => new UserRoleWithPermissionsResponse
                    {
                        RoleID = g.Key.RoleID,
                        UserRoleName = g.Key.UserRoleName,
                        IsActive = g.Key.IsActive,
                        InstituteID = g.Key.InstituteID,
                        isDefault = g.Key.isDefault,
                        EmployeeIDs = g.SelectMany(rm => rm.EmployeeIDs).ToList(),
                    })
                    .ToList();

                return new ServiceResponse<List<UserRoleWithPermissionsResponse>>(true, "Roles Retrieved Successfully", result, 200);
            }
            catch (Exception ex)
            {
                // On failure the payload is an empty list rather than null.
                return new ServiceResponse<List<UserRoleWithPermissionsResponse>>(false, ex.Message, new List<UserRoleWithPermissionsResponse>(), 500);
            }
        }

        /// <summary>
        /// Each employee is inserted separately inside one transaction. A failure partway rolls the
        /// earlier rows back, and assigning an employee twice inserts a duplicate row unless the
        /// database forbids it.
        /// </summary>
        public async Task<ServiceResponse<string>> AssignRole(AssignRoleRequest request)
        {
            // Opened explicitly because BeginTransaction cannot start on a closed connection.
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            using var transaction = _connection.BeginTransaction();
            try
            {
                // The role must already exist, because its ID comes from the request. Institute_id
                // is written together with the role and the employee.
                var query = @"INSERT INTO [tblUserRoleMapping] (RoleID, EmployeeID, Institute_id)
                         VALUES (@RoleID, @EmployeeID,@InstituteID)";

                // An empty EmployeeIDs list inserts nothing, yet the method still commits and
                // replies 201.
                foreach (var emp in request.EmployeeIDs)
                {
                    // Each statement gets the request's RoleID and InstituteID paired with the
                    // current employee.
                    await _connection.ExecuteAsync(query, new { RoleID = request.RoleID, EmployeeID = emp, InstituteID = request.InstituteID }, transaction);
                }

                transaction.Commit();
                return new ServiceResponse<string>(true, "Role Assigned Successfully", "Success", 201);
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new ServiceResponse<string>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
            }
        }
        /// <summary>
        /// The role and its mappings are written in one transaction. If a mapping insert fails, the
        /// role row and any mappings already written are rolled back, and the caller gets a 500.
        /// </summary>
        public async Task<ServiceResponse<CreateNewRoleResponse>> CreateNewRole(CreateNewRoleRequest request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            using var transaction = _connection.BeginTransaction();
            try
            {
                // New roles are inserted as active. isDefault is not in the column list, so the
                // column's database default applies. @UserRoleName and @InstituteID bind from the
                // request object itself.
                var insertRoleQuery = @"INSERT INTO [tblUserRole] (UserRoleName, InstituteID, IsActive) 
                             VALUES (@UserRoleName, @InstituteID, 1);
                             SELECT CAST(SCOPE_IDENTITY() as int)";

                var roleID = await _connection.QuerySingleAsync<int>(insertRoleQuery, request, transaction);

                // Writes one tblUserRoleSettingMapping row per module/submodule pair under
                // request.ApplicationTypeID, and a module with no submodules writes nothing.
                // Example: module 1 with submodules {10, 11} and module 2 with {20} give three
                // rows.
                foreach (var module in request.Modules)
                {
                    foreach (var submodule in module.Submodules)
                    {
                        var insertModuleSubQuery = @"INSERT INTO [tblUserRoleSettingMapping] (RoleID, ApplicationTypeID, ModuleID, SubmoduleID) 
                                        VALUES (@RoleID, @ApplicationTypeID, @ModuleID, @SubModuleID)";

                        await _connection.ExecuteAsync(insertModuleSubQuery, new
                        {
                            RoleID = roleID,
                            ApplicationTypeID = request.ApplicationTypeID,
                            ModuleID = module.ModuleID,
                            SubModuleID = submodule.SubModuleID
                        }, transaction);
                    }
                }

                // Build the structured response
                var createdRole = new CreateNewRoleResponse
                {
                    RoleID = roleID,
                    UserRoleName = request.UserRoleName,
                    ApplicationTypeID = request.ApplicationTypeID,
                    InstituteID = request.InstituteID,
                    Modules = new List<ModuleResponse>()
                };

                // The response echoes the request's module tree with the new RoleID. It is built
                // from the input, not read back from the database.
                foreach (var module in request.Modules)
                {
                    var moduleResponse = new ModuleResponse
                    {
                        ModuleID = module.ModuleID,
                        Submodules = module.Submodules.Select(s => new SubmoduleResponse
                        {
                            SubModuleID = s.SubModuleID
                        }).ToList()
                    };

                    createdRole.Modules.Add(moduleResponse);
                }
                // Commit comes after the response is built, so an exception while building it also
                // rolls the inserts back.
                transaction.Commit();
                return new ServiceResponse<CreateNewRoleResponse>(true, "Role Created Successfully", createdRole, 201);
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new ServiceResponse<CreateNewRoleResponse>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
            }
        }

        /// <summary>
        /// Creates a role when RoleId is 0 and otherwise renames the existing one. It then brings
        /// the role's setting mappings for request.ApplicationTypeID, and its functionalities, in
        /// line with the request: rows missing from the request are deleted, new ones are inserted
        /// and rows present in both are left untouched. All of it runs in one transaction, which
        /// either commits with 201 or rolls back with a 500 whose message is prefixed by Error:.
        /// </summary>
        public async Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateNewRoleManagement(CreateNewRoleRequestSave request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            // Every statement below passes this transaction, so the role write, the deletes and
            // the inserts succeed or fail together.
            using var transaction = _connection.BeginTransaction();

            try
            {
                // 1. Handle role creation/update
                var roleQuery = request.RoleId == 0
                    ? @"INSERT INTO [tblUserRole] (UserRoleName, InstituteID, IsActive, isDefault)  
                   VALUES (@UserRoleName, @InstituteID, 1, 0);  
                   SELECT CAST(SCOPE_IDENTITY() as int);"
                    : @"UPDATE tblUserRole 
                   SET UserRoleName = @UserRoleName
                   OUTPUT inserted.RoleID 
                   WHERE RoleID = @RoleId;";

                // Both branches return one int: SCOPE_IDENTITY for the insert, OUTPUT
                // inserted.RoleID for the update. An update whose RoleId matches no row returns no
                // row, so QuerySingleAsync throws and the whole save rolls back. The update
                // changes only the name, never InstituteID.
                var roleID = await _connection.QuerySingleAsync<int>(
                    roleQuery,
                    new
                    {
                        RoleId = request.RoleId,
                        UserRoleName = request.UserRoleName,
                        InstituteID = request.InstituteID
                    },
                    transaction);

                // 2. Get existing mappings for this role
                var existingMappings = await _connection.QueryAsync<(int ModuleID, int SubModuleID)>(
                    @"SELECT ModuleID, SubModuleID 
                  FROM tblUserRoleSettingMapping 
                  WHERE RoleID = @RoleID AND ApplicationTypeID = @AppTypeID",
                    new { RoleID = roleID, AppTypeID = request.ApplicationTypeID },
                    transaction);

                // Materialised once because it is searched repeatedly below, both for the deletes
                // and for the insert check.
                var existingMappingsList = existingMappings.ToList();

                // 3. Build a list of all current requests (flattened)
                var requestMappings = request.Modules
                    .SelectMany(m => m.Submodules.Select(sm => new { m.ModuleID, sm.SubModuleID }))
                    .ToList();

                // 4. Delete mappings that are no longer in the request
                var mappingsToDelete = existingMappingsList
                    .Where(db => !requestMappings.Any(req =>
                        req.ModuleID == db.ModuleID &&
                        req.SubModuleID == db.SubModuleID))
                    .ToList();

                // Example: existing pairs (1,10) and (1,11) and request pairs (1,11) and (2,20).
                // Here (1,10) is deleted, (2,20) is inserted below and (1,11) is kept as it is.
                // The deletes and the existence check both use the list read before any change.
                foreach (var mapping in mappingsToDelete)
                {
                    await _connection.ExecuteAsync(
                        @"DELETE FROM tblUserRoleSettingMapping 
                      WHERE RoleID = @RoleID AND ApplicationTypeID = @AppTypeID AND ModuleID = @ModuleID AND SubmoduleID = @SubModuleID",
                        new
                        {
                            RoleID = roleID,
                            AppTypeID = request.ApplicationTypeID,
                            ModuleID = mapping.ModuleID,
                            SubModuleID = mapping.SubModuleID
                        },
                        transaction);
                }

                // 5. Process new/existing mappings and functionalities
                foreach (var module in request.Modules)
                {
                    // Functionalities are reconciled for every requested submodule, whether its
                    // mapping was just inserted or already existed.
                    foreach (var submodule in module.Submodules)
                    {
                        // Check if mapping exists
                        var mappingExists = existingMappingsList.Any(e =>
                            e.ModuleID == module.ModuleID &&
                            e.SubModuleID == submodule.SubModuleID);

                        // Insert mapping if new
                        if (!mappingExists)
                        {
                            // existingMappingsList is not updated after this insert, so a pair
                            // that appears twice in the request is inserted once for each
                            // occurrence.
                            await _connection.ExecuteAsync(
                                @"INSERT INTO [tblUserRoleSettingMapping]
                              (RoleID, ApplicationTypeID, ModuleID, SubmoduleID, InstituteID)
                              VALUES (@RoleID, @ApplicationTypeID, @ModuleID, @SubModuleID, @InstituteID)",
                                new
                                {
                                    RoleID = roleID,
                                    ApplicationTypeID = request.ApplicationTypeID,
                                    ModuleID = module.ModuleID,
                                    SubModuleID = submodule.SubModuleID,
                                    InstituteID = request.InstituteID
                                },
                                transaction);
                        }

                        // Get existing functionalities for this submodule
                        var existingFuncs = (await _connection.QueryAsync<int>(
                            @"SELECT FunctionalityId 
                          FROM tblRoleFunctionality 
                          WHERE RoleID = @RoleID AND SubModuleID = @SubModuleID",
                            new { RoleID = roleID, SubModuleID = submodule.SubModuleID },
                            transaction)).ToList();

                        // Get IDs from request
                        var requestFuncs = submodule.SuModuleSettingFunctionality?
                            .Select(f => f.RoleFunctionalityID)
                            .ToList() ?? new List<int>();

                        // Find functionalities to delete
                        var funcsToDelete = existingFuncs
                            .Where(f => !requestFuncs.Contains(f))
                            .ToList();

                        // A null SuModuleSettingFunctionality counts as an empty list, so every
                        // existing functionality of that submodule for this role is deleted. The
                        // read of existing functionalities matches role and submodule only, not
                        // application type.
                        foreach (var funcID in funcsToDelete)
                        {
                            await _connection.ExecuteAsync(
                                @"DELETE FROM tblRoleFunctionality 
                              WHERE RoleID = @RoleID AND SubModuleID = @SubModuleID AND FunctionalityId = @FunctionalityID",
                                new { RoleID = roleID, SubModuleID = submodule.SubModuleID, FunctionalityID = funcID },
                                transaction);
                        }

                        // Insert new functionalities
                        foreach (var funcSetting in submodule.SuModuleSettingFunctionality ?? new List<SuModuleSettingFunctionality>())
                        {
                            // Only functionality IDs that were absent before this save are
                            // inserted. An ID already stored keeps its old RoleFunctionality,
                            // IsActive and InstituteID values even if the request sends different
                            // ones.
                            if (!existingFuncs.Contains(funcSetting.RoleFunctionalityID))
                            {
                                // InstituteID here comes from each functionality entry, not from
                                // request.InstituteID.
                                await _connection.ExecuteAsync(
                                    @"INSERT INTO [tblRoleFunctionality]
                                  (RoleFunctionality, SubModuleID, IsActive, InstituteID, FunctionalityId, RoleID)
                                  VALUES (@RoleFunctionality, @SubModuleID, @IsActive, @InstituteID, @FunctionalityID, @RoleID)",
                                    new
                                    {
                                        RoleFunctionality = funcSetting.RoleFunctionality,
                                        SubModuleID = submodule.SubModuleID,
                                        IsActive = funcSetting.IsActive,
                                        InstituteID = funcSetting.InstituteID,
                                        FunctionalityID = funcSetting.RoleFunctionalityID,
                                        RoleID = roleID
                                    },
                                    transaction);
                            }
                        }
                    }
                }

                // 6. Build response
                var createdRole = new CreateNewRoleResponseManagement
                {
                    RoleID = roleID,
                    UserRoleName = request.UserRoleName,
                    ApplicationTypeID = request.ApplicationTypeID,
                    InstituteID = request.InstituteID,
                    Modules = request.Modules.Select(module => new ModuleResponseManagement
                    {
                        ModuleID = module.ModuleID,
                        Submodules = module.Submodules.Select(sub => new SubmoduleResponseManagement
                        {
                            SubModuleID = sub.SubModuleID,
                            SuModuleSettingFunctionality = sub.SuModuleSettingFunctionality?
                           .Select(func => new SuModuleSettingFunctionalityMgmt
                           {
                               RoleFunctionalityID = func.RoleFunctionalityID,
                               IsActive = func.IsActive,
                               InstituteID = func.InstituteID
                           })
                           .ToList()
                   ?? new List<SuModuleSettingFunctionalityMgmt>()
                        }).ToList()
                    }).ToList()
                };

                // Commit follows the response build, so nothing is persisted unless the whole
                // method succeeded. The reply is 201 for both create and update, and the response
                // replaces null functionality lists with empty ones.
                transaction.Commit();
                return new ServiceResponse<CreateNewRoleResponseManagement>(
                    true,
                    request.RoleId == 0 ? "Role created successfully" : "Role updated successfully",
                    createdRole,
                    201);
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new ServiceResponse<CreateNewRoleResponseManagement>(
                    false,
                    "Error: " + ex.Message,
                    null,
                    500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
            }
        }
        /// <summary>
        /// Saves, for one institute, the submodule and functionality choices of role 13. For each
        /// module, mappings no longer listed are deleted and the requested ones are inserted if
        /// missing. Each functionality row in tblStudentRoleFunctionality is then upserted, keyed
        /// by functionality, submodule and institute. The role ID is fixed in the SQL and in the
        /// response rather than read from the request, and success replies 200.
        /// </summary>
        public async Task<ServiceResponse<CreateNewRoleResponseManagement>> CreateStudentRoleManagement(CreateNewRoleRequestSave request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            // The delete filters by institute and module but not by application type. A role 13
            // mapping for that module is therefore removed under any application type when its
            // submodule is not listed.
            string deleteUncheckedData = @"DELETE tblUserRoleSettingMapping where RoleID=13 
            and InstituteID = @InstituteID and SubmoduleID not in @Submodules and ModuleID = @ModuleID
            ";
            // The delete text is prepared before the transaction begins; only its execution runs
            // inside the transaction.
            using var transaction = _connection.BeginTransaction();
            try
            {
                foreach (var module in request.Modules)
                {
                    // Dapper expands the submodule ID list into the NOT IN. An empty Submodules
                    // list expands to a subquery returning no rows, NOT IN of which is true, so
                    // every mapping of that module for the institute is deleted.
                    await _connection.ExecuteAsync(deleteUncheckedData, new { InstituteID = request.InstituteID, Submodules = module.Submodules.Select(e => e.SubModuleID).ToList(), ModuleID = module.ModuleID }, transaction);
                    foreach (var submodule in module.Submodules)
                    {
                        var insertModuleSubQuery = @"
                    IF NOT EXISTS (
                        SELECT 1 FROM tblUserRoleSettingMapping 
                        WHERE RoleID = @RoleID AND ApplicationTypeID = @ApplicationTypeID 
                              AND ModuleID = @ModuleID AND SubmoduleID = @SubModuleID 
                              AND InstituteID = @InstituteID
                    )
                    BEGIN
                        INSERT INTO tblUserRoleSettingMapping 
                            (RoleID, ApplicationTypeID, ModuleID, SubmoduleID, InstituteID)
                        VALUES 
                            (@RoleID, @ApplicationTypeID, @ModuleID, @SubModuleID, @InstituteID)
                    END";

                        // IF NOT EXISTS keeps repeated saves from duplicating a mapping. The check
                        // includes InstituteID, so each institute holds its own copy of role 13's
                        // mappings.
                        await _connection.ExecuteAsync(insertModuleSubQuery, new
                        {
                            RoleID = 13,
                            ApplicationTypeID = request.ApplicationTypeID,
                            ModuleID = module.ModuleID,
                            SubModuleID = submodule.SubModuleID,
                            InstituteID = request.InstituteID
                        }, transaction);

                        // SuModuleSettingFunctionality is iterated without a null check. A
                        // submodule sent with a null list throws, and the whole save rolls back
                        // with a 500.
                        foreach (var funcSetting in submodule.SuModuleSettingFunctionality)
                        {
                            // An existing row only has its IsActive updated; RoleFunctionality is
                            // written only when the row is first inserted. Functionalities absent
                            // from the request are neither deleted nor deactivated.
                            var insertFunctionalityQuery = @"
                        IF EXISTS (
                            /*SELECT 1 FROM tblStudentRoleFunctionality 
                            WHERE RoleFunctionalityID = @RoleFunctionalityID 
                                  AND SubModuleID = @SubModuleID */
                                   SELECT 1 FROM tblStudentRoleFunctionality 
                        WHERE FunctionalityId = @RoleFunctionalityID 
                         AND SubModuleID = @SubModuleID AND InstituteId=@InstituteId
                        )
                        BEGIN
                            UPDATE tblStudentRoleFunctionality
                            SET 
                                IsActive = @IsActive
                            WHERE FunctionalityId = @RoleFunctionalityID 
                                  AND SubModuleID = @SubModuleID AND InstituteId=@InstituteId
                                  
                        END
                        ELSE
                        BEGIN
                            INSERT INTO tblStudentRoleFunctionality 
                                (RoleFunctionality, SubModuleID, IsActive,FunctionalityId,InstituteId)
                            VALUES 
                                (@RoleFunctionality, @SubModuleID, @IsActive,@RoleFunctionalityID,@InstituteId)
                        END";

                            await _connection.ExecuteAsync(insertFunctionalityQuery, new
                            {
                                RoleFunctionalityID = funcSetting.RoleFunctionalityID,
                                RoleFunctionality = funcSetting.RoleFunctionality,
                                SubModuleID = submodule.SubModuleID,
                                IsActive = funcSetting.IsActive,
                                InstituteID = request.InstituteID
                            }, transaction);
                        }
                    }
                }

                // Build response
                var createdRole = new CreateNewRoleResponseManagement
                {
                    RoleID = 13, // Student role is fixed as 13
                    UserRoleName = "Student",
                    ApplicationTypeID = request.ApplicationTypeID,
                    InstituteID = request.InstituteID,
                    Modules = request.Modules.Select(m => new ModuleResponseManagement
                    {
                        ModuleID = m.ModuleID,
                        Submodules = m.Submodules.Select(s => new SubmoduleResponseManagement
                        {
                            SubModuleID = s.SubModuleID,
                            SuModuleSettingFunctionality = s.SuModuleSettingFunctionality.Select(f => new SuModuleSettingFunctionalityMgmt
                            {
                                RoleFunctionalityID = f.RoleFunctionalityID,
                                IsActive = f.IsActive
                            }).ToList()
                        }).ToList()
                    }).ToList()
                };

                // Replies 200, while the other save methods in this class reply 201.
                transaction.Commit();
                return new ServiceResponse<CreateNewRoleResponseManagement>(true,
                    "Student role configuration saved successfully",
                    createdRole, 200);
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new ServiceResponse<CreateNewRoleResponseManagement>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
            }
        }

        /// <summary>
        /// Sets IsActive on student modules, student submodules and student role functionalities
        /// from the request tree, in one transaction. Each UPDATE matches on its ID alone, so
        /// request.InstituteID appears only in the response and the flag changes for every row with
        /// that ID. An ID that matches nothing updates zero rows without raising an error.
        /// </summary>
        public async Task<ServiceResponse<CreateNewRoleResponseManagement>> StudentModulesUpdates(Updatestudentmodulemodal request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            // One transaction covers every level, so a failure partway undoes the module flags
            // that were already changed.
            using var transaction = _connection.BeginTransaction();
            try
            {
                // STEP 1: Update IsActive flags
                foreach (var module in request.Modules)
                {
                    var updateModuleQuery = @"
                    UPDATE [tblStudentModule]
                    SET 
                        IsActive = @IsActive
                    WHERE 
                        ModuleID = @ModuleID";

                    await _connection.ExecuteAsync(updateModuleQuery, new
                    {
                        ModuleID = module.ModuleID,
                        IsActive = module.IsActive
                    }, transaction);

                    // Submodules and functionalities are updated even when their module is set
                    // inactive; the flag at each level is written independently.
                    foreach (var submodule in module.Submodules)
                    {
                        var updateSubModuleQuery = @"
                        UPDATE [tblStudentSubModule]
                        SET 
                            IsActive = @IsActive
                        WHERE 
                            SubModuleID = @SubModuleID";

                        await _connection.ExecuteAsync(updateSubModuleQuery, new
                        {
                            SubModuleID = submodule.SubModuleID,
                            IsActive = submodule.IsActive
                        }, transaction);

                        // A null functionality list throws here and rolls back every update made
                        // so far.
                        foreach (var funcSetting in submodule.SuModuleSettingFunctionality)
                        {
                            var updateFunctionalityQuery = @"
                            UPDATE [tblStudentRoleFunctionality]
                            SET 
                                IsActive = @IsActive
                            WHERE 
                                RoleFunctionalityID = @RoleFunctionalityID";

                            await _connection.ExecuteAsync(updateFunctionalityQuery, new
                            {
                                RoleFunctionalityID = funcSetting.RoleFunctionalityID,
                                IsActive = funcSetting.IsActive
                            }, transaction);
                        }
                    }
                }

                // STEP 2: Prepare response
                var createdRole = new CreateNewRoleResponseManagement
                {
                    UserRoleName = "Student",
                    InstituteID = request.InstituteID,
                    Modules = new List<ModuleResponseManagement>()
                };

                // The response echoes the request. RoleID and ApplicationTypeID are left at their
                // defaults.
                foreach (var module in request.Modules)
                {
                    var moduleResponse = new ModuleResponseManagement
                    {
                        ModuleID = module.ModuleID,
                        Submodules = module.Submodules.Select(s => new SubmoduleResponseManagement
                        {
                            SubModuleID = s.SubModuleID,
                            SuModuleSettingFunctionality = s.SuModuleSettingFunctionality.Select(f => new SuModuleSettingFunctionalityMgmt
                            {
                                RoleFunctionalityID = f.RoleFunctionalityID,
                                IsActive = f.IsActive
                            }).ToList()
                        }).ToList()
                    };
                    createdRole.Modules.Add(moduleResponse);
                }

                transaction.Commit();
                return new ServiceResponse<CreateNewRoleResponseManagement>(true, "Modules Updated Successfully", createdRole, 201);
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new ServiceResponse<CreateNewRoleResponseManagement>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
            }
        }

        /// <summary>
        /// Returns the roles visible to an institute, each with that institute's employees mapped
        /// to it, paged in memory. The reply also carries the total role count before paging.
        /// </summary>
        public async Task<ServiceResponse<List<GetUserRolesResponse>>> GetUserRoles(GetUserRolesRequest request)
        {
            if (_connection.State == ConnectionState.Closed) _connection.Open();

            try
            {
                // Roles 1, 2 and 13 are excluded. A role shows if it belongs to institute 0 or to
                // the requested institute, or if it is marked default. The institute condition on
                // the employee join sits in ON, so an employee of another institute does not drop
                // the role row; its columns come back null instead.
                var query = @"
            SELECT
    ur.RoleID,
    ur.UserRoleName AS RoleName,
    ISNULL(epm.Employee_id, 0) AS EmployeeID,
    CONCAT(epm.First_Name, ' ', epm.Last_Name) AS EmployeeName,
    ISNULL(epm.EmpPhoto, '') AS EmpPhoto
FROM tblUserRole ur
LEFT JOIN tblUserRoleMapping urm
    ON ur.RoleID = urm.RoleID
LEFT JOIN tbl_EmployeeProfileMaster epm
    ON urm.EmployeeID = epm.Employee_id and epm.Institute_id=@InstituteID
WHERE ur.RoleID NOT IN (1, 2, 13)
  AND (ur.InstituteID IN (0, @InstituteID) OR ur.IsDefault = 1);";

                // splitOn EmployeeID puts RoleID and RoleName in the role object and EmployeeID,
                // EmployeeName and EmpPhoto in the employee object.
                var rolesWithEmployees = await _connection.QueryAsync<GetUserRolesResponse, EmployeeResponse, GetUserRolesResponse>(
                    query,
                    (role, employee) =>
                    {
                        var roleResponse = new GetUserRolesResponse
                        {
                            RoleID = role.RoleID,
                            RoleName = role.RoleName,
                            Employees = new List<EmployeeResponse>()
                        };

                        // CONCAT treats NULL as an empty string, so a row without a matching
                        // employee gets a name of a single space. IsNullOrWhiteSpace rejects it,
                        // leaving the role with an empty Employees list instead of a placeholder.
                        if (employee != null && !string.IsNullOrWhiteSpace(employee.EmployeeName))
                        {
                            employee.EmpPhoto = string.IsNullOrEmpty(employee.EmpPhoto)
                                ? ""
                                : employee.EmpPhoto;

                            roleResponse.Employees.Add(employee);
                        }

                        return roleResponse;
                    },
                    new { InstituteID = request.InstituteID },
                    splitOn: "EmployeeID"
                );

                // Merges the one-row responses of each role into a single entry with all its
                // employees, filtering out blank names again.
                var result = rolesWithEmployees
                    .GroupBy(r => new { r.RoleID, r.RoleName })
                    .Select(g => new GetUserRolesResponse
                    {
                        RoleID = g.Key.RoleID,
                        RoleName = g.Key.RoleName,
                        Employees = g.SelectMany(r => r.Employees)
                                     .Where(emp => emp != null && !string.IsNullOrWhiteSpace(emp.EmployeeName))
                                     .ToList()
                    })
                    .Select(r => {
                        if (r.Employees.Count == 0)
                        {
                            r.Employees = new List<EmployeeResponse>(); // force empty list
                        }
                        return r;
                    })
                    .ToList();

                // Paging happens after the whole result is built. Example: PageNumber 2 and
                // PageSize 10 skip 10 roles and take the next 10. PageNumber 0 gives a negative
                // skip, which LINQ treats as zero, so the first page is returned.
                var pagedRoles = result
                                   .Skip((request.PageNumber - 1) * request.PageSize)
                                   .Take(request.PageSize)
                                   .ToList();

                // result.Count is passed as the total so that callers can compute the number of
                // pages.
                return new ServiceResponse<List<GetUserRolesResponse>>(true, "User Roles Retrieved Successfully", pagedRoles, 200, result.Count);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<List<GetUserRolesResponse>>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open) _connection.Close();
            }
        }

        /// <summary>
        /// Loads one role's permission tree for an institute and application type: the role row,
        /// its mapped modules, the submodules under them and the role's functionalities for those
        /// submodules, assembled in memory. Replies 404 when the role has no setting mapping for
        /// the application type, or is neither the institute's own role nor a default one.
        /// </summary>
        public async Task<ServiceResponse<GetRolebyID>> GetUserRolesbyId(GetUserRolesbyId request)
        {
            if (_connection.State == ConnectionState.Closed) _connection.Open();

            try
            {
                // 1. Fetch Role Details
                var roleQuery = @"
            SELECT DISTINCT 
                RD.RoleID AS RoleID,
                RD.UserRoleName AS UserRoleName,
                RD.InstituteID AS InstituteID,
                MP.ApplicationTypeID AS ApplicationTypeID
            FROM tblUserRole RD
            LEFT JOIN tblUserRoleSettingMapping MP ON RD.RoleID = MP.RoleID
            LEFT JOIN tblUserRoleMapping URM ON URM.RoleID = RD.RoleID
            WHERE RD.RoleID = @RoleID 
               
              AND (RD.InstituteID = @InstituteID OR (RD.InstituteID = 0 AND RD.IsDefault = 1)) 
              AND MP.ApplicationTypeID = @IsApp";
                var roles = await _connection.QueryAsync<GetRolebyID>(roleQuery, new
                {
                    InstituteID = request.InstituteID,
                    IsApp = request.IsApp,
                    RoleID = request.RoleID
                });

                var roleList = roles.ToList();
                if (!roleList.Any())
                {
                    return new ServiceResponse<GetRolebyID>(false, "No roles found for the user", null, 404);
                }
             
                // Every row carries the requested RoleID and ApplicationTypeID, so the first row
                // is used.
                var selectedRole = roleList.First();

                // 2. Fetch Distinct Modules based on selected RoleID
                var moduleQuery = @"
            SELECT DISTINCT 
                m.ModuleID AS ModuleID, 
                m.ModuleName AS ModuleName, 
                m.IsActive AS IsActive
            FROM tblUserRoleSettingMapping rms
            INNER JOIN tblModule m ON rms.ModuleID = m.ModuleID
            WHERE rms.RoleID = @RoleID AND rms.ApplicationTypeID = @IsApp AND rms.InstituteID = @InstituteID";

                // Module mappings are filtered to the requested institute. A default role whose
                // mappings are stored only under institute 0 therefore yields no modules here.
                var modules = await _connection.QueryAsync<RoleModules>(moduleQuery, new { RoleID = selectedRole.RoleID, IsApp = selectedRole.ApplicationTypeID, InstituteID = request.InstituteID });
                var modulesList = modules.ToList();

                // 3. Fetch SubModules and Functionalities for selected Role
                string subModuleQuery = @"
            SELECT 
                sm.SubModuleID, 
                sm.SubModuleName, 
                sm.ModuleID, 
                sm.SubmoduleMappingID, 
                sm.IsActive
            FROM tblUserRoleSettingMapping rms
            INNER JOIN tblSubModule sm ON sm.SubModuleID = rms.SubmoduleID  and rms.InstituteID=@InstituteID
            WHERE rms.RoleID = @RoleID AND rms.ApplicationTypeID = @IsApp";

                var subModules = await _connection.QueryAsync<SubModulesRoles>(subModuleQuery,
                    new { RoleID = selectedRole.RoleID, IsApp = selectedRole.ApplicationTypeID, InstituteID = request.InstituteID });
           
                var subModulesList = subModules.ToList();
                          
                // The distinct IDs feed the IN list. When there are none the query is skipped and
                // functionalities stays empty.
                var subModuleIDs = subModulesList.Select(sm => sm.SubModuleID).Distinct().ToArray();
                var functionalities = new List<RoleFunctionalityModules>();

                if (subModuleIDs.Any())
                {
                    // The CASE normalises IsActive to 0 or 1, so a NULL becomes 0.
                    string functionalityQuery = @"
                SELECT 
                    rf.FunctionalityId as RoleFunctionalityID,
                    rf.RoleFunctionality,
                    rf.SubModuleID AS SubModuleId,
                    rf.InstituteID,
                    CASE WHEN rf.IsActive = 1 THEN 1 ELSE 0 END AS IsActive
                FROM tblRoleFunctionality rf
                WHERE rf.RoleID = @RoleID AND rf.SubModuleID IN @SubModuleIDs and rf.InstituteID=@InstituteID";

                    var functionalitiesResult = await _connection.QueryAsync<RoleFunctionalityModules>(functionalityQuery, new { RoleID = selectedRole.RoleID, SubModuleIDs = subModuleIDs, InstituteID = request.InstituteID });
                    functionalities = functionalitiesResult.ToList();
                }

                // 4. Map Functionalities to SubModules and SubModules to Modules
                var modulesDict = modulesList.ToDictionary(m => m.ModuleID, m => new RoleModules
                {
                    ModuleID = m.ModuleID,
                    ModuleName = m.ModuleName,
                    IsActive = m.IsActive,
                    SubModules = new List<SubModulesRoles>()
                });

                // Each kept submodule gets the functionalities that carry its SubModuleID.
                // Submodules whose ModuleID is not among the fetched modules are dropped.
                // ToDictionary throws if two module rows share a ModuleID, and the catch reports
                // that as a 500.
                foreach (var subModule in subModulesList)
                {
                    subModule.suModuleSettingFunctionality = functionalities
                        .Where(f => f.SubModuleId == subModule.SubModuleID)
                        .ToList();

                    // Ensure subModule is attached to its corresponding module
                    if (modulesDict.ContainsKey(subModule.ModuleID))
                    {
                        modulesDict[subModule.ModuleID].SubModules.Add(subModule);
                    }
                }

                // 5. Construct the Final Response
                var response = new GetRolebyID
                {
                    RoleID = selectedRole.RoleID,
                    UserRoleName = selectedRole.UserRoleName,
                    InstituteID = selectedRole.InstituteID,
                    ApplicationTypeID = selectedRole.ApplicationTypeID,
                    Modules = modulesDict.Values.ToList()
                };

                return new ServiceResponse<GetRolebyID>(true, "User roles and modules retrieved successfully", response, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<GetRolebyID>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open) _connection.Close();
            }
        }

        /// <summary>
        /// Has the same shape as GetUserRolesbyId, with three differences. Module and submodule
        /// mappings fall back to institute 0 and the default role when the institute has none of
        /// its own. Submodules are limited to those in the institute's active packages.
        /// Functionalities are read from tblStudentRoleFunctionality for the requested institute.
        /// </summary>
        public async Task<ServiceResponse<GetRolebyID>> GetStudentRolesbyId(GetUserRolesbyId request)
        {
            if (_connection.State == ConnectionState.Closed) _connection.Open();

            try
            {
                // 1. Fetch Role Details
                var roleQuery = @"
            SELECT DISTINCT 
                RD.RoleID AS RoleID,
                RD.UserRoleName AS UserRoleName,
                RD.InstituteID AS InstituteID,
                MP.ApplicationTypeID AS ApplicationTypeID
            FROM tblUserRole RD
            LEFT JOIN tblUserRoleSettingMapping MP ON RD.RoleID = MP.RoleID
            LEFT JOIN tblUserRoleMapping URM ON URM.RoleID = RD.RoleID
            WHERE RD.RoleID = @RoleID 
              AND (RD.InstituteID = @InstituteID OR (RD.InstituteID = 0 AND RD.IsDefault = 1)) 
              AND MP.ApplicationTypeID = @IsApp";
                var roles = await _connection.QueryAsync<GetRolebyID>(roleQuery, new
                {
                    InstituteID = request.InstituteID,
                    IsApp = request.IsApp,
                    RoleID = request.RoleID
                });

                var roleList = roles.ToList();
                if (!roleList.Any())
                {
                    return new ServiceResponse<GetRolebyID>(false, "No roles found for the user", null, 404);
                }
                var selectedRole = roleList.First();

                // 2. Fetch Distinct Modules based on selected RoleID
                var moduleQuery = @"
            SELECT DISTINCT 
                m.ModuleID AS ModuleID, 
                m.ModuleName AS ModuleName, 
                m.IsActive AS IsActive
            FROM tblUserRoleSettingMapping rms
            INNER JOIN tblModule m ON rms.ModuleID = m.ModuleID
            WHERE rms.RoleID = @RoleID AND rms.ApplicationTypeID = @IsApp
              -- the institute's own mappings when it has any, else the defaults, as for the submodules
              AND rms.InstituteID = CASE WHEN EXISTS (SELECT 1 FROM tblUserRoleSettingMapping
                  WHERE RoleID = @RoleID AND ApplicationTypeID = @IsApp AND InstituteID = @InstituteID) THEN @InstituteID ELSE 0 END";

                var modules = await _connection.QueryAsync<RoleModules>(moduleQuery, new { RoleID = selectedRole.RoleID, IsApp = selectedRole.ApplicationTypeID, InstituteID = request.InstituteID });
                var modulesList = modules.ToList();

                string submoduleCheck = @"
            SELECT COUNT(1)
            FROM tblUserRoleSettingMapping
            WHERE RoleID = @RoleID 
              AND ApplicationTypeID = @IsApp 
              AND InstituteID = @InstituteID";
                  // Counts the institute's own mappings for this role and application type. Any
                  // count above zero selects the institute query, and zero selects the defaults.
                  var submoduleCount = await _connection.ExecuteScalarAsync<int>(submoduleCheck, new
                {
                    RoleID = selectedRole.RoleID,
                    IsApp = selectedRole.ApplicationTypeID,
                    InstituteID = request.InstituteID
                });
                bool useInstituteTable = submoduleCount > 0;

                // 3. Fetch SubModules and Functionalities for selected Role
                string subModuleQuery;
                // Both queries keep a submodule only if its Submodulemappingid is among the
                // SubModuleIDs of the institute's active packages, or is -1. Example: with package
                // submodules {40, 41}, a mapping ID of 41 stays, 50 is dropped and -1 always
                // stays. The institute branch also requires sm.IsActive = 1, and the default
                // branch requires the role to be marked default.
                if (useInstituteTable)
                {
                    subModuleQuery = @"
                WITH PackageSubModules AS (
    SELECT DISTINCT P.SubModuleID
    FROM tblInstitutePackage AS I
    INNER JOIN tblPackageModuleMapping AS P 
        ON I.PackageID = P.PackageID
    WHERE I.Institute_id = @InstituteID
      AND I.IsActive = 1
	  )
  SELECT 
    sm.SubModuleID, 
    sm.SubModuleName, 
    sm.ModuleID, 
    sm.SubmoduleMappingID, 
    sm.IsActive
FROM tblUserRoleSettingMapping rms
INNER JOIN tblSubModule sm ON sm.SubModuleID = rms.SubmoduleID
LEFT JOIN PackageSubModules ps 
    ON ps.SubModuleID = sm.Submodulemappingid
WHERE sm.IsActive = 1 and
   rms.RoleID = @RoleID 
  AND sm.ModuleID IN @ModuleIDs
  AND rms.ApplicationTypeID = @IsApp 
  AND rms.InstituteID = @InstituteID
   AND (
        ps.SubModuleID IS NOT NULL        
        --OR sm.Submodulemappingid = 0     
        OR sm.Submodulemappingid = -1     
      )
ORDER BY sm.SubModuleOrder;";
                }
                else
                {
                    subModuleQuery = @"
                WITH PackageSubModules AS (
    SELECT DISTINCT P.SubModuleID
    FROM tblInstitutePackage AS I
    INNER JOIN tblPackageModuleMapping AS P 
        ON I.PackageID = P.PackageID
    WHERE I.Institute_id = @InstituteID
      AND I.IsActive = 1
	  )
  SELECT 
    sm.SubModuleID, 
    sm.SubModuleName, 
    sm.ModuleID, 
    sm.SubmoduleMappingID, 
    sm.IsActive
FROM tblUserRoleSettingMapping rms
INNER JOIN tblSubModule sm ON sm.SubModuleID = rms.SubmoduleID
INNER JOIN tblUserRole ur ON ur.RoleID = rms.RoleID
LEFT JOIN PackageSubModules ps 
    ON ps.SubModuleID = sm.Submodulemappingid
WHERE rms.RoleID = @RoleID 
AND sm.ModuleID IN @ModuleIDs
  AND rms.ApplicationTypeID = @IsApp 
  AND rms.InstituteID = 0 
  AND ur.IsDefault = 1
  AND (
        ps.SubModuleID IS NOT NULL        
        --OR sm.Submodulemappingid = 0     
        OR sm.Submodulemappingid = -1     
      )
ORDER BY sm.SubModuleOrder;";
                }

                // ModuleIDs come from the module query above. With no modules, Dapper expands the
                // empty array to a subquery returning no rows, so no submodules come back.
                var subModules = await _connection.QueryAsync<SubModulesRoles>(subModuleQuery,
                    new { RoleID = selectedRole.RoleID, IsApp = selectedRole.ApplicationTypeID, InstituteID = request.InstituteID, ModuleIDs = modulesList.Select(m => m.ModuleID).ToArray() });
           
                var subModulesList = subModules.ToList();
                          
                var subModuleIDs = subModulesList.Select(sm => sm.SubModuleID).Distinct().ToArray();
                var functionalities = new List<RoleFunctionalityModules>();

                if (subModuleIDs.Any())
                {
                    // Rows are filtered by institute and submodule only. The functionality name
                    // comes from tblFunctionality through the inner join, so a row without a
                    // matching functionality is skipped.
                    string functionalityQuery = @" SELECT 
                rf.FunctionalityId as RoleFunctionalityID,
                f.Functionality AS RoleFunctionality,
                rf.SubModuleID AS SubModuleId,
                rf.InstituteID,
                CASE WHEN rf.IsActive = 1 THEN 1 ELSE 0 END AS IsActive
            FROM tblStudentRoleFunctionality rf
            INNER JOIN tblFunctionality as F ON f.FunctionalityID=rf.FunctionalityId 
            WHERE   rf.InstituteId=@InstituteId 
              AND rf.SubModuleID IN @SubModuleIDs";

                    var functionalitiesResult = await _connection.QueryAsync<RoleFunctionalityModules>(functionalityQuery, new { RoleID = selectedRole.RoleID, SubModuleIDs = subModuleIDs, InstituteID = request.InstituteID });
                    functionalities = functionalitiesResult.ToList();
                }

                // 4. Map Functionalities to SubModules and SubModules to Modules
                var modulesDict = modulesList.ToDictionary(m => m.ModuleID, m => new RoleModules
                {
                    ModuleID = m.ModuleID,
                    ModuleName = m.ModuleName,
                    IsActive = m.IsActive,
                    SubModules = new List<SubModulesRoles>()
                });

                foreach (var subModule in subModulesList)
                {
                    subModule.suModuleSettingFunctionality = functionalities
                        .Where(f => f.SubModuleId == subModule.SubModuleID)
                        .ToList();

                    // Ensure subModule is attached to its corresponding module
                    if (modulesDict.ContainsKey(subModule.ModuleID))
                    {
                        modulesDict[subModule.ModuleID].SubModules.Add(subModule);
                    }
                }

                // 5. Construct the Final Response
                var response = new GetRolebyID
                {
                    RoleID = selectedRole.RoleID,
                    UserRoleName = selectedRole.UserRoleName,
                    InstituteID = selectedRole.InstituteID,
                    ApplicationTypeID = selectedRole.ApplicationTypeID,
                    Modules = modulesDict.Values.ToList()
                };

                // InstituteID in the reply is the role's own value: the requested institute, or 0
                // for a default role.
                return new ServiceResponse<GetRolebyID>(true, "User roles and modules retrieved successfully", response, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<GetRolebyID>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open) _connection.Close();
            }
        }

        /// <summary>
        /// Merges the modules, submodules and functionalities of every role mapped to an employee
        /// into one tree for an application type. Each role is queried in turn and its results are
        /// collected in shared lists. Modules are de-duplicated by ID, and submodules and
        /// functionalities are de-duplicated when they are attached. The reply's role fields come
        /// from the first role found.
        /// </summary>
        public async Task<ServiceResponse<GetMobileModules>> GetUserRoleModules(ModalMSMFUN request)
        {
            if (_connection.State == ConnectionState.Closed) _connection.Open();

            try
            {
                // 1. Fetch Role Details
                var roleQuery = @"
            SELECT DISTINCT RD.RoleID, RD.UserRoleName, RD.InstituteID, MP.ApplicationTypeID
            FROM tblUserRole RD
            LEFT JOIN tblUserRoleSettingMapping MP ON RD.RoleID = MP.RoleID
            LEFT JOIN tblUserRoleMapping URM ON URM.RoleID = RD.RoleID
            WHERE URM.EmployeeID = @UserID 
              AND MP.ApplicationTypeID = @IsApp 
              AND (RD.InstituteID = @InstituteID OR RD.InstituteID = 0)";

                // Returns one row per role. DISTINCT collapses the repeats from the mapping joins,
                // and the WHERE conditions on both LEFT-joined tables make them behave as inner
                // joins.
                var roles = await _connection.QueryAsync<GetRolebyID>(roleQuery, new
                {
                    UserID = request.UserID,
                    IsApp = request.IsApp,
                    InstituteID = request.InstituteID
                });

                var roleList = roles.ToList();
                // No roles gives 400 here, whereas the by-ID readers reply 404.
                if (!roleList.Any())
                {
                    return new ServiceResponse<GetMobileModules>(false, "No roles found for the user", null, 400);
                }

                // Dictionary to store distinct modules
                var distinctModulesDict = new Dictionary<int, RoleModules>();
                var allSubModules = new List<SubModulesRoles>();
                var allFunctionalities = new List<RoleFunctionalityModules>();

                // Loop through each role and fetch modules, submodules, functionalities
                foreach (var userRole in roleList)
                {
                    // 2. Fetch Modules for each role
                    var moduleQuery = @"
                SELECT DISTINCT 
    m.ModuleID, 
    m.ModuleName, 
    m.IsActive, 
    m.ModuleOrder
FROM tblUserRoleSettingMapping rms
INNER JOIN tblModule m ON rms.ModuleID = m.ModuleID
WHERE rms.RoleID = @RoleID
  AND rms.ApplicationTypeID = @IsApp
  AND (rms.InstituteID = 0 OR rms.InstituteID = @InstituteID) 
  AND m.IsApp = @IsApp
  AND m.IsActive = 1
ORDER BY m.ModuleOrder;";


                    // For role IDs below 14 the institute parameter is 0, which narrows the (0 OR
                    // @InstituteID) filter to institute 0 only. Higher role IDs also see mappings
                    // stored under the requested institute. Example: role 5 reads only institute-0
                    // mappings, while role 20 reads both.
                    var modules = await _connection.QueryAsync<RoleModules>(moduleQuery, new
                    {
                        RoleID = userRole.RoleID,
                        IsApp = request.IsApp,
                        InstituteID = userRole.RoleID < 14 ? 0 : request.InstituteID
                    });
                    var modulesList = modules.ToList();

                    // 3. Fetch SubModules for this role's modules
                    var subModuleQuery = @"
                WITH PackageSubModules AS (
    SELECT DISTINCT P.SubModuleID
    FROM tblInstitutePackage AS I
    INNER JOIN tblPackageModuleMapping AS P 
        ON I.PackageID = P.PackageID
    WHERE I.Institute_id = @InstituteID
      AND I.IsActive = 1
)
SELECT DISTINCT 
    sm.SubModuleID, 
    sm.SubModuleName, 
    sm.ModuleID, 
    sm.SubmoduleMappingID, 
    sm.IsActive, 
    sm.SubModuleOrder
FROM tblSubModule sm
INNER JOIN tblUserRoleSettingMapping rms 
    ON rms.SubmoduleID = sm.SubModuleID 
   AND rms.ModuleID = sm.ModuleID
LEFT JOIN PackageSubModules ps 
    ON ps.SubModuleID = sm.Submodulemappingid
WHERE sm.IsActive = 1
  AND sm.ModuleID IN @ModuleIDs
  AND rms.ApplicationTypeID = @IsApp
  AND rms.RoleID = @RoleID
  AND (rms.InstituteID = 0 OR rms.InstituteID = @MappingInstituteID)
  AND (
        ps.SubModuleID IS NOT NULL        
        --OR sm.Submodulemappingid = 0     
        OR sm.Submodulemappingid = -1     
      )
ORDER BY sm.SubModuleOrder;";

                    // The package CTE always uses the request's institute, while
                    // MappingInstituteID follows the same below-14 rule as the module query. A
                    // submodule must also be active, belong to one of this role's modules and pass
                    // the package check.
                    var subModules = await _connection.QueryAsync<SubModulesRoles>(subModuleQuery, new
                    {
                        ModuleIDs = modulesList.Select(m => m.ModuleID).ToArray(),
                        RoleID = userRole.RoleID,
                        IsApp = request.IsApp,
                        InstituteID = request.InstituteID,
                        MappingInstituteID = userRole.RoleID < 14 ? 0 : request.InstituteID
                    });
                    var subModulesList = subModules.ToList();

                    allSubModules.AddRange(subModulesList);

                    // 4. Fetch Functionalities for this role's submodules
                    var functionalityQuery = @"
                SELECT DISTINCT 
                    rf.FunctionalityId AS RoleFunctionalityID,
                    rf.RoleFunctionality,
                    rf.SubModuleID,
                    rf.InstituteID,
                    CASE WHEN rf.IsActive = 1 THEN 1 ELSE 0 END AS IsActive
                FROM tblRoleFunctionality rf
                WHERE rf.SubModuleID IN @SubModuleIDs
                  AND rf.RoleID = @RoleID";

                    // Functionalities are read by role and submodule only, with no institute
                    // filter. An empty submodule array matches no rows.
                    var functionalitiesResult = await _connection.QueryAsync<RoleFunctionalityModules>(functionalityQuery, new
                    {
                        SubModuleIDs = subModulesList.Select(sm => sm.SubModuleID).ToArray(),
                        RoleID = userRole.RoleID
                    });
                    var functionalities = functionalitiesResult.ToList();
                    allFunctionalities.AddRange(functionalities);
                    // 5. Aggregate modules per role
                    foreach (var module in modulesList)
                    {
                        // The first role that returns a module fixes that module's name and
                        // IsActive in the merged tree.
                        if (!distinctModulesDict.ContainsKey(module.ModuleID))
                        {
                            distinctModulesDict.Add(module.ModuleID, new RoleModules
                            {
                                ModuleID = module.ModuleID,
                                ModuleName = module.ModuleName,
                                IsActive = module.IsActive,
                                SubModules = new List<SubModulesRoles>()
                            });
                        }
                    }

                }

                // Make sure submodules from all roles are under their modules
                foreach (var module in distinctModulesDict.Values)
                {
                    // A submodule goes under the module whose ModuleID it carries; its
                    // SubmoduleMappingID names a parent submodule, not a module. Grouping by
                    // SubModuleID keeps the first copy, so a submodule returned by two roles is
                    // listed once.
                    var submodulesForThisModule = allSubModules
                    .Where(sm => sm.ModuleID == module.ModuleID)
                    .GroupBy(sm => sm.SubModuleID)
                    .Select(g =>
                    {
                        // The first copy is kept, and its functionality list is replaced by the
                        // functionalities of all roles for this submodule, one per
                        // RoleFunctionalityID. Example: roles 5 and 20 both return submodule 10,
                        // with functionalities {3} and {3, 4}; the merged submodule lists 3 and 4
                        // once each.
                        var sm = g.First();
                        sm.suModuleSettingFunctionality = allFunctionalities
                            .Where(f => f.SubModuleId == sm.SubModuleID)
                            .GroupBy(f => f.RoleFunctionalityID)
                            .Select(gf => gf.First())
                            .ToList();
                        return sm;
                    })
                    .ToList();


                    // Submodules whose module was returned by no role are never attached.
                    module.SubModules.AddRange(submodulesForThisModule);
                }

                // Construct Final Aggregated Response
                var firstRole = roleList.First();
                // The role fields describe only the first role, although the modules come from all
                // of them.
                var response = new GetMobileModules
                {
                    RoleID = firstRole.RoleID,
                    UserRoleName = firstRole.UserRoleName,
                    InstituteID = firstRole.InstituteID,
                    ApplicationTypeID = firstRole.ApplicationTypeID,
                    Modules = distinctModulesDict.Values.ToList()
                };

                return new ServiceResponse<GetMobileModules>(true, "User roles and modules aggregated", response, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<GetMobileModules>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open) _connection.Close();
            }
        }


        /// <summary>
        /// The role is looked up by name across all institutes. The module tree is read from the
        /// student tables, which have no institute column here; the functionalities are the ones
        /// the request's institute saved. If several matching rows exist, TOP 1 picks one without
        /// an ORDER BY.
        /// </summary>
        public async Task<ServiceResponse<GetRolebyID>> GetStudentModules(GetStudentModulesModal request)
        {
            if (_connection.State == ConnectionState.Closed) _connection.Open();
            try
            {
                // 1. Fetch Role Details
                var roleQuery = @"SELECT top 1 RD.RoleID, UserRoleName, RD.InstituteID,MP.ApplicationTypeID
                                 FROM tblUserRole RD join tblUserRoleSettingMapping MP on RD.RoleID=MP.RoleID
								   WHERE RD.UserRoleName  = @UserRoleName";

                // Returns null for an unknown name, which is answered with 404. Because of the
                // inner join to the setting mapping, a role with no mapping rows is also reported
                // as not found.
                var userRole = await _connection.QuerySingleOrDefaultAsync<GetRolebyID>(roleQuery, new { UserRoleName = request.UserRoleName });

                if (userRole == null)
                {
                    return new ServiceResponse<GetRolebyID>(false, "Role not found", null, 404);
                }

                // 2. Fetch Modules for the Role
                var modulesQuery = @"
						SELECT  ModuleID, ModuleName, IsActive from
                                 tblStudentModule";

                // Dapper buffers results by default, so modules and subModules are in-memory
                // lists. They can be enumerated several times, and the changes made to their
                // objects below are kept.
                var modules = await _connection.QueryAsync<RoleModules>(modulesQuery);

                // 3. Fetch SubModules for each Module
                var subModulesQuery = @"SELECT sm.SubModuleID, sm.SubModuleName, sm.ModuleID, sm.IsActive
                                   FROM tblStudentSubModule sm
                                   WHERE sm.ModuleID IN @ModuleIDs";

                var subModules = await _connection.QueryAsync<SubModulesRoles>(subModulesQuery, new { ModuleIDs = modules.Select(m => m.ModuleID).ToArray() });

                // 4. Fetch Role Functionalities for SubModules
                var functionalitiesQuery = @"SELECT rf.RoleFunctionalityID, rf.RoleFunctionality, rf.SubModuleID, rf.IsActive
                                        FROM tblStudentRoleFunctionality rf
                                        WHERE rf.SubModuleID IN @SubModuleIDs AND rf.InstituteId = @InstituteID";

                // Rows here expose RoleFunctionalityID directly, unlike GetStudentRolesbyId, which
                // reads FunctionalityId. The SubModuleID column fills SubModuleId through Dapper's
                // case-insensitive column matching. An empty submodule array matches nothing.
                var functionalities = await _connection.QueryAsync<RoleFunctionalityModules>(functionalitiesQuery, new { SubModuleIDs = subModules.Select(sm => sm.SubModuleID).ToArray(), InstituteID = request.InstituteID });

                // 5. Map data together
                foreach (var module in modules)
                {
                    // Every module gets a list, empty when it has no submodules, and every
                    // submodule gets its functionality list.
                    module.SubModules = subModules.Where(sm => sm.ModuleID == module.ModuleID).Select(sm =>
                    {
                        sm.suModuleSettingFunctionality = functionalities.Where(f => f.SubModuleId == sm.SubModuleID).ToList();
                        return sm;
                    }).ToList();
                }

                // 6. Construct final response
                userRole.Modules = modules.ToList();

                return new ServiceResponse<GetRolebyID>(true, "Role details retrieved successfully", userRole, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<GetRolebyID>(false, ex.Message, null, 500);
            }
            finally
            {
                if (_connection.State == ConnectionState.Open) _connection.Close();
            }
        }
        /// <summary>
        /// Returns false when no row matched; a failed delete is thrown to the caller.
        /// </summary>
        public async Task<bool> DeleteEmployeeFromRoleAsync(DeleteEmployeeFromRoleRequest request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            try
            {
                var deleteQuery = @"
                    DELETE FROM tblUserRoleMapping
                    WHERE RoleID = @RoleID AND EmployeeID = @EmployeeID";

                // Dapper binds @RoleID and @EmployeeID from the request's properties. Every row
                // matching the pair is removed, so duplicated mappings all go at once, and any
                // count above zero reports true.
                int rowsAffected = await _connection.ExecuteAsync(deleteQuery, request);
                return rowsAffected > 0;
            }
            catch (Exception)
            {
                // throw; keeps the original stack trace, and the finally block still closes the
                // connection as the exception leaves.
                throw;
            }
            finally
            {
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
            }
        }

        /// <summary>
        /// For IsApp 0, lists the active IsApp-0 modules of each active package the institute
        /// holds, grouped per package. For any other IsApp value, lists every module with that
        /// IsApp under a single entry with PackageID 0 and an empty name. Both paths reply 404 when
        /// nothing matches.
        /// </summary>
        public async Task<ServiceResponse<List<PackagedModules>>> GetModulesbasedonPackage(Modalpackagemodules request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            try
            {
                if(request.IsApp == 0)
                {                    
                    // The CTE's GROUP BY removes repeated package/module pairs, so a module
                    // appears once per package, and a module in two packages appears under both.
                    var query = @"WITH Package AS(SELECT
                     IP.PackageID,
                     PP.PackageName,
                     MAP.ModuleID
                    FROM tblInstitutePackage IP
                    INNER JOIN tblPackage PP ON IP.PackageID=PP.PackageID
                    INNER JOIN tblPackageModuleMapping MAP ON MAP.PackageID = IP.PackageID
                    WHERE IP.Institute_id=@InstituteID AND IP.IsActive=1
                    GROUP BY IP.PackageID,PP.PackageName,MAP.ModuleID)

                    SELECT 
                    IP.PackageID,
                    ip.PackageName,
                    MM.ModuleID,
                    MM.ModuleName,
                    MM.ModuleOrder
                    FROM Package as IP
                    INNER JOIN tblModule as MM on mm.ModuleID=IP.ModuleID and MM.IsActive=1 and MM.IsApp=0";

                    var modulesList = await _connection.QueryAsync<PackageModuleRaw>(query, new { InstituteID = request.InstituteID });
                    var packageModulesList = modulesList.ToList();
                    if (!packageModulesList.Any())
                    {
                        return new ServiceResponse<List<PackagedModules>>(false, "No records found", null, 404);
                    }

                    // Grouping data in C#
                    var res = packageModulesList
                        .GroupBy(x => new { x.PackageID, x.PackageName })
                        .Select(g => new PackagedModules
                        {
                            PackageID = g.Key.PackageID,
                            PackageName = g.Key.PackageName,
                            ModulesList = g.Select(m => new ModulesList
                            {
                                ModuleID = m.ModuleID,
                                ModuleName = m.ModuleName,
                                ModuleOrder = m.ModuleOrder
                            }).ToList()
                        })
                        .ToList();

                    // Grouping on PackageID and PackageName turns rows (package 1, module 5), (1,
                    // 6) and (2, 5) into package 1 with modules 5 and 6 and package 2 with module
                    // 5.
                    return new ServiceResponse<List<PackagedModules>>(true, "Modules retrieved successfully", res, 200);
                }
                else
                {
                    // This path ignores the institute and has no IsActive filter.
                    string query = @"
                SELECT ModuleID, ModuleName, IsApp, ModuleOrder
                FROM tblModule
                WHERE IsApp = @IsApp";
                    var modules = await _connection.QueryAsync<ModulesList>(query, new { IsApp = request.IsApp });
                    var modulesList = modules.ToList();

                    if (!modulesList.Any())
                    {
                        return new ServiceResponse<List<PackagedModules>>(false, "No modules found", null, 404);
                    }
                    var res = new List<PackagedModules>()
                    {
                        new PackagedModules() { PackageID =0,PackageName="",ModulesList= modulesList }
                    };
                    return new ServiceResponse<List<PackagedModules>>(true, "Modules retrieved successfully", res, 200);
                }

            }
            catch (Exception ex)
            {
                return new ServiceResponse<List<PackagedModules>>(false, ex.Message, null, 500);
            }
        }

        /// <summary>
        /// Returns the submodules of one module with their active functionalities: all of them when
        /// PackageID is 0, otherwise only the active ones in the given package. Child submodules
        /// are linked to their parent through SubModuleMappingId. The connection is never opened
        /// here; Dapper opens and closes it around the query.
        /// </summary>
        public async Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonPackage(ModalSubModules request)
        {
            string query;

            try
            {

                if (request.PackageID == 0)
                {
                    query = @"
        SELECT 
            sm.SubModuleId,
            sm.ModuleId,
            sm.SubModuleName,
            sm.IsActive,
            sm.SubModuleMappingId,
            rf.FunctionalityID AS FunctionalityId,
            rf.Functionality AS Functionality,
            rf.SubModuleId,
            rf.IsActive
        FROM tblSubModule sm
        LEFT JOIN tblFunctionality rf 
            ON sm.SubModuleId = rf.SubModuleId AND rf.IsActive = 1
        WHERE sm.ModuleId = @ModuleId";
                }
                else
                {
                    // The inner join to tblPackageModuleMapping limits results to submodules
                    // mapped to the package. It also adds an active filter that the PackageID 0
                    // query does not have.
                    query = @"
        SELECT 
            sm.SubModuleId,
            sm.ModuleId,
            sm.SubModuleName,
            sm.IsActive,
            sm.SubModuleMappingId,
            rf.FunctionalityID AS FunctionalityId,
            rf.Functionality AS Functionality,
            rf.SubModuleId,
            rf.IsActive
        FROM tblSubModule sm
        LEFT JOIN tblFunctionality rf 
            ON sm.SubModuleId = rf.SubModuleId AND rf.IsActive = 1
        JOIN tblPackageModuleMapping PM 
            ON PM.SubModuleID = sm.SubModuleID
        WHERE sm.ModuleId = @ModuleId AND PM.PackageID = @PackageID AND sm.IsActive=1";
                }


                // Collects one object per submodule across rows, since each row carries one
                // submodule paired with at most one functionality.
                var subModuleDictionary = new Dictionary<int, SubModuleList>();

                // splitOn FunctionalityId starts the Functionalit object at that column; the
                // submodule's own columns come before it.
                var result = await _connection.QueryAsync<SubModuleList, Functionalit, SubModuleList>(
                    query,
                    (subModule, functionality) =>
                    {
                        if (!subModuleDictionary.TryGetValue(subModule.SubModuleId, out var existingSubModule))
                        {
                            existingSubModule = subModule;
                            existingSubModule.Functionalities = new List<Functionalit>();
                            existingSubModule.ChildSubModules = new List<SubModuleList>();
                            subModuleDictionary.Add(existingSubModule.SubModuleId, existingSubModule);
                        }

                        // A submodule without an active functionality arrives from the LEFT JOIN
                        // with null functionality columns. The ID check keeps such rows from
                        // adding an empty entry.
                        if (functionality != null && functionality.FunctionalityId > 0)
                        {
                            existingSubModule.Functionalities.Add(functionality);
                        }

                        return existingSubModule;
                    },new { ModuleId = request.ModuleID, PackageID = request.PackageID },
                    splitOn: "FunctionalityId"
                );

                // Every submodule is in this list, children included. The loop below also links
                // each child into its parent's ChildSubModules.
                var parentSubModules = subModuleDictionary.Values.ToList();
                var parentMap = parentSubModules.ToDictionary(sm => sm.SubModuleId);

                foreach (var subModule in parentSubModules)
                {
                    // Only a positive mapping ID that points at a submodule in this result is
                    // linked; a child whose parent is outside the result stays unlinked. Example:
                    // submodule 10 with mapping 0 and submodule 11 with mapping 10 give
                    // 10.ChildSubModules = [11].
                    if (subModule.SubModuleMappingId > 0 && parentMap.ContainsKey(subModule.SubModuleMappingId))
                    {
                        parentMap[subModule.SubModuleMappingId].ChildSubModules.Add(subModule);
                    }
                }

                // In the example above, PackageID 0 returns [10, 11] with 11 also nested under 10,
                // while any other PackageID returns [10] with 11 only nested. Mapping IDs of -1
                // never reach the top level on the package path.
                var filteredSubModules = request.PackageID == 0
                    ? parentSubModules  // ⬅️ Return all, parent + child
                    : parentSubModules.Where(sm => sm.SubModuleMappingId == 0).ToList(); // ⬅️ Return only parents


                return new ServiceResponse<List<SubModuleList>>(true, "SubModules retrieved successfully", filteredSubModules, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<List<SubModuleList>>(false, ex.Message, null, 500);
            }
        }


        /// <summary>
        /// Lists the modules an employee may open for an application type. For IsApp 3 it returns
        /// every module that any employee-mapped role has for that application type, regardless of
        /// the user and the institute. Otherwise it keeps the modules that are both in the
        /// institute's active packages and mapped to the employee's roles, and that are also active
        /// and of the matching IsApp.
        /// </summary>
        [Microsoft.AspNetCore.Authorization.AllowAnonymous]
        public async Task<ServiceResponse<List<RoleModulesList>>> GetModulesbasedonRoles(ModalModulesdynanic request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            try
            {
                string query = string.Empty;
                if (request.IsApp == 3)
                {

                    // Fetch modules mapped to any role for this application type
                    query = @"SELECT URS.ModuleID,M.ModuleName,M.ModuleOrder FROM tblUserRoleMapping AS U
                    INNER JOIN tblUserRoleSettingMapping AS URS ON URS.RoleID=U.RoleID
                    INNER JOIN tblModule AS M ON M.ModuleID=URS.ModuleID
                    WHERE  URS.ApplicationTypeID=@IsApp GROUP BY URS.ModuleID,M.ModuleName,M.ModuleOrder
                    order by M.ModuleOrder";
                }
                else
                {
                    // The inner join on ModuleID intersects the two CTEs. PackageModules has one
                    // row per package and module, so a module held through several packages yields
                    // one row per package.
                    query = @"
                --This is For Fetching Package Based SubModules.
                WITH PackageModules AS(SELECT I.PackageID,P.ModuleID FROM
                tblInstitutePackage AS I
                INNER JOIN tblPackageModuleMapping AS P ON P.PackageID=I.PackageID
                WHERE I.Institute_id=@InstituteID AND I.IsActive=1
                GROUP BY I.PackageID,P.ModuleID),
                    --This is For Role Based SubModules.
                 UserRoleMappedModules AS(SELECT ModuleID FROM tblUserRoleMapping AS U
                INNER JOIN tblUserRoleSettingMapping AS URS ON URS.RoleID=U.RoleID
                WHERE U.EmployeeID=@UserID AND URS.ApplicationTypeID=@IsApp GROUP BY ModuleID)

                SELECT M.ModuleID,MM.ModuleName,MM.ModuleOrder FROM PackageModules AS M
                INNER JOIN UserRoleMappedModules AS P ON P.ModuleID=M.ModuleID
                INNER JOIN tblModule AS MM ON MM.ModuleID=M.ModuleID AND MM.IsActive=1
                WHERE MM.IsApp=@IsApp
                ORDER BY MM.ModuleOrder";
                }

                var modules = await _connection.QueryAsync<ModulesList>(query, new
                {
                    InstituteID = request.InstituteID,
                    UserID = request.UserID,
                    IsApp = request.IsApp
                });

                var modulesList = modules.ToList();
              
                if (!modulesList.Any())
                {
                    return new ServiceResponse<List<RoleModulesList>>(false, "No roles found for the user", null, 400);
                }

                // The modules are wrapped in a single RoleModulesList with RoleID 1 and RoleName
                // Employee, whichever roles the employee holds. An empty module list gives 400.
                var res = new List<RoleModulesList>() {
                new RoleModulesList(){RoleID=1,RoleName="Employee",ModulesList= modulesList}
            };
                return new ServiceResponse<List<RoleModulesList>>(true, "Modules retrieved successfully", res, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<List<RoleModulesList>>(false, ex.Message, null, 500);
            }
        }
        /// <summary>
        /// Works like GetModulesbasedonRoles without the package check. It finds the employee's
        /// roles for the application type in institute 0 or the requested institute, gathers each
        /// role's active modules of that IsApp, and returns them de-duplicated under the same fixed
        /// RoleModulesList wrapper.
        /// </summary>
        public async Task<ServiceResponse<List<RoleModulesList>>> GetModulesbasedonRolesWithoutPackage(ModalModulesdynanic request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            try
            {
                // Fetch Role Details
                var roleQuery = @"
            SELECT DISTINCT RD.RoleID, RD.UserRoleName as RoleName
            FROM tblUserRole RD
            LEFT JOIN tblUserRoleSettingMapping MP ON RD.RoleID = MP.RoleID
            LEFT JOIN tblUserRoleMapping URM ON URM.RoleID = RD.RoleID
            WHERE URM.EmployeeID = @UserID
              AND MP.ApplicationTypeID = @IsApp
              AND (RD.InstituteID = @InstituteID OR RD.InstituteID = 0)";

                var roleList = await _connection.QueryAsync<RoleModulesList>(roleQuery, new
                {
                    InstituteID = request.InstituteID,
                    UserID = request.UserID,
                    IsApp = request.IsApp
                });

                var roleModulesList = roleList.ToList();
                if (!roleModulesList.Any())
                {
                    return new ServiceResponse<List<RoleModulesList>>(false, "No roles found for the user", null, 400);
                }

                // Collect all modules from each role
                var allModules = new List<ModulesList>();

                // Runs one query per role, and its module mappings are not filtered by institute.
                foreach (var role in roleModulesList)
                {
                    string moduleQuery = @"
                SELECT DISTINCT m.ModuleID, m.ModuleName, m.ModuleOrder
                FROM tblUserRoleSettingMapping rms
                INNER JOIN tblModule m ON rms.ModuleID = m.ModuleID
                WHERE rms.RoleID = @RoleID
                  AND rms.ApplicationTypeID = @IsApp
                  AND m.IsApp = @IsApp
                  AND m.IsActive = 1";

                    var modules = await _connection.QueryAsync<ModulesList>(moduleQuery, new
                    {
                        RoleID = role.RoleID,
                        IsApp = request.IsApp
                    });

                    allModules.AddRange(modules);
                }

                // Remove duplicates and sort by ModuleOrder
                var distinctModules = allModules
                    .GroupBy(m => m.ModuleID)
                    .Select(g => g.First())
                    .OrderBy(m => m.ModuleOrder)
                    .ToList();

                // Duplicates keep their first copy, and OrderBy is stable, so modules with equal
                // ModuleOrder stay in role order. Example: roles returning modules {5, 7} and {7,
                // 9} give 5, 7 and 9, sorted by ModuleOrder.
                var res = new List<RoleModulesList>
        {
            new RoleModulesList
            {
                RoleID = 1,
                RoleName = "Employee",
                ModulesList = distinctModules
            }
        };

                return new ServiceResponse<List<RoleModulesList>>(true, "Modules retrieved successfully", res, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<List<RoleModulesList>>(false, ex.Message, null, 500);
            }
        }

        /// <summary>
        /// Returns the top-level submodules of one module that an employee can reach, with their
        /// active functionalities and nested child submodules. A submodule qualifies when it is
        /// mapped to one of the employee's roles for the application type and is also in the
        /// institute's active packages.
        /// </summary>
        public async Task<ServiceResponse<List<SubModuleList>>> GetSubModulesbasedonRole(ModalSubModulesParams request)
        {
            string query;
            try
            {
                // The inner joins intersect the role and package CTEs, S.IsActive filters out
                // inactive submodules, and the LEFT JOIN adds one row for each active
                // functionality.
                query = @"
                --This is to Check The Package SubModules
                WITH PackageSubModule AS(SELECT I.PackageID,P.SubModuleID FROM
            tblInstitutePackage AS I
            INNER JOIN tblPackageModuleMapping AS P ON P.PackageID=I.PackageID
            WHERE I.Institute_id=@InstituteId AND I.IsActive=1 AND P.ModuleID=@ModuleID
            GROUP BY I.PackageID,P.SubModuleID),

             UserRoleMappedSubModules AS(SELECT SubmoduleID FROM tblUserRoleMapping AS U
            INNER JOIN tblUserRoleSettingMapping AS URS ON URS.RoleID=U.RoleID
            WHERE U.EmployeeID=@Userid AND URS.ApplicationTypeID=@Isapp AND URS.ModuleID=@ModuleID GROUP BY SubmoduleID)


            SELECT UM.SubmoduleID,S.ModuleID,S.SubModuleName,S.SubModuleOrder,S.Submodulemappingid ,
              rf.FunctionalityID AS FunctionalityId,
                rf.Functionality AS Functionality,
                rf.SubModuleId,
                rf.IsActive
            FROM UserRoleMappedSubModules AS UM
            INNER JOIN PackageSubModule AS P ON P.SubModuleID=UM.SubmoduleID
            INNER JOIN tblSubModule AS S ON S.SubModuleID=UM.SubmoduleID
            LEFT JOIN tblFunctionality rf ON UM.SubModuleId = rf.SubModuleId AND rf.IsActive = 1
            WHERE S.IsActive=1";

                var subModuleDictionary = new Dictionary<int, SubModuleList>();

                // Merges rows the same way as GetSubModulesbasedonPackage: the first row of a
                // submodule creates its entry, and later rows only add functionalities.
                var result = await _connection.QueryAsync<SubModuleList, Functionalit, SubModuleList>(
                    query,
                    (subModule, functionality) =>
                    {
                        if (!subModuleDictionary.TryGetValue(subModule.SubModuleId, out var existingSubModule))
                        {
                            existingSubModule = subModule;
                            existingSubModule.Functionalities = new List<Functionalit>();
                            existingSubModule.ChildSubModules = new List<SubModuleList>();
                            subModuleDictionary[existingSubModule.SubModuleId] = existingSubModule;
                        }

                        if (functionality != null && functionality.FunctionalityId > 0)
                        {
                            existingSubModule.Functionalities.Add(functionality);
                        }

                        return existingSubModule;
                    },
                    new
                    {
                        ModuleID = request.ModuleID,
                        InstituteID = request.InstituteID,
                        UserID = request.UserID,
                        Isapp = request.ApplicationTypeID
                    },
                    splitOn: "FunctionalityId"
                );

                // Convert dictionary to list
                var parentSubModules = subModuleDictionary.Values.ToList();

                // A child is nested only when its parent is in this same result.
                var parentMap = parentSubModules.ToDictionary(sm => sm.SubModuleId);
                foreach (var subModule in parentSubModules)
                {
                    if (subModule.SubModuleMappingId > 0 && parentMap.ContainsKey(subModule.SubModuleMappingId))
                    {
                        parentMap[subModule.SubModuleMappingId].ChildSubModules.Add(subModule);
                    }
                }

                // Only rows with mapping ID 0 are returned, ordered by SubModuleId. Children reach
                // the caller only through ChildSubModules, so any child whose parent was filtered
                // out is not returned.
                var res = parentSubModules.Where(sm => sm.SubModuleMappingId == 0).OrderBy(sm => sm.SubModuleId).ToList();

                return new ServiceResponse<List<SubModuleList>>(true, "SubModules retrieved successfully", res, 200);
            }
            catch (Exception ex)
            {
                return new ServiceResponse<List<SubModuleList>>(false, ex.Message, null, 500);
            }
        }


        /// <summary>
        /// Answers whether a role has a setting mapping for a module and submodule, in any
        /// institute and application type. Any matching row gives 200 Authorized, and none gives
        /// 403 Not Authorized with success false.
        /// </summary>
        public async Task<ServiceResponse<string>> GetAuthorizeStatus(ModalAuthorize request)
        {
            if (_connection.State == ConnectionState.Closed)
                _connection.Open();

            try
            {
                // Check if an entry exists in tbl_UserRoleSettingMapping
                var checkQuery = @"
                            SELECT COUNT(1) 
                            FROM tblUserRoleSettingMapping 
                            WHERE RoleID = @RoleID 
                            AND ModuleID = @ModuleID 
                            AND SubModuleID = @SubModuleID";

                // COUNT(1) always returns one row, so the scalar is 0 rather than null when
                // nothing matches.
                var entryExists = await _connection.ExecuteScalarAsync<int>(checkQuery, new
                {
                    RoleID = request.RoleID,
                    ModuleID = request.ModuleID,
                    SubModuleID = request.SubModuleID
                });

                if (entryExists > 0)
                {
                    return new ServiceResponse<string>(true, "Authorized", "Authorized", 200);
                }
                else
                {
                    return new ServiceResponse<string>(false, "Not Authorized", "Not Authorized", 403);
                }
            }
            catch (Exception ex)
            {
                return new ServiceResponse<string>(false, ex.Message, null, 500);
            }
        }
        /// <summary>
        /// Turns a stored file name into an address under a fixed base. It returns an empty string
        /// when the file cannot be found or when any error occurs.
        /// </summary>
        public string GetImageAsPathUrl(string filename)
        {
            try
            {
                string folderName = "http://files.example/Employees";
                // Backslashes are turned into forward slashes for the address only. Example: a
                // filename of emp\7.jpg gives the base followed by /emp/7.jpg.
                string fullPath = folderName + "/" + filename.Replace("\\", "/");

                // The existence check uses the raw filename relative to the process working
                // directory.
                if (!File.Exists(filename))
                {
                    return String.Empty;
                }

                return fullPath;
            }
            catch (Exception e)
            {
                // A null filename throws on Replace and ends up here, so this method never throws
                // to its caller.
                Console.WriteLine("Error generating image URL: " + e.Message);
                return String.Empty;
            }
        }
    }
}
