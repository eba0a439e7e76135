/*
 * Builds the module, submodule and functionality menu a user may see for an institute and
 * application type, using Dapper over the injected connection. GetUserModules first gets the
 * institute's active package and the user's role IDs through the two helper methods. It then
 * queries the permitted submodules and feeds their IDs into a second query for functionalities.
 * Finally it nests both results into modules in memory. The helpers rethrow their errors, so every
 * failure ends in GetUserModules' catch as an unsuccessful response.
 */
using Dapper;
using System.Data;
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.Response;
using UserRoleManagement_API.DTOs.ServiceResponse;
using UserRoleManagement_API.Repository.Interfaces;

namespace UserRoleManagement_API.Repository.Implementations
{
    public class MobileRepository : IMobileRepository
    {
        private readonly IDbConnection _connection;

        public MobileRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        public async Task<ServiceResponse<List<ModuleModel>>> GetUserModules(UserMobileRequest request)
        {
            // Dapper expands each IN @RoleID into one parameter per list item. SelectedInstitute
            // chooses whose rows are read: the request's institute only when role 13 is among the
            // roles and a role-13 row exists for this app type and institute, otherwise 0. For
            // example, roles {13} at institute 7 read institute 7's rows if such a row exists,
            // else rows under 0, while roles {2} always read 0. DISTINCT drops copies that arise
            // when several roles map the same submodule.
            string  getModulesQuery = @"

                DECLARE 
                    @IsApp INT = @ApplicationTypeID,
                    @PrimaryInstituteID INT = @InstituteID,
                    @PacID INT = @PackageID;
                
                 WITH SelectedInstitute AS(
                     SELECT
                         CASE
                             WHEN 13 in @RoleID THEN
                                 ISNULL(
                                     (
                                        SELECT TOP 1 @PrimaryInstituteID  FROM tblUserRoleSettingMapping 
                                        WHERE ApplicationTypeID = @IsApp  AND RoleID = 13  AND InstituteID = @PrimaryInstituteID
                                     ), 0
                                 )
                             ELSE 0
                         END AS TargetInstituteID
                 ),
                
                 RoleModules AS (
                    SELECT
                        UserRole.ModuleID, UserRole.SubmoduleID,  sub.SubModuleName,  mod.ModuleName,  sub.Submodulemappingid,  sub.SubModuleOrder
                    FROM   tblUserRoleSettingMapping AS UserRole
                    Right JOIN  tblSubModule sub ON sub.SubModuleID = UserRole.SubmoduleID AND sub.IsActive = 1
                    Right JOIN  tblModule mod ON mod.ModuleID = UserRole.ModuleID and mod.IsActive=1
                    CROSS JOIN SelectedInstitute AS si
                    WHERE
                        UserRole.RoleID in  @RoleID
                        AND UserRole.ApplicationTypeID = @IsApp
                        AND UserRole.InstituteID = si.TargetInstituteID
                )
                SELECT DISTINCT rm.*
                FROM RoleModules rm
                WHERE 
                    rm.Submodulemappingid = -1
                    OR EXISTS (
                        SELECT 1 
                        FROM tblPackageModuleMapping pmm
                        WHERE pmm.SubModuleID = rm.Submodulemappingid and PackageID= @PacID
                    );
       ";

            // Types 1 and 5 read tblRoleFunctionality rows for the roles and submodules. Every
            // other type reads tblStudentRoleFunctionality for the request's institute if any of
            // the roles has a mapping row there for this app type, otherwise for institute 0.
            // Unlike the module query, this institute choice does not require role 13.
            string functionalitiesQuery = @"
            
                DECLARE 
                    @UserType INT = @UserTypeID,           -- 1 = employee, otherwise student
                    @PrimaryInstituteID INT = @InstituteID,
                    @IsApp INT = @ApplicationTypeID;
                
                IF (@UserType = 1 OR  @UserType = 5 )
                BEGIN
                    -- Employee functionalities
                    WITH employeeFunctionalities AS (
                        SELECT 
                            roleFun.FunctionalityId, roleFun.SubModuleID, fun.Functionality
                        FROM tblRoleFunctionality AS roleFun
                        RIGHT JOIN tblFunctionality AS fun  ON fun.IsActive = 1 AND roleFun.FunctionalityId = fun.FunctionalityID
                        WHERE roleFun.RoleID IN @RoleID and roleFun.SubModuleID in @SubModules
                        GROUP BY roleFun.FunctionalityId, roleFun.SubModuleID, fun.Functionality
                    )
                    SELECT * FROM employeeFunctionalities;
                END
                ELSE
                BEGIN
                    -- Student functionalities
                    DECLARE @TargetInstituteID INT = CASE
                        WHEN EXISTS (
                            SELECT 1
                            FROM tblUserRoleSettingMapping
                            WHERE RoleID IN @RoleID
                              AND ApplicationTypeID = @IsApp
                              AND InstituteID = @PrimaryInstituteID
                        )
                        THEN @PrimaryInstituteID
                        ELSE 0
                    END;

                    ;WITH studentFunctions AS (
                         SELECT 
                          roleFun.FunctionalityId, roleFun.SubModuleID, fun.Functionality
                         FROM tblStudentRoleFunctionality  as roleFun
                         INNER JOIN tblFunctionality AS fun  ON fun.IsActive = 1 AND roleFun.FunctionalityId = fun.FunctionalityID 
                         WHERE roleFun.InstituteId = @TargetInstituteID
                           AND roleFun.SubModuleID in @SubModules
                           AND roleFun.IsActive = 1
                         GROUP BY roleFun.FunctionalityId, roleFun.SubModuleID, fun.Functionality
                     )
                    SELECT * FROM studentFunctions;
                END

            ";
            try
            {
                // Dapper opens and closes a closed connection around each call by itself, so
                // opening it here keeps one session open for all four queries. The synchronous
                // Open runs on a thread-pool thread.
                if (_connection.State == ConnectionState.Closed)
                    await Task.Run(() => _connection.Open());



                // QueryFirstOrDefaultAsync<int> yields 0 when the institute has no active package
                // row. Then only submodules whose Submodulemappingid is -1 pass the package
                // filter, unless package 0 has mapping rows.
                int PackageID  = await getPackageIDByInstituteID(request.InstituteID);

                // Must run before both queries, which use this list in their IN @RoleID filters.
                List<int> userRoles = await getUserRolesByUserID(request.UserID, request.UserTypeID, request.InstituteID);

                var resultData = await _connection.QueryAsync<SubmoduleSqlResponse>(
                    getModulesQuery,
                    new { PackageID = PackageID, RoleID = userRoles,  InstituteID = request.InstituteID, ApplicationTypeID = request.IsAppID }
                );

                // These IDs restrict the functionality query, so functionalities of submodules the
                // user cannot see are never fetched.
                var submoduleIDs = resultData.Select(x => x.SubModuleID).ToList();


                var functionalities = await _connection.QueryAsync<FunctionalitiesModel>(functionalitiesQuery,
                        new { RoleID = userRoles, InstituteID = request.InstituteID, UserTypeID = request.UserTypeID, ApplicationTypeID = request.IsAppID, SubModules = submoduleIDs }
                );

                // Groups rows by module ID and name, keeping modules in order of first appearance.
                // Each module's submodules are sorted by SubModuleOrder, and each submodule gets
                // the functionalities with its SubModuleID. Dapper matched column names such as
                // ModuleID to these properties regardless of case.
                var groupedModules = resultData.GroupBy(r => new { r.ModuleId, r.ModuleName })
                    .Select(g => new ModuleModel
                    {
                        ModuleId = g.Key.ModuleId,
                        ModuleName = g.Key.ModuleName,
                        SubModuleDetailss = g.OrderBy(s => s.SubModuleOrder).Select(s => new SubModuleModel
                        {
                            SubModuleID = s.SubModuleID,
                            SubModuleName = s.SubModuleName,
                            Functionalities = functionalities
                                        .Where(fun => fun.SubModuleID == s.SubModuleID)
                                        .ToList()
                        }).ToList()
                    })
                    .ToList();

                return new ServiceResponse<List<ModuleModel>>(true, "Modules fetched successfully.", groupedModules);
            }
            catch (Exception ex)
            {
                // Any exception, including those rethrown by the helpers, becomes an unsuccessful
                // response with the exception message and an empty list, so callers never receive
                // the exception itself.
                return new ServiceResponse<List<ModuleModel>>(false, ex.Message, new List<ModuleModel>());
            }
        }

