/*
 * Holds one push message as strings. It carries display content (title, body, icon, sound,
 * category, image, background image and audio URL) together with routing data: receiver, person,
 * device registration number and separate iOS and Android server keys.
 */
namespace Utility.Contracts.Notifications
{
    public class tblPushNotificationCls
    {
        public string title { get; set; }
        public string body { get; set; }
        public string icon { get; set; }
        public string sound { get; set; }
        public string category { get; set; }
        public string backgroundImage { get; set; }
        public string receiverid { get; set; }
        public string iOSServerKey { get; set; }
        public string AndroidServerKey { get; set; }
        public string PersonID { get; set; }
        public string DeviceRegisterNumber { get; set; }
        public string image { get; set; }
        public string  audioUrl { get; set; }
    }
}
