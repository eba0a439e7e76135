/*
 * One flat row pairing a submodule with its module's ID and name, plus its SubModuleOrder value.
 */
namespace UserRoleManagement_API.DTOs.Response
{
    public class SubmoduleSqlResponse
    {
        public string SubModuleName { get; set; }
        public int SubmoduleMappingId { get; set; }
        public int ModuleId { get; set; }
        public int SubModuleID { get; set; }
        public string ModuleName { get; set; }
        public int SubModuleOrder { get; set; }
    }
}
