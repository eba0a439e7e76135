/*
 * Holds the request and response shapes for the role service's module, submodule and functionality
 * operations. Most are nested trees in which a module holds submodules that hold functionalities,
 * so one JSON body carries a whole permission layout. Several flat classes instead carry one row's
 * columns side by side. The Student, save and management variants use int IsActive values while
 * the listing types use bool, and most lists start null unless the JSON supplies them.
 */
namespace UserRoleManagement_API.DTOs.Requests
{
    /// <summary>
    /// Body of StudentModulesUpdates: one institute and its modules, with IsActive carried at the
    /// module, submodule and functionality levels.
    /// </summary>
    public class Updatestudentmodulemodal
    {
        public int InstituteID { get; set; }
        public List<ModuleSettingSaveStudent> Modules { get; set; }
    }
    /// <summary>
    /// Body of GetModulesbasedonPackage; IsApp is an int, not a bool, so any number passes binding.
    /// </summary>
    public class Modalpackagemodules
    {
        public int InstituteID { get; set; }

        public int IsApp { get; set; }
    }
    /// <summary>
    /// Body of GetModulesbasedonRoles; it adds UserID to the package query's InstituteID and IsApp.
    /// </summary>
    public class ModalModulesdynanic
    {
        public int InstituteID { get; set; }

        public int UserID { get; set; }

        public int IsApp { get; set; }
    }
    public class ModalSubModules
    {
        public int PackageID { get; set; }

        public int ModuleID { get; set; }
    }
    public class ModalSubModulesParams
    {
        public int ModuleID { get; set; }

        public int UserID { get; set; }

        public int InstituteID { get; set; }

        public int ApplicationTypeID { get; set; }
    }
    /// <summary>
    /// Body of GetAuthorizeStatus: one role, module, submodule and institute, all ints that are 0
    /// when left out of the JSON.
    /// </summary>
    public class ModalAuthorize
    {
        public int RoleID { get; set; }

        public int ModuleID { get; set; }

        public int SubModuleID { get; set; }

        public int InstituteID { get; set; }
    }
    public class ModuleSettingSaveStudent
    {
        public int ModuleID { get; set; }

        public int IsActive { get; set; }
        public List<SubMoulesSaveStudent> Submodules { get; set; }
    }
    public class SubMoulesSaveStudent
    {
        public int SubModuleID { get; set; }

        public int IsActive { get; set; }
        public List<SuModuleSettingFunctionalityStudent> SuModuleSettingFunctionality { get; set; }
    }
    /// <summary>
    /// Leaf of the student tree; it repeats its SubModuleId, so it can be read apart from the
    /// enclosing SubMoulesSaveStudent.
    /// </summary>
    public class SuModuleSettingFunctionalityStudent
    {
        public int RoleFunctionalityID { get; set; }
        public string RoleFunctionality { get; set; }
        public int SubModuleId { get; set; }
        public int IsActive { get; set; }
    }

    /// <summary>
    /// Same tree as the Student variant but with no IsActive on the module and submodule levels;
    /// only the functionality leaf carries IsActive and InstituteID.
    /// </summary>
    public class ModuleSettingSave
    {
        public int ModuleID { get; set; }
        public List<SubMoulesSave> Submodules { get; set; }
    }
    public class SubMoulesSave
    {
        public int SubModuleID { get; set; }
        public List<SuModuleSettingFunctionality> SuModuleSettingFunctionality { get; set; }
    }
    public class SuModuleSettingFunctionality
    {
        public int RoleFunctionalityID { get; set; }
        public string RoleFunctionality { get; set; }
        public int SubModuleId { get; set; }
        public int IsActive { get; set; }
        public int InstituteID { get; set; }
    }

    /// <summary>
    /// Query parameters of GetUserRoles; an omitted PageNumber or PageSize binds as 0, and the
    /// service decides what 0 means.
    /// </summary>
    public class GetUserRolesRequest
    {
        public int InstituteID { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }

    public class GetUserRolesbyId
    {
        public int RoleID { get; set; }
        public int InstituteID { get; set; }

