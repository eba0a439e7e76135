/*
 * Links an employee, given by EID, to a notification, a group, a department and a designation, all
 * by integer IDs.
 */
namespace Utility.Contracts.Notifications
{
    public class communcicationEmployeeMapping
    {
        public int EID { get; set; }
        public int GroupID { get; set; }
        public int NotificationID { get; set; }
        public int DepartmentID { get; set; }
        public int DesignationID { get; set; }
    }
}
