/*
 * Three-level tree returned for the mobile module request. Each ModuleModel lists its submodules
 * under SubModuleDetailss, and each submodule lists its functionalities, each of which repeats its
 * SubModuleID. None of the lists is initialized, so each stays null until filled.
 */
namespace UserRoleManagement_API.DTOs.Response
{
    public class ModuleModel
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        public List<SubModuleModel> SubModuleDetailss { get; set; }
    }

    // Define the SubModuleModel class
    public class SubModuleModel
    {
        public int SubModuleID { get; set; }
        public string SubModuleName { get; set; }
        public List<FunctionalitiesModel> Functionalities { get; set; }
    }

    // Define the FunctionalitiesModel class
    public class FunctionalitiesModel
    {
        public int FunctionalityId { get; set; }
        public string Functionality { get; set; }
        public int SubModuleID { get; set; }
    }
}
