/*
 * Turns a notification request into per-user background send jobs and records them in SQL Server.
 * TriggerNotification gets its message rows in one of two ways: from ad-hoc channel IDs using the
 * request's title and body, or from stored templates via TriggerRepository. It then fills {~key~}
 * placeholders and loads SMS and WhatsApp vendor settings only when a row uses that channel. For
 * each channel row it inserts one communication record, then for each user schedules a Hangfire
 * job carrying a JobQueryModel and logs the job ID against that user.
 * NotificationRequest.ScheduledAt turns IST date and time strings into a UTC instant that decides
 * between delayed and immediate delivery.
 */
using Communications.Options;
using Dapper;
using Hangfire;
using Hangfire.States;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Utility.Services.Communication
{

    /// <summary>
    /// Per-user contact values sent with a request, looked up by user ID in
    /// NotificationRequest.UserContactOverrides and passed unchanged into that user's job model.
    /// </summary>
    public class NotificationUserOverride
    {
        public string? Mobile { get; set; }
        public string? WhatsAppNumber { get; set; }
        public string? Email { get; set; }
    }
    public partial class CommunicationService(TriggerRepository triggerRepo, IBackgroundJobClient jobs, ILogger<CommunicationService> logger) : ICommunicationService
    {
        private readonly TriggerRepository _triggerRepo = triggerRepo;
        private readonly IBackgroundJobClient _jobs = jobs;
        private readonly ILogger<CommunicationService> _logger = logger;


        //#######################################################
        //  SEND NOTIFICATION
        //#######################################################
        public async Task<TriggerResult> TriggerNotification(NotificationRequest request)
        {
            // An empty user list is rejected before any database access, so no template,
            // communication or log rows are written.
            if (request.Users.Count == 0) throw new Exception("Select at least one user.");

            // Load template from DB
            List<CommTemplateRow> templates;
            try
            {
                // When ChannelID has entries, TemplateID is not used here and one in-memory row
                // per channel is built with Title as name and Body as text, so channels [1, 3]
                // give two rows with the same body. Otherwise the stored rows are loaded, one per
                // channel.
                templates = request.ChannelID.Count != 0
                        ? [.. request.ChannelID.Select(ch => new CommTemplateRow { ChannelID = ch, TemplateName = request.Title, Description = request.Body })]
                        : await _triggerRepo.GetTemplateAsync(request.TemplateID, request.InstituteID);

            }
            catch (Exception ex)
            {
                // Repository failures, including the exception GetTemplateAsync throws for zero
                // rows, surface with this prefix plus the original message.
                throw new Exception("Unable to get the template. "+ex.Message);
            }

            // Resolve {~variables~}
            if (request.Variables.Count != 0)
            {
                // Placeholders are replaced on the row objects themselves, so every job built
                // below carries the resolved text.
                foreach (var t in templates) t.Description = Resolve(t.Description, request.Variables);
            }

            CommSMSVendorRow? smsVendor = null;
            // SMS rows need the institute's SMS vendor. Loading it once here means every
            // per-user job carries the same vendor row.
            if (templates.Any(t => t.ChannelID == (int)CommChannel.Sms))
            {
                try
                {
                    smsVendor = await _triggerRepo.GetInstituteSMSVendor(request.InstituteID);
                }
                catch (Exception ex)
                {
                    // The vendor lookup throws when neither an institute row nor a default row is
                    // active, and that stops the whole request before any communication row is
                    // inserted.
                    throw new Exception("SMS vendor not configured for this institute. "+ex.Message);
                }
            }
            CommWhatsAppVendorRow? whatsAppVendor = null;
            // WhatsApp rows need the WhatsApp vendor. When no template uses that channel, the
            // value stays null even though the job model marks it as required.
            if (templates.Any(t => t.ChannelID == (int)CommChannel.WhatsApp))
            {
                try
                {
                    whatsAppVendor = await _triggerRepo.GetInstituteWhatsAppVendor(request.InstituteID);
                }
                catch (Exception ex)
                {
                    throw new Exception("Whatsapp vendor not configured for this institute. "+ex.Message);
                }
            }

            // Times within 30 seconds of now, or in the past, count as immediate. ScheduledAt is
            // recomputed on each read, so with blank date and time it yields the current moment
            // and this test is false.
            var isScheduled = request.ScheduledAt > DateTimeOffset.UtcNow.AddSeconds(30);
            // Gets one ID per user per channel, and its count becomes UserCount, so two channels
            // and three users report 6, not 3.
            var jobIds = new List<string>();

            // The outer loop runs once per channel row, and each row's communication ID is shared
            // by the jobs and log rows of all its users.
            foreach (var template in templates)
            {
                // Insert one communication record per channel.
                var communicationId = await _triggerRepo.InsertCommunicationAsync(request, template.ChannelID);

                foreach (var userId in request.Users)
                {
                    // Users without an entry get a null override.
                    request.UserContactOverrides.TryGetValue(userId, out var contactOverride);

                    var job = new JobQueryModel
                    {
                        CommunicationId = communicationId,
                        UserId = userId,
                        UserTypeID = request.UserTypeID,
                        InstituteID = request.InstituteID,
                        AcademicYearCode = request.AcademicYearCode,
                        Template = template,
                        SmsVendor = smsVendor,
                        WhastappVendor = whatsAppVendor,
                        ContactOverride = contactOverride,
                    };

                    // Every job is first created in the Scheduled state, even for immediate sends,
                    // so a job ID exists before the log row is written.
                    var jobId = _jobs.Schedule<TriggerUserSendJob>(j => j.ExecuteAsync(job), request.ScheduledAt);

                    await _triggerRepo.InsertUserLogAsync(userId, communicationId, jobId);
                    // For immediate sends the job is moved to Enqueued only if it is still
                    // Scheduled. This happens after the log insert, so the user's log row already
                    // holds the job ID when the job is queued.
                    if (!isScheduled) _jobs.ChangeState(jobId, new EnqueuedState(), ScheduledState.StateName);
                    jobIds.Add(jobId);
                }
            }

            _logger.LogInformation(
                "TriggerNotification: Templates={TemplateCount} Users={Count} Scheduled={IsScheduled} By={By}",
                templates.Count, jobIds.Count, isScheduled, request.CreatedBy);

            // The "u" format prints ScheduledAt as a sortable UTC timestamp ending in Z.
            return new TriggerResult(
                ChannelCount: templates.Count,
                UserCount: jobIds.Count,
                Message: isScheduled ? $"Scheduled for {request.ScheduledAt:u}" : "Queued for immediate delivery.");
        }

        /// <summary>Replace {~placeholder~} tokens with runtime values.</summary>
        private static string Resolve(string template, Dictionary<string, string> vars)
        {
            // With no variables the text is returned as is, without a regex pass.
            if (vars.Count == 0) return template;   
            // Group 1 is the word-character key between {~ and ~}, and unknown keys keep the
            // original token, so "Due {~Fee~} by {~Day~}" with only Fee=500 gives "Due 500 by
            // {~Day~}".
            return PlaceholderRx().Replace(template, m =>
                vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        }
        /// <summary>
        /// Keys match only letters, digits and underscore, so a token such as {~first name~} is
        /// never replaced.
        /// </summary>
        [GeneratedRegex("\\{~(\\w+)~\\}")]
        private static partial Regex PlaceholderRx();
        /// <summary>
        /// ChannelCount is the number of channel rows, and UserCount is the number of jobs created
        /// across all of them.
        /// </summary>
        public record TriggerResult(int ChannelCount, int UserCount, string Message);
    }
    /// <summary>
    /// Request payload for TriggerNotification. ScheduleDate and ScheduleTime stay strings and are
    /// read only through ScheduledAt.
    /// </summary>
    public class NotificationRequest
    {
        public int TemplateID { get; set; }
        public string? Body { get; set; } = null;
        public string? Title { get; set; } = null;
        /// <summary>
        /// Expected as dd-MM-yyyy; any other form falls back to the current IST date.
        /// </summary>
        public string? ScheduleDate { get; set; } = null;      
        /// <summary>
        /// Expected in 12-hour form such as "9:30 PM" or "09:30 PM"; any other form falls back to
        /// the current IST time.
        /// </summary>
        public string? ScheduleTime { get; set; } = null;
        public string? AcademicYearCode { get; set; } = null;
        public List<int> Users { get; set; } = [];
        public Dictionary<string, string> Variables { get; set; } = [];            // runtime {~key~} replacements
        public Dictionary<int, NotificationUserOverride> UserContactOverrides { get; set; } = []; // runtime mobile and emailId replacements
        public int UserTypeID { get; set; }
        public int InstituteID { get; set; }
        public int CreatedBy { get; set; }
        /// <summary>
        /// A non-empty list switches TriggerNotification to ad-hoc rows built from Title and Body
        /// instead of loading TemplateID.
        /// </summary>
        public List<int> ChannelID { get; set; } = [];

        /// <summary>
        /// Computed from the clock on every read and never stored, so two reads with blank fields
        /// can differ.
        /// </summary>
        public DateTime ScheduledAt
        {
            get
            {
  // Compute UTC offset fallback: IST is UTC+5:30 (5.5 hours)
                TimeSpan istOffset = TimeSpan.FromHours(5.5);
                // IST wall-clock time, got by adding the fixed offset to UTC without any time-zone
                // lookup.
                DateTime localIST = DateTime.UtcNow.Add(istOffset);

                // Parse date (fallback to IST date if null/invalid)
                DateTime date;
                // TryParseExact returns false for a null string, so a missing date uses today's
                // IST date.
                if (!DateTime.TryParseExact(
                        ScheduleDate?.Trim(),
                        "dd-MM-yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out date))
                {
                    date = localIST.Date;
                }

                // Parse time (fallback to current IST time if null/invalid)
                TimeSpan time;
                // Trim removes only outer spaces, and with DateTimeStyles.None and the invariant
                // culture the designator must be AM or PM.
                if (!string.IsNullOrWhiteSpace(ScheduleTime)
                    && DateTime.TryParseExact(
                            ScheduleTime.Trim(),
                            ["h:mm tt", "hh:mm tt"],
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None,
                            out var timeParsed))
                {
                    time = timeParsed.TimeOfDay;
                }
                else
                {
                    time = localIST.TimeOfDay;
                }

                // Combine into DateTime in IST, then convert to UTC by subtracting offset
                var combinedIST = date.Date.Add(time);
                // For example, "9:30 PM" gives 21:30 IST, which is 16:00 UTC the same day, while
                // "2:00 AM" gives 20:30 UTC on the previous day. Kind Utc makes the later
                // conversion to DateTimeOffset use a zero offset.
                return DateTime.SpecifyKind(combinedIST.Subtract(istOffset), DateTimeKind.Utc);
            }
        }
    }

    // ── Internal query models ─────────────────────────────────────────────────

    public class CommTemplateRow
    {
        public string? TemplateCode { get; set; } = null;
        /// <summary>
        /// Compared with CommChannel values to decide which vendor settings TriggerNotification
        /// loads.
        /// </summary>
        public int ChannelID { get; set; }
        public string? TemplateName { get; set; } = null;
        /// <summary>
        /// The message text that Resolve rewrites before jobs are created.
        /// </summary>
        public string? Description { get; set; } = null;
        public bool IsActive { get; set; }

    }
    public class CommSMSVendorRow
    {
        public string? UserName { get; set; } = null;
        public string? Password { get; set; } = null;
        public string? Address { get; set; } = null;
        /// <summary>
        /// A value of 0 marks the shared default row, and the repository prefers a row matching the
        /// requested institute.
        /// </summary>
        public int InstituteID { get; set; }
    }
    public class CommWhatsAppVendorRow
    {
        public string? ApiKey { get; set; } = null;
        public string? PhoneNoID { get; set; } = null;
        public string? Address { get; set; } = null;
        /// <summary>
        /// Same default rule as the SMS row, with 0 as the shared fallback.
        /// </summary>
        public int InstituteID { get; set; }
    }

    /// <summary>
    /// Argument given to each Hangfire job, one per user per channel. Required members must appear
    /// in the initializer, and TriggerNotification sets the vendor members even when they are null.
    /// </summary>
    public class JobQueryModel
    {
        // TriggerUserSendJob
        public int CommunicationId { get; set; }
        public int UserId { get; set; }
        public int InstituteID { get; set; }
        public int UserTypeID { get; set; }
        public string? AcademicYearCode { get; set; } = null;
        public required CommTemplateRow Template { get; set; }
        public required CommSMSVendorRow SmsVendor { get; set; }
        public required CommWhatsAppVendorRow WhastappVendor { get; set; }
        public NotificationUserOverride? ContactOverride { get; set; }
    }

    /// <summary>
    /// Every method opens and disposes its own SqlConnection and runs Dapper commands, with no
    /// shared transaction, so rows written before a later failure remain.
    /// </summary>
    public class TriggerRepository(string connectionString)
    {
        private readonly string _connStr = connectionString;

        // ── Read template by id from tblCommTemplate ──────────────────────────
        public async Task<List<CommTemplateRow>> GetTemplateAsync(int TemplateID,int InstituteId)
        {
            await using var conn = new SqlConnection(_connStr);
            // A TemplateID above zero reads tblCommTemplate by ID alone. Zero or less reads
            // default template data joined to the institute's active channel selections, giving
            // one row per selected channel.
            var rows = (await conn.QueryAsync<CommTemplateRow>(
                TemplateID > 0 ?
                     @"
            SELECT ChannelID, TemplateCode, TemplateName, Description, UserTypeID
            FROM   tblCommTemplate
            WHERE  TemplateID = @TemplateID AND IsActive = 1"
            : @"
            SELECT dat.ChannelID,
            dat.Title as TemplateName,
            dat.Body as [Description],
            dat.TemplateCode,
            sel.IsActive
            from tblDefaultCommTemplate com
            join tblDefaultTemplateData dat on dat.TemplateID = com.TemplateID and dat.IsActive =1
            join tblComsTempSelections sel on sel.TemplateID = com.TemplateID  and sel.IsActive =1
            and sel.ChannelID = dat.ChannelID
            where com.TemplateID = @TemplateID and sel.InstituteID = @InstituteId
                ",
                new { TemplateID, InstituteId })).ToList();

            // Zero rows throw, so callers never receive an empty list.
            if (rows.Count == 0)
                throw new Exception("Template  not found or inactive.");
            return rows;
        }
        public async Task<CommSMSVendorRow> GetInstituteSMSVendor(int InstituteID)
        {
            await using var conn = new SqlConnection(_connStr);
            var rows = await conn.QueryAsync<CommSMSVendorRow>(
            @"
        SELECT [Address], UserName, [Password], InstituteID 
        FROM tblSMSVendor  
        WHERE (InstituteID = @InstituteID OR InstituteID = 0) 
          AND IsActive = 1",
                new { InstituteID });
            // Ordering by the boolean puts institute-specific rows (true) ahead of InstituteID 0
            // defaults. First throws when no active row exists, and TriggerNotification turns that
            // into its not-configured message.
            return rows.OrderByDescending(x => x.InstituteID == InstituteID).First();
        }
        public async Task<CommWhatsAppVendorRow> GetInstituteWhatsAppVendor(int InstituteID)
        {
            await using var conn = new SqlConnection(_connStr);
            var rows = await conn.QueryAsync<CommWhatsAppVendorRow>(
                @"
        SELECT [Address], ApiKey, PhoneNoID, InstituteID
        FROM tblWhatsAppVendor  
        WHERE (InstituteID = @InstituteID OR InstituteID = 0) 
          AND IsActive = 1",
                new { InstituteID });

            // Uses the same preference as the SMS lookup, taking an institute row over a default
            // and throwing when neither exists.
            return rows.OrderByDescending(x => x.InstituteID == InstituteID).First();
        }

        // ── Insert one tblCommunications row ─────────────────────────────────
        public async Task<int> InsertCommunicationAsync(NotificationRequest request, int channelId)
        {
            await using var conn = new SqlConnection(_connStr);

            // The insert and SCOPE_IDENTITY run in one batch on one connection, so the returned ID
            // belongs to the row just inserted. ScheduledAt is evaluated again for the stored
            // value.
            var id = await conn.ExecuteScalarAsync<int>(
                """
            INSERT INTO tblCommunications
                (TemplateID, InstituteID, UserTypeID, Title, Body,
                 AcadamicYear, ChannelID, ScheduleAt, CreatedBy)
            VALUES
                (@TemplateID, @InstituteID, @UserTypeID, @Title, @Body,
                 @AcadamicYear, @ChannelID, @ScheduleAt, @CreatedBy);

            SELECT CAST(SCOPE_IDENTITY() AS INT);
            """,
                new
                {
                    request.TemplateID,
                    request.InstituteID,
                    request.UserTypeID,
                    request.Title,
                    request.Body,
                    AcadamicYear = request.AcademicYearCode,
                    channelId,  // THIS dispatch channel
                    ScheduleAt = request.ScheduledAt,
                    request.CreatedBy
                });

            return id;
        }
        public async Task InsertUserLogAsync(int userId, int communicationId, string hangfireJobId)
        {
            await using var conn = new SqlConnection(_connStr);
            // New log rows start with Status 0 and link the user to both the communication and its
            // Hangfire job.
            await conn.ExecuteAsync(
                """
            INSERT INTO tblCommuncationUsers (UserID, CommunicationID, HangfireJobID, Status)
            VALUES (@UserID, @CommunicationID, @HangfireJobID, 0);
            """,
                new { UserID = userId, CommunicationID = communicationId, HangfireJobID = hangfireJobId });
        }
        /// <summary>
        /// Updates every log row matching the user and communication. The deviceToken argument is
        /// written to ContactID, and CommStatus is stored as its integer value.
        /// </summary>
        public async Task UpdateUserLogAsync(
            int userId,
            int commId,
            string? deviceToken,
            CommStatus status,
            DateTime? sentAt,
            string? errorMessage,
            string? messageSubject,
            string? messageBody)
        {
            await using var conn = new SqlConnection(_connStr);
            await conn.ExecuteAsync(
                """
            UPDATE tblCommuncationUsers
            SET    Status       = @Status,
                   SentAt       = @SentAt,
                   ErrorMessage = @ErrorMessage,
                   Title        = @title,
                   ContactID    = @ContactID,
                   Description     = @body
            WHERE  UserID          = @UserID
              AND  CommunicationID = @CommunicationID;
            """,
                new
                {
                    UserID = userId,
                    CommunicationID = commId,
                    Status = (int)status,
                    ContactID = deviceToken,
                    SentAt = sentAt,
                    ErrorMessage = errorMessage,
                    title = messageSubject,
                    body = messageBody
                });
        }
    }
}
