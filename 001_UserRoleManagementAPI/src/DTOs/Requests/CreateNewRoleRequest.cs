/*
 * Plain data shapes for creating, saving and reading roles with their module settings. RoleService
 * passes them unchanged to the repository and back, and they hold no logic. No property has an
 * initializer, so any field missing from the incoming data stays null or 0.
 */
namespace UserRoleManagement_API.DTOs.Requests
{
    public class CreateNewRoleRequest
    {
        public string UserRoleName { get; set; }
        public int InstituteID { get; set; }
        public int ApplicationTypeID { get; set; }
        public List<ModuleSetting> Modules { get; set; }
    }
    /// <summary>
    /// Returned by RoleService.CreateNewRole. Unlike the request, it adds RoleID and holds
    /// ModuleResponse items where the request holds ModuleSetting.
    /// </summary>
    public class CreateNewRoleResponse
    {
        public int RoleID { get; set; }
        public string UserRoleName { get; set; }
        public int ApplicationTypeID { get; set; }
        public int InstituteID { get; set; }
        public List<ModuleResponse> Modules { get; set; }
    }
    /// <summary>
    /// RoleId 0 creates the role; any other value updates that role.
    /// </summary>
    public class CreateNewRoleRequestSave
    {
        public int RoleId { get; set; }
        public string UserRoleName { get; set; }
        public int InstituteID { get; set; }
        public int ApplicationTypeID { get; set; }
        public List<ModuleSettingSave> Modules { get; set; }
    }
    /// <summary>
    /// CreateNewRoleManagement, CreateStudentRoleManagement and StudentModulesUpdates all return
    /// this type, so saving staff roles and saving student roles answer in the same shape.
    /// </summary>
    public class CreateNewRoleResponseManagement
    {
        public int RoleID { get; set; }
        public string UserRoleName { get; set; }
        public int ApplicationTypeID { get; set; }
        public int InstituteID { get; set; }
        public List<ModuleResponseManagement> Modules { get; set; }
    }
    /// <summary>
    /// Has the same members as GetMobileModules. RoleService returns this type from
    /// GetUserRolesbyId, GetStudentModules and GetStudentRolesbyId, and returns GetMobileModules
    /// only from GetUserRoleModules.
    /// </summary>
    public class GetRolebyID
    {
        public int RoleID { get; set; }
        public string UserRoleName { get; set; }
        public int InstituteID { get; set; }
        public int ApplicationTypeID { get; set; }
        public List<RoleModules> Modules { get; set; }
    }
    public class GetMobileModules
    {
        public int RoleID { get; set; }
        public string UserRoleName { get; set; }
        public int InstituteID { get; set; }
        public int ApplicationTypeID { get; set; }
        public List<RoleModules> Modules { get; set; }
    }
    public class SubModulesRoles
    {
        public int SubModuleID { get; set; }
        public string SubModuleName { get; set; }
        public int ModuleID { get; set; }
        public int SubmoduleMappingID { get; set; }
        public bool IsActive { get; set; }
        public List<RoleFunctionalityModules> suModuleSettingFunctionality { get; set; }
    }
}
