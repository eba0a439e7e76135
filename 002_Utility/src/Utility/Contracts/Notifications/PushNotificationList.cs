/*
 * Describes one push notification to schedule: its message, its institute and academic-year scope,
 * and the predefined template it draws on. The schedule is split, with ScheduleDate holding the
 * day and ScheduleTime a time-of-day span, alongside a ScheduleNow flag.
 */
using System;

namespace Utility.Contracts.Notifications
{
    public class PushNotificationList
    {
        public int PushNotificationID { get; set; }
        public string NotificationMessage { get; set; }
        public string AcademicYearCode { get; set; }
        public int InstituteID { get; set; }
        public DateTime ScheduleDate { get; set; }
        public TimeSpan ScheduleTime { get; set; }
        public bool ScheduleNow { get; set; }
        public int PredefinedTemplateID { get; set; }
        public string TemplateName { get; set; }
        public string TemplateType { get; set; }
        public string TemplateMessage { get; set; }
    }
}
