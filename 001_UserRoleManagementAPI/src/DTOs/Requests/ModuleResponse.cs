/*
 * Has the same shape as ModuleSetting: a module ID with its submodule IDs, and Submodules stays
 * null unless set.
 */
namespace UserRoleManagement_API.DTOs.Requests
{
    public class ModuleResponse
    {
        public int ModuleID { get; set; }
        public List<SubmoduleResponse> Submodules { get; set; }
    }
    public class SubmoduleResponse
    {
        public int SubModuleID { get; set; }
    }
}
