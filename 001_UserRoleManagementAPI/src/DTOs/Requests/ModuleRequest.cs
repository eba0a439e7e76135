/*
 * Pairs a module ID with its submodule IDs; Submodules stays null unless the JSON supplies it.
 */
namespace UserRoleManagement_API.DTOs.Requests
{
    public class ModuleSetting
    {
        public int ModuleID { get; set; }
        public List<SubmoduleSetting> Submodules { get; set; }
    }
    public class SubmoduleSetting
    {
        public int SubModuleID { get; set; }
    }
}
