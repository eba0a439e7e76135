/*
 * A flat property bag for a push notification aimed at one user's device. It mixes message
 * content, recipient identifiers and per-platform key strings, and has no behaviour of its own, so
 * each property stays null or zero until a caller sets it.
 */
namespace Utility.Contracts.Notifications
{
    public class UserDevice
    {

        public string title { get; set; }
        public string body { get; set; }

        public string Type { get; set; }
        public int StudentID { get; set; }
        public int PushNotificationID { get; set; }
        public int LogsId { get; set; }

        
        public int UserId { get; set; }
        public int UserTypeId { get; set; }
        public bool IsAppUser { get; set; }
        public string icon { get; set; }
        public string sound { get; set; }

        public string category { get; set; }

        public string backgroundImage { get; set; }

        public string receiverid { get; set; }

      
        /// <summary>
        /// Both platform keys are carried on each object, so any code building a message must fill
        /// them per instance.
        /// </summary>
        public string iOSServerKey { get; set; }
        public string AndroidServerKey { get; set; }
        public string PersonID { get; set; }
        public string DeviceRegisterNumber { get; set; }

        public string image { get; set; }

        public string audioUrl { get; set; }

    }
}
