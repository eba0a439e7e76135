/*
 * Calls each role-management route over HTTP on rows seeded from Data/roles.sql, and calls two
 * IRoleService members that have no route through the DI container. Client seeds the script once,
 * then opens a session as user 30 of institute 300. Post and Get parse every body as JSON whatever
 * the status, so failure tests can read statusCode, success or message. Writing tests check their
 * effect with Db.Query against the tables, and read tests compare ids from the seeded rows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.Services.Interfaces;

namespace BackEnd.Tests;

/// <summary>
/// Each route of the API over HTTP, on the rows of Data/roles.sql (institute 300); routes that
/// write use institutes of their own.
/// </summary>
[Collection("api")]
public sealed class RoleManagementTests(ApiFixture api)
{
    /// <summary>
    /// This is the route prefix of every role endpoint. The mobile route has its own path.
    /// </summary>
    private const string R = "/RoleManagement/RoleManagement/";
    /// <summary>
    /// The flag is static so the script runs once across the per-test instances xUnit creates.
    /// </summary>
    private static bool s_seeded;

    private async Task<HttpClient> Client()
    {
        if (!s_seeded)
        {
            await api.Db.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data/roles.sql")));
            s_seeded = true;
        }
        // Each call adds another active session row and a new token for user 30 of institute 300.
        return await api.Client(userId: 30, instituteId: 300);
    }

    private async Task<(HttpStatusCode Status, JsonNode Body)> Post(string route, object body)
    {
        var response = await (await Client()).PostAsJsonAsync(route, body);
        // The body is parsed before any status check, so a failing route must still answer JSON,
        // or JsonNode.Parse throws.
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
    }

    private async Task<(HttpStatusCode Status, JsonNode Body)> Get(string route)
    {
        var response = await (await Client()).GetAsync(route);
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
    }

    /// <summary>
    /// Reads one integer property from each object in a JSON array, in order. A missing property
    /// makes the cast throw, which fails the test.
    /// </summary>
    private static int[] Ints(JsonNode? array, string name) => array!.AsArray().Select(n => (int)n![name]!).ToArray();

    // ── Mobile ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task GetUserModulesGivesAnEmployeesTreeFilteredByPackage()
    {
        // IsAppID 0 asks for employee 30's web tree. Only module 31 comes back, with submodules
        // 311 and 314, and 311 carries functionalities 3101 and 3102.
        var (status, body) = await Post("/Mobile/getUserModules", new { InstituteID = 300, UserID = 30, UserTypeID = 1, IsAppID = 0 });

        Assert.Equal(HttpStatusCode.OK, status);
        var module = Assert.Single(body["data"]!.AsArray())!;
        Assert.Equal(31, (int)module["moduleId"]!);
        var subs = module["subModuleDetailss"]!.AsArray();
        Assert.Equal([311, 314], Ints(subs, "subModuleID"));
        Assert.Equal([3101, 3102], Ints(subs[0]!["functionalities"], "functionalityId"));
    }

    [Fact]
    public async Task GetUserModulesGivesAStudentTheInstitutesMappingsElseTheDefaults()
    {
        // Institute 300 has its own student mappings, so a student gets only submodule 332 with
        // functionality 3104.
        var (_, own) = await Post("/Mobile/getUserModules", new { InstituteID = 300, UserID = 60, UserTypeID = 2, IsAppID = 1 });
        var module = Assert.Single(own["data"]!.AsArray())!;
        var sub = Assert.Single(module["subModuleDetailss"]!.AsArray())!;
        Assert.Equal(332, (int)sub["subModuleID"]!);
        Assert.Equal([3104], Ints(sub["functionalities"], "functionalityId"));

        // Institute 301 has no student mappings, so the defaults come back instead: modules 33 and
        // 34, with functionality 3105 under 34.
        var (_, defaults) = await Post("/Mobile/getUserModules", new { InstituteID = 301, UserID = 60, UserTypeID = 2, IsAppID = 1 });
        var modules = defaults["data"]!.AsArray();
        Assert.Equal([33, 34], Ints(modules, "moduleId"));
        Assert.Equal([3105], Ints(modules[1]!["subModuleDetailss"]![0]!["functionalities"], "functionalityId"));
    }

    // ── Roles ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task SetRolePermissionCreatesTheRoleWithItsEmployees()
    {
        // The role and its employee list go in one request. The check finds the non-default role
        // of institute 350 and its two mapped employees, which shows that both were saved.
        var (status, _) = await Post(R + "SetRolePermission", new
        {
            Role = new { UserRoleName = "Librarian", IsActive = true, InstituteID = 350 },
            UserRoleMappings = new[] { new { EmployeeID = 35 }, new { EmployeeID = 36 } }
        });

        Assert.Equal(HttpStatusCode.OK, status);
        var employees = await api.Db.Query<int>("SELECT m.EmployeeID FROM tblUserRoleMapping m JOIN tblUserRole r ON r.RoleID = m.RoleID WHERE r.InstituteID = 350 AND r.isDefault = 0 ORDER BY m.EmployeeID");
        Assert.Equal([35, 36], employees);
    }

    [Fact]
    public async Task GetAllUserRolesGroupsEmployeesAndKeepsIsDefault()
    {
        var (status, body) = await Get(R + "GetAllUserRoles");

        Assert.Equal(HttpStatusCode.OK, status);
        // Roles are keyed by roleID so that lookups do not depend on order. Role 301's employees
        // are sorted before comparing.
        var roles = body["data"]!.AsArray().ToDictionary(r => (int)r!["roleID"]!);
        Assert.Equal([30, 31], roles[301]!["employeeIDs"]!.AsArray().Select(e => (int)e!).Order());
        // Role 310, a default role, lists employee 0, and isDefault comes back as the number 1 or
        // 0, not as a boolean.
        Assert.Equal([0], roles[310]!["employeeIDs"]!.AsArray().Select(e => (int)e!));
        Assert.Equal(1, (int)roles[310]!["isDefault"]!);
        Assert.Equal(0, (int)roles[301]!["isDefault"]!);
    }

    [Fact]
    public async Task AssignRoleMapsEachEmployee()
    {
        // Each id in EmployeeIDs becomes one mapping row for role 303, saved under institute 355.
        var (status, _) = await Post(R + "AssignRole", new { RoleID = 303, EmployeeIDs = new[] { 37, 38 }, InstituteID = 355 });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal([37, 38], await api.Db.Query<int>("SELECT EmployeeID FROM tblUserRoleMapping WHERE Institute_id = 355 AND RoleID = 303 ORDER BY EmployeeID"));
    }

    [Fact]
    public async Task CreateNewRoleManagementCreatesThenBringsMappingsInLine()
    {
        // A local helper that builds one active functionality entry for institute 360 on the given
        // submodule.
        object Func(int id, int sub) => new { RoleFunctionalityID = id, RoleFunctionality = "F", SubModuleId = sub, IsActive = 1, InstituteID = 360 };
        // RoleId 0 means create. The roleID returned here is sent back below to update the same
        // role.
        var (created, body) = await Post(R + "CreateNewRoleManagement", new
        {
            RoleId = 0, UserRoleName = "Coordinator", InstituteID = 360, ApplicationTypeID = 0,
            Modules = new[] { new { ModuleID = 31, Submodules = new[] {
                new { SubModuleID = 311, SuModuleSettingFunctionality = new[] { Func(3101, 311), Func(3102, 311) } },
                new { SubModuleID = 312, SuModuleSettingFunctionality = Array.Empty<object>() } } } }
        });
        Assert.Equal(HttpStatusCode.OK, created);
        var roleId = (int)body["data"]!["roleID"]!;

        // The update drops submodule 312 and functionality 3102 and adds 313 with 3103. Afterwards
        // the tables hold exactly 311 and 313, and 3101 and 3103, so the mappings are brought in
        // line with the request, not merged into it. The name changes as well.
        var (updated, _) = await Post(R + "CreateNewRoleManagement", new
        {
            RoleId = roleId, UserRoleName = "Coordinator 2", InstituteID = 360, ApplicationTypeID = 0,
            Modules = new[] { new { ModuleID = 31, Submodules = new[] {
                new { SubModuleID = 311, SuModuleSettingFunctionality = new[] { Func(3101, 311) } },
                new { SubModuleID = 313, SuModuleSettingFunctionality = new[] { Func(3103, 313) } } } } }
        });
        Assert.Equal(HttpStatusCode.OK, updated);
        Assert.Equal(["Coordinator 2"], await api.Db.Query<string>("SELECT UserRoleName FROM tblUserRole WHERE RoleID = @roleId", new { roleId }));
        Assert.Equal([311, 313], await api.Db.Query<int>("SELECT SubmoduleID FROM tblUserRoleSettingMapping WHERE RoleID = @roleId ORDER BY SubmoduleID", new { roleId }));
        Assert.Equal([3101, 3103], await api.Db.Query<int>("SELECT FunctionalityId FROM tblRoleFunctionality WHERE RoleID = @roleId ORDER BY FunctionalityId", new { roleId }));
    }

    [Fact]
    public async Task CreateNewRoleManagementForAMissingRoleFailsWithoutSaving()
    {
        // RoleId 9999 does not exist. The HTTP status and the body's statusCode disagree: 400 over
        // the wire and 500 inside the body.
        var (status, body) = await Post(R + "CreateNewRoleManagement", new { RoleId = 9999, UserRoleName = "X", InstituteID = 361, ApplicationTypeID = 0, Modules = Array.Empty<object>() });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(500, (int)body["statusCode"]!);
    }

    [Fact]
    public async Task CreateStudentRoleManagementReplacesUncheckedSubmodulesAndUpsertsFunctionalities()
    {
        // Existing rows for institute 365: submodule 331 is mapped to role 13, and functionality
        // 3104 is active.
        await api.Db.Execute("INSERT INTO tblUserRoleSettingMapping (RoleID, ApplicationTypeID, ModuleID, SubmoduleID, InstituteID) VALUES (13, 1, 33, 331, 365)");
        await api.Db.Execute("INSERT INTO tblStudentRoleFunctionality (RoleFunctionality, SubModuleID, IsActive, FunctionalityId, InstituteId) VALUES ('View', 332, 1, 3104, 365)");
        // The request lists only submodule 332, so the mapping to 331 gives way to 332.
        // Functionality 3104 is updated to inactive, and 3106 is inserted as active.
        var (status, _) = await Post(R + "CreateStudentRoleManagement", new
        {
            RoleId = 13, UserRoleName = "Student", InstituteID = 365, ApplicationTypeID = 1,
            Modules = new[] { new { ModuleID = 33, Submodules = new[] { new { SubModuleID = 332, SuModuleSettingFunctionality = new[] {
                new { RoleFunctionalityID = 3104, RoleFunctionality = "View", SubModuleId = 332, IsActive = 0 },
                new { RoleFunctionalityID = 3106, RoleFunctionality = "Print", SubModuleId = 332, IsActive = 1 } } } } } }
        });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal([332], await api.Db.Query<int>("SELECT SubmoduleID FROM tblUserRoleSettingMapping WHERE RoleID = 13 AND InstituteID = 365"));
        // The rows are turned into Id:Active strings so they can be compared as one sequence in
        // FunctionalityId order.
        Assert.Equal(["3104:False", "3106:True"], (await api.Db.Query<(int Id, bool Active)>(
            "SELECT FunctionalityId, IsActive FROM tblStudentRoleFunctionality WHERE InstituteId = 365 ORDER BY FunctionalityId")).Select(f => $"{f.Id}:{f.Active}"));
    }

    [Fact]
    public async Task GetUserRolesPagesTheInstitutesRolesAndCountsThemAll()
    {
        // Two pages of size 2 together cover the 4 roles of institute 300. totalCount on page 1 is
        // 4, which counts every role, not just the rows of that page.
        var (status, page1) = await Get(R + "GetUserRoles?InstituteID=300&PageNumber=1&PageSize=2");
        var (_, page2) = await Get(R + "GetUserRoles?InstituteID=300&PageNumber=2&PageSize=2");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(4, (int)page1["totalCount"]!);
        var all = page1["data"]!.AsArray().Concat(page2["data"]!.AsArray()).ToList();
        Assert.Equal([301, 302, 303, 310], all.Select(r => (int)r!["roleID"]!).Order());
        var teacher = all.Single(r => (int)r!["roleID"]! == 301)!;
        // Employees come back as names. Role 303 has none and gives an empty array rather than
        // null.
        Assert.Equal(["Asha Rao", "Ben Das"], teacher["employees"]!.AsArray().Select(e => (string)e!["employeeName"]!).Order());
        Assert.Empty(all.Single(r => (int)r!["roleID"]! == 303)!["employees"]!.AsArray());
    }

    [Fact]
    public async Task GetUserRolesbyIdGivesTheRolesModulesAndFunctionalities()
    {
        // IsApp 0 for role 301 gives one module with submodules 311 and 312. Under 311, the first
        // functionality is active and the second is not.
        var (status, body) = await Get(R + "GetUserRolesbyId?RoleID=301&InstituteID=300&IsApp=0");

        Assert.Equal(HttpStatusCode.OK, status);
        var module = Assert.Single(body["data"]!["modules"]!.AsArray())!;
        var subs = module["subModules"]!.AsArray();
        Assert.Equal([311, 312], Ints(subs, "subModuleID"));
        Assert.Equal([true, false], subs[0]!["suModuleSettingFunctionality"]!.AsArray().Select(f => (bool)f!["isActive"]!));

        // Role 302 has nothing for IsApp 1. The answer is HTTP 400, with 404 as statusCode in the
        // body.
        var (missing, none) = await Get(R + "GetUserRolesbyId?RoleID=302&InstituteID=300&IsApp=1");
        Assert.Equal(HttpStatusCode.BadRequest, missing);
        Assert.Equal(404, (int)none["statusCode"]!);
    }

    [Fact]
    public async Task GetStudentRolesbyIdUsesTheInstitutesMappingsElseTheDefaults()
    {
        // Role 13 in institute 300 uses that institute's own mapping: submodule 332 with
        // functionality 3104.
        var (status, own) = await Get(R + "GetStudentRolesbyId?RoleID=13&InstituteID=300&IsApp=1");
        Assert.Equal(HttpStatusCode.OK, status);
        var ownSubs = own["data"]!["modules"]!.AsArray().SelectMany(m => m!["subModules"]!.AsArray()).ToList();
        Assert.Equal([332], ownSubs.Select(s => (int)s!["subModuleID"]!));
        Assert.Equal([3104], Ints(ownSubs[0]!["suModuleSettingFunctionality"], "roleFunctionalityID"));

        // Institute 302 has no student mapping of its own, so the defaults come back: submodules
        // 331 and 341, compared after sorting.
        var (_, defaults) = await Get(R + "GetStudentRolesbyId?RoleID=13&InstituteID=302&IsApp=1");
        Assert.Equal([331, 341], defaults["data"]!["modules"]!.AsArray().SelectMany(m => m!["subModules"]!.AsArray()).Select(s => (int)s!["subModuleID"]!).Order());
    }

    [Fact]
    public async Task DeleteEmployeeFromRoleRemovesAMappingOnce()
    {
        // A fresh mapping gives the first delete something to remove. The second delete then finds
        // nothing and answers 400 with success false.
        await api.Db.Execute("INSERT INTO tblUserRoleMapping (RoleID, EmployeeID, Institute_id) VALUES (303, 39, 300)");

        var (deleted, _) = await Post(R + "DeleteEmployeeFromRole", new { RoleID = 303, EmployeeID = 39 });
        var (again, body) = await Post(R + "DeleteEmployeeFromRole", new { RoleID = 303, EmployeeID = 39 });

        Assert.Equal(HttpStatusCode.OK, deleted);
        Assert.Equal(HttpStatusCode.BadRequest, again);
        Assert.False((bool)body["success"]!);
    }

    [Fact]
    public async Task StudentModulesUpdatesSetsTheFlags()
    {
        // Module 39, submodule 391 and a functionality under institute 0 are created for this
        // test, all active. OUTPUT returns the new functionality's id for the request.
        await api.Db.Execute("INSERT INTO tblStudentModule VALUES (39, 'Library', 1); INSERT INTO tblStudentSubModule VALUES (391, 'Books', 39, 1)");
        var funcId = (await api.Db.Query<int>("INSERT INTO tblStudentRoleFunctionality (RoleFunctionality, SubModuleID, IsActive, FunctionalityId, InstituteId) OUTPUT INSERTED.RoleFunctionalityID VALUES ('Borrow', 391, 1, 3901, 0)")).Single();

        // All three flags are sent as 0. The UNION ALL query below reads the module, the submodule
        // and the functionality, and each must now be false.
        var (status, _) = await Post(R + "StudentModulesUpdates", new
        {
            InstituteID = 300,
            Modules = new[] { new { ModuleID = 39, IsActive = 0, Submodules = new[] { new { SubModuleID = 391, IsActive = 0,
                SuModuleSettingFunctionality = new[] { new { RoleFunctionalityID = funcId, IsActive = 0 } } } } } }
        });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal([false, false, false], await api.Db.Query<bool>(
            "SELECT IsActive FROM tblStudentModule WHERE ModuleID = 39 UNION ALL SELECT IsActive FROM tblStudentSubModule WHERE SubModuleID = 391 UNION ALL SELECT IsActive FROM tblStudentRoleFunctionality WHERE RoleFunctionalityID = @funcId", new { funcId }));
    }

    // ── Modules ─────────────────────────────────────────────────────────────

    [Fact]
    public async Task GetModulesbasedonPackageGroupsWebModulesByPackageAndListsAppModules()
    {
        // Web: institute 300's modules are grouped under its package 30 (Basic), which holds
        // module 31.
        var (status, web) = await Post(R + "GetModulesbasedonPackage", new { InstituteID = 300, IsApp = 0 });
        Assert.Equal(HttpStatusCode.OK, status);
        var package = Assert.Single(web["data"]!.AsArray())!;
        Assert.Equal((30, "Basic"), ((int)package["packageID"]!, (string)package["packageName"]!));
        Assert.Equal([31], Ints(package["modulesList"], "moduleID"));

        // App: a single group with packageID 0 lists modules 33 and 34, outside of any package.
        var (_, app) = await Post(R + "GetModulesbasedonPackage", new { InstituteID = 300, IsApp = 1 });
        var all = Assert.Single(app["data"]!.AsArray())!;
        Assert.Equal(0, (int)all["packageID"]!);
        Assert.Equal([33, 34], Ints(all["modulesList"], "moduleID"));

        // Institute 399 has no package, so the route answers 400.
        var (none, _) = await Post(R + "GetModulesbasedonPackage", new { InstituteID = 399, IsApp = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, none);
    }

    [Fact]
    public async Task GetSubModulesbasedonPackageNestsChildrenAndFiltersByPackage()
    {
        // PackageID 0 lists every submodule of module 31. Submodule 313 appears both in the flat
        // list and as the child of 312, and functionalities hang under 311.
        var (status, all) = await Post(R + "GetSubModulesbasedonPackage", new { PackageID = 0, ModuleID = 31 });
        Assert.Equal(HttpStatusCode.OK, status);
        var subs = all["data"]!.AsArray();
        Assert.Equal([311, 312, 313, 314], Ints(subs, "subModuleId"));
        Assert.Equal([313], Ints(subs[1]!["childSubModules"], "subModuleId"));
        Assert.Equal([3101, 3102], Ints(subs[0]!["functionalities"], "functionalityId"));

        // Package 30 keeps only parent 312, with 313 as its child.
        var (_, package) = await Post(R + "GetSubModulesbasedonPackage", new { PackageID = 30, ModuleID = 31 });
        var parent = Assert.Single(package["data"]!.AsArray())!;
        Assert.Equal((312, 313), ((int)parent["subModuleId"]!, (int)parent["childSubModules"]![0]!["subModuleId"]!));
    }

    [Fact]
    public async Task GetModulesbasedonRolesListsTheUsersPackageModulesOrEveryMappedOne()
    {
        // User 30's package gives module 31 only.
        var (status, mine) = await Post(R + "GetModulesbasedonRoles", new { InstituteID = 300, UserID = 30, IsApp = 0 });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal([31], Ints(Assert.Single(mine["data"]!.AsArray())!["modulesList"], "moduleID"));

        // This row is the one with ApplicationTypeID 3 that the query below reaches. With
        // InstituteID and UserID 0, IsApp 3 lists modules from mappings of any institute, and the
        // first group holds module 32.
        await api.Db.Execute("INSERT INTO tblUserRoleSettingMapping (RoleID, ApplicationTypeID, ModuleID, SubmoduleID, InstituteID) VALUES (302, 3, 32, 321, 300)");
        var (_, any) = await Post(R + "GetModulesbasedonRoles", new { InstituteID = 0, UserID = 0, IsApp = 3 });
        Assert.Equal([32], Ints(any["data"]![0]!["modulesList"], "moduleID"));

        // User 99 has no role in institute 300, so the route answers 400.
        var (none, _) = await Post(R + "GetModulesbasedonRoles", new { InstituteID = 300, UserID = 99, IsApp = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, none);
    }

    [Fact]
    public async Task GetSubModulesbasedonRoleGivesTheUsersTopLevelPackageSubmodules()
    {
        // For user 30 only the top-level submodule 312 comes back, with 313 nested as its child.
        // Submodules 311 and 314 are not part of this answer.
        var (status, body) = await Post(R + "GetSubModulesbasedonRole", new { ModuleID = 31, UserID = 30, InstituteID = 300, ApplicationTypeID = 0 });

        Assert.Equal(HttpStatusCode.OK, status);
        var parent = Assert.Single(body["data"]!.AsArray())!;
        Assert.Equal(312, (int)parent["subModuleId"]!);
        Assert.Equal([313], Ints(parent["childSubModules"], "subModuleId"));
    }

    [Fact]
    public async Task GetAuthorizeStatusAnswersByTheRolesMapping()
    {
        // Role 301 is mapped to submodule 311 and gets 200 with data "Authorized". Role 303 is
        // not, and gets 400 with the message "Not Authorized".
        var (yes, ok) = await Post(R + "GetAuthorizeStatus", new { RoleID = 301, ModuleID = 31, SubModuleID = 311, InstituteID = 300 });
        var (no, refused) = await Post(R + "GetAuthorizeStatus", new { RoleID = 303, ModuleID = 31, SubModuleID = 311, InstituteID = 300 });

        Assert.Equal((HttpStatusCode.OK, "Authorized"), (yes, (string)ok["data"]!));
        Assert.Equal((HttpStatusCode.BadRequest, "Not Authorized"), (no, (string)refused["message"]!));
    }

    [Fact]
    public async Task GetUserRoleModulesMergesTheMenusOfEveryRole()
    {
        // User 30's roles merge into one module 31 with submodules 311, 313 and 314. The sorted
        // ids show that each appears once, and 311 keeps functionalities 3101 and 3102.
        var (status, body) = await Post(R + "GetUserRoleModules", new { UserID = 30, IsApp = 0, InstituteID = 300 });

        Assert.Equal(HttpStatusCode.OK, status);
        var module = Assert.Single(body["data"]!["modules"]!.AsArray())!;
        var subs = module["subModules"]!.AsArray();
        Assert.Equal([311, 313, 314], Ints(subs, "subModuleID").Order());
        Assert.Equal([3101, 3102], Ints(subs.Single(s => (int)s!["subModuleID"]! == 311)!["suModuleSettingFunctionality"], "roleFunctionalityID"));
    }

    // ── IRoleService members without a route ───────────────────────────────

    [Fact]
    public async Task CreateNewRoleAndGetStudentModulesRunThroughTheService()
    {
        // Called only to make sure roles.sql has been seeded. The returned client is not used.
        await Client();
        using var scope = api.Services.CreateScope();
        var roles = scope.ServiceProvider.GetRequiredService<IRoleService>();

        // CreateNewRole with one submodule creates a role and maps it to 311. The anonymous
        // object's RoleID member supplies the @RoleID parameter by name.
        var created = await roles.CreateNewRole(new CreateNewRoleRequest
        {
            UserRoleName = "Nurse", InstituteID = 370, ApplicationTypeID = 0,
            Modules = [new ModuleSetting { ModuleID = 31, Submodules = [new SubmoduleSetting { SubModuleID = 311 }] }]
        });
        Assert.True(created.Success);
        Assert.Equal([311], await api.Db.Query<int>("SELECT SubmoduleID FROM tblUserRoleSettingMapping WHERE RoleID = @RoleID", new { created.Data.RoleID }));

        // Institute 300's student modules come back under role 13, and module 34 lists only
        // submodule 341.
        var student = await roles.GetStudentModules(new GetStudentModulesModal { InstituteID = 300 });
        Assert.True(student.Success, student.Message);
        Assert.Equal(13, student.Data.RoleID);
        Assert.Equal([341], student.Data.Modules.Single(m => m.ModuleID == 34).SubModules.Select(s => s.SubModuleID));

        // Each institute gets its own saved functionality flags, not every institute's.
        await api.Db.Execute("INSERT INTO tblStudentRoleFunctionality (RoleFunctionality, SubModuleID, IsActive, FunctionalityId, InstituteId) VALUES ('Pay', 341, 0, 3105, 371)");
        // Institute 371 now has its own inactive row for functionality 3105 on submodule 341, and
        // its result must show that row's IsActive value of false.
        var own = await roles.GetStudentModules(new GetStudentModulesModal { InstituteID = 371 });
        var pay = Assert.Single(own.Data.Modules.Single(m => m.ModuleID == 34).SubModules.Single().suModuleSettingFunctionality);
        Assert.False(pay.IsActive);
    }
}
