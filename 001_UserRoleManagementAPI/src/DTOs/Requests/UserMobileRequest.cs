/*
 * Body of POST Mobile/getUserModules; all four values are ints that bind as 0 when omitted.
 */
namespace UserRoleManagement_API.DTOs.Requests
{
    public class UserMobileRequest
    {
        public int InstituteID { get; set; }
        public int UserID { get; set; }
        public int UserTypeID { get; set; }
        public int IsAppID { get; set; }
    }
}
