/*
 * Role record; UserRoleName starts as an empty string rather than null, and isDefault is an int.
 */
namespace UserRoleManagement_API.Models
{
    public class Role
    {
        public int RoleID { get; set; }
        public string UserRoleName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int InstituteID { get; set; }
        public int isDefault { get; set; }
    }
}