        public int IsApp { get; set; }
    }
    /// <summary>
    /// The UserRoleName default means that a body omitting the field still carries Student.
    /// </summary>
    public class GetStudentModulesModal
    {
        public int InstituteID { get; set; }
        public string UserRoleName { get; set; } = "Student";
    }
    /// <summary>
    /// Same three-level shape as ModuleSettingSave, but its leaf drops the RoleFunctionality text.
    /// </summary>
    public class ModuleResponseManagement
    {
        public int ModuleID { get; set; }
        public List<SubmoduleResponseManagement> Submodules { get; set; }
    }
    public class SubmoduleResponseManagement
    {
        public int SubModuleID { get; set; }
        public List<SuModuleSettingFunctionalityMgmt> SuModuleSettingFunctionality { get; set; }
    }
    public class SuModuleSettingFunctionalityMgmt
    {
        public int RoleFunctionalityID { get; set; }
        public int SubModuleId { get; set; }
        public int IsActive { get; set; }
        public int InstituteID { get; set; }
    }
    public class RoleModules
    {
        public int ModuleID { get; set; }
        public string ModuleName { get; set; }
        public List<SubModulesRoles> SubModules { get; set; }
        public bool IsActive { get; set; }
    }
    /// <summary>
    /// The nullable IDs let a row hold no functionality or submodule id at all, unlike the int IDs
    /// elsewhere.
    /// </summary>
    public class RoleFunctionalityModules
    {
        public int? RoleFunctionalityID { get; set; }
        public string RoleFunctionality { get; set; }
        public int? SubModuleId { get; set; }
        public bool IsActive { get; set; }
        public int InstituteID { get; set; }
        public int RoleID { get; set; }
    }
    public class GetUserRolesResponse
    {
        public int RoleID { get; set; }
        public string RoleName { get; set; }
        public List<EmployeeResponse> Employees { get; set; }
    }
    public class EmployeeResponse
    {
        public int EmployeeID { get; set; }
        public string EmployeeName { get; set; }
        public string EmpPhoto { get; set; }
    }

    /// <summary>
    /// Grouped form: one package with its modules, returned as a list by GetModulesbasedonPackage.
    /// </summary>
    public class PackagedModules
    {
        public int PackageID { get; set; }
        public string PackageName { get; set; }
        public List<ModulesList> ModulesList { get; set; }
    }


    public class ModulesList
    {
        public int ModuleID { get; set; }
        public string ModuleName { get; set; }
        public int ModuleOrder { get; set; }
    }

    public class RoleModulesList
    {
        public int RoleID { get; set; }
        public string RoleName { get; set; }
        public List<ModulesList> ModulesList { get; set; }
    }
    /// <summary>
    /// Flat form with one package and one module per object; its fields are those of
    /// PackagedModules plus one ModulesList entry.
    /// </summary>
    public class PackageModuleRaw
    {
        public int PackageID { get; set; }
        public string PackageName { get; set; }
        public int ModuleID { get; set; }
        public string ModuleName { get; set; }
        public int ModuleOrder { get; set; }
    }
    /// <summary>
    /// Both lists start empty, so code can add to them without a null check; ChildSubModules nests
    /// SubModuleList within itself, which allows a tree of any depth.
    /// </summary>
    public class SubModuleList
    {
        public int SubModuleId { get; set; }
        public int ModuleId { get; set; }
        public string SubModuleName { get; set; }
        public List<Functionalit> Functionalities { get; set; } = new List<Functionalit>();
        public bool IsActive { get; set; }
        public int SubModuleMappingId { get; set; }
        public List<SubModuleList> ChildSubModules { get; set; } = new List<SubModuleList>();
    }

    public class Functionalit
    {
        public int FunctionalityId { get; set; }
        public string Functionality { get; set; }
        public int SubModuleId { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Each object holds a submodule's fields together with a single functionality's ID and text.
    /// </summary>
    public class SubModulesPackages
    {
        public int ModuleID { get; set; }
        public string SubModuleName { get; set; }
        public int SubModuleID { get; set; }
        public int Submodulemappingid { get; set; }
        public string Description { get; set; }
        public int FunctionalityID { get; set; }
        public string Functionality { get; set; }
    }
    public class ModalMSMFUN
    {
        public int UserID { get; set; }

        public int IsApp { get; set; }

        public int InstituteID { get; set; }
    }
    /// <summary>
    /// Body of DeleteEmployeeFromRole; it names no institute, only the role and the employee.
    /// </summary>
    public class DeleteEmployeeFromRoleRequest
    {
        public int RoleID { get; set; }
        public int EmployeeID { get; set; }
    }
}
