/*
 * Links one employee to one role under its own PermissionID.
 */
namespace UserRoleManagement_API.Models
{
    public class UserRoleMapping
    {
        public int PermissionID { get; set; }
        public int RoleID { get; set; }
        public int EmployeeID { get; set; }
    }
}
