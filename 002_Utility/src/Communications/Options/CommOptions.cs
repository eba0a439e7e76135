namespace Communications.Options
{
    /// <summary>
    /// Bound from the "Communication" section of appsettings.json.
    /// </summary>
    public class CommOptions
    {
        public EmailOptions Email { get; set; } = new();
        public PushOptions Push { get; set; } = new();
    }

    public class EmailOptions
    {
        public string? ConnectionString { get; set; }
        public string SenderAddress { get; set; } = "";
    }

    public class PushOptions
    {
        public string? ProjectId { get; set; }
        public string ServiceAccountKeyPath { get; set; } = "";
        /// <summary>
        /// Base address of the FCM HTTP v1 API.
        /// </summary>
        public string FcmBaseAddress { get; set; } = "https://fcm.googleapis.com";
    }
}
