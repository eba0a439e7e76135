/*
 * Element of GetAllUserRoles results: the Role fields plus the IDs of the employees linked to that
 * role.
 */
namespace UserRoleManagement_API.DTOs.Response
{
    public class UserRoleWithPermissionsResponse
    {
        public int RoleID { get; set; }
        public string UserRoleName { get; set; }
        public bool IsActive { get; set; }

        public int InstituteID { get; set; }

        public int isDefault { get; set; }
        public List<int> EmployeeIDs { get; set; }
    }
}