        /// <summary>
        /// Type 2 always gets role 13 and type 5 role 2, without a database call. Any other type
        /// reads the roles mapped to the user ID as EmployeeID at the institute, which may give an
        /// empty list.
        /// </summary>
        public async Task<List<int>> getUserRolesByUserID(int UserID,int UserType,int InstituteID)
        {
            try
            {
                if (UserType == 2)
                {
                    return new List<int> { 13 };
                }
                else if(UserType == 5)  // if emp data is updated on emp id not on user id
                {
                    return new List<int> { 2 };
                }
                else
                {
                    var roleIds = await _connection.QueryAsync<int>("SELECT RoleID FROM tblUserRoleMapping WHERE EmployeeID = @UserID AND Institute_id = @InstituteID",new { UserID = UserID, InstituteID = InstituteID});
                    return roleIds.ToList();
                }
                 
            }catch (Exception) { 
                // Rethrows with the original stack so GetUserModules' catch handles it.
                throw;
            }
        }

        public async Task<int> getPackageIDByInstituteID(int InstituteID)
        {
            try
            {
                return await _connection.QueryFirstOrDefaultAsync<int>("SELECT PackageID FROM tblInstitutePackage WHERE Institute_id = @InstituteID AND IsActive = 1", new { InstituteID = InstituteID});
            }
            catch (Exception)
            {
                throw;
            }
        }

    }   
}
