/*
 * Carries one Role together with the employee mappings to store for it.
 */
using UserRoleManagement_API.Models;

namespace UserRoleManagement_API.DTOs.Requests
{
    public class SetRolePermissionRequest
    {
        public Role Role { get; set; }
        public List<UserRoleMapping> UserRoleMappings { get; set; }
    }
}
