/*
 * Assigns one role to a list of employees within one institute in a single request.
 */
namespace UserRoleManagement_API.DTOs.Requests
{
    public class AssignRoleRequest
    {
        public int RoleID { get; set; }
        public List<int> EmployeeIDs { get; set; }
        public int InstituteID { get; set; }
    }
}
