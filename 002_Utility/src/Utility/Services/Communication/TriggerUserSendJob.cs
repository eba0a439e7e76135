/*
 * Sends one templated message to one user by email, SMS, WhatsApp or push, and records the outcome
 * through the repository. ExecuteAsync resolves the contact from a student or employee lookup plus
 * an optional override, fills {~n~} placeholders from database columns listed in tblComsVariables,
 * dispatches by channel, then writes a Sent, Failed or Skipped log row. For WhatsApp the values
 * are also passed as a list in placeholder order. Each database helper opens its own SqlConnection
 * from the DefaultConnection string.
 */
using Communications.Channels;
using Communications.Options;
using Dapper;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Text.RegularExpressions;

namespace Utility.Services.Communication;

// ═══════════════════════════════════════════════════════════════════════════
//  TriggerUserSendJob.cs
// ═══════════════════════════════════════════════════════════════════════════

public partial class TriggerUserSendJob
{
    private readonly TriggerRepository _repo;
    private readonly EmailChannel _email;
    private readonly SmsChannel _sms;
    private readonly WhatsAppChannel _whatsApp;
    private readonly PushChannel _push;
    private readonly ILogger<TriggerUserSendJob> _logger;
    private readonly string _connStr;

    public TriggerUserSendJob(
        TriggerRepository repo,
        EmailChannel email,
        SmsChannel sms,
        WhatsAppChannel whatsApp,
        PushChannel push,
        IConfiguration configuration,
        ILogger<TriggerUserSendJob> logger)
    {
        _repo = repo;
        _email = email;
        _sms = sms;
        _whatsApp = whatsApp;
        _push = push;
        _logger = logger;
        // A missing connection string fails at construction rather than at the first send.
        _connStr = configuration.GetConnectionString("DefaultConnection")
                         ?? throw new InvalidOperationException(
                             "Connection string 'DefaultConnection' is missing from configuration.");
    }

    // ── Main Entry Point ──────────────────────────────────────────────────────

    public async Task ExecuteAsync(JobQueryModel request)
    {
        // An integer with no matching CommChannel member falls through to the default branch of
        // the switch.
        var channel = (CommChannel)request.Template.ChannelID;

        _logger.LogInformation(
            "[JOB START] CommId={CommId} UserId={UserId} Channel={Channel} ",
                  request.CommunicationId, request.UserId, channel);

        var contact = await ResolveContactAsync(request);
        // This mutates request.Template before the contact check, so even a skipped row logs the
        // resolved text; WhatsApp placeholders are resolved later, inside the switch.
        if (channel != CommChannel.WhatsApp)
        {
            if (request.Template.Description != null)
                request.Template.Description = await GetVariables(request.Template.Description,
                  request.UserId, request.InstituteID, request.AcademicYearCode);
        }

        if (contact == null)
        {
            _logger.LogWarning(
                "[JOB SKIPPED] No contact found. UserId={UserId} CommId={CommId}",
                request.UserId, request.CommunicationId);

            // The contact is null here, so the device token is always the placeholder text.
            await _repo.UpdateUserLogAsync(
                userId: request.UserId,
                commId: request.CommunicationId,
                deviceToken: contact?.ContactID ?? "User contact not found",
                status: CommStatus.Skipped,
                sentAt: null,
                errorMessage: "User contact not found.",
                messageSubject: request.Template.TemplateName,
                messageBody: request.Template.Description);
            return;
        }

        _logger.LogInformation(
            "[JOB CONTACT] UserId={UserId} Email={Email} Mobile={Mobile} FcmTokenCount={FcmCount}",
            request.UserId, contact.Email ?? "(none)", contact.Mobile ?? "(none)",
            contact.FcmTokens.Count);

        bool sent = false;
        string? errorMsg = null;

        try
        {
            switch (channel)
            {
                case CommChannel.Email:
                    // A break inside the braces leaves the switch with sent still false and
                    // errorMsg set, which gives Failed.
                    if (string.IsNullOrWhiteSpace(contact.Email))
                    { errorMsg = "No email address on record."; break; }
                    sent = await _email.SendAsync(contact.Email,
                        request.Template.TemplateName,
                        request.Template.Description ?? "");
                    if (!sent) errorMsg = "Azure ACS rejected the message — check logs.";
                    break;

                case CommChannel.Sms:
                    if (string.IsNullOrWhiteSpace(contact.Mobile))
                    { errorMsg = "No mobile number on record."; break; }
                    // The SMS channel receives the whole request, whose Description was already
                    // resolved above.
                    sent = await _sms.SendAsync(contact.Mobile, request, null);
                    if (!sent) errorMsg = "PointSMS rejected the message — check logs.";
                    break;

                case CommChannel.WhatsApp:
                    if (string.IsNullOrWhiteSpace(contact.WhatsAppNumber))
                    { errorMsg = "No WhatsApp number on record."; break; }
                    var templateBody = request.Template.Description ?? "";
                    var varValues = await LoadVariableValuesAsync(
                        templateBody,
                        request.UserId,
                        request.InstituteID,
                        request.AcademicYearCode);
                    // The list is built from the unresolved body, because resolving first would
                    // remove the placeholders it walks.
                    var waParams = GetOrderedParameterValues(templateBody, varValues);
                    // Description is replaced only when values were found, so the logged body
                    // shows what was sent.
                    if (varValues.Count > 0)
                        request.Template.Description = Resolve(templateBody, varValues);
                    sent = await _whatsApp.SendAsync(contact.WhatsAppNumber, request, waParams);
                    if (!sent) errorMsg = "Pinbot WhatsApp API rejected the message — check logs.";
                    break;

                case CommChannel.Push:
                    _logger.LogInformation(
                        "[JOB PUSH] UserId={UserId} FcmTokenCount={Count} Title={Title}",
                        request.UserId, contact.FcmTokens.Count, request.Template.TemplateName);
                    if (contact.FcmTokens.Count == 0)
                    { errorMsg = "No FCM device tokens on record."; break; }
                    await _push.SendBulkAsync(
                        contact.FcmTokens,
                        request.Template.TemplateName,
                        request.Template.Description ?? "");
                    // SendBulkAsync returns no result that is checked here, so reaching this line
                    // counts as sent.
                    sent = true;
                    break;

                default:
                    errorMsg = $"Unsupported channelId {request.Template.ChannelID}.";
                    _logger.LogWarning("[JOB] Unsupported channelId {ChannelId}.", request.Template.ChannelID);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A throw inside a send leaves sent false, so the row becomes Failed with the
            // exception message.
            errorMsg = ex.Message;
            _logger.LogError(ex, "[JOB ERROR] CommId={CommId} UserId={UserId} Channel={Channel} Error={Error}",
                request.CommunicationId, request.UserId, channel, ex.Message);
        }

        // sent true gives Sent; sent false with a message gives Failed; sent false with no message
        // gives Skipped.
        var status = sent ? CommStatus.Sent : errorMsg != null ? CommStatus.Failed : CommStatus.Skipped;

        await _repo.UpdateUserLogAsync(
            userId: request.UserId,
            commId: request.CommunicationId,
            deviceToken: contact?.ContactID ?? "User contact not found",
            status: status,
            sentAt: sent ? DateTime.UtcNow : null,
            errorMessage: errorMsg,
            messageSubject: request.Template.TemplateName,
            messageBody: request.Template.Description);
        _logger.LogInformation(
           "[JOB DONE] CommId={CommId} UserId={UserId} Channel={Channel} Status={Status} Error={Error}",
           request.CommunicationId, request.UserId, channel, status, errorMsg ?? "-");
    }

    // ── Contact Resolution ────────────────────────────────────────────────────

    private async Task<UserContact?> ResolveContactAsync(JobQueryModel request)
    {
        // A UserTypeID of 2 selects the student lookup, and every other value selects the employee
        // lookup.
        UserContact? contact = request.UserTypeID == 2
            ? await GetStudentContactAsync(request.UserId, request.AcademicYearCode)
            : await GetEmployeeContactAsync(request.UserId);

        return ApplyContactOverride(contact, request.ContactOverride);
    }

    /// <summary>
    /// Overlays per-user delivery details (mobile, WhatsApp number, email)
    /// on the resolved contact, or builds a contact from them when none was found.
    /// </summary>
    private static UserContact? ApplyContactOverride(
        UserContact? contact, NotificationUserOverride? ov)
    {
        if (ov == null) return contact;

        if (contact == null)
        {
            // With no contact and no override values, null is returned, and the job is logged as
            // skipped.
            if (string.IsNullOrWhiteSpace(ov.Mobile)
                && string.IsNullOrWhiteSpace(ov.WhatsAppNumber)
                && string.IsNullOrWhiteSpace(ov.Email)) return null;

            // A contact built only from the override has no FCM tokens, so a push job for it fails
            // with the missing-token message.
            return new UserContact
            {
                Mobile         = ov.Mobile,
                WhatsAppNumber = string.IsNullOrWhiteSpace(ov.WhatsAppNumber) ? ov.Mobile : ov.WhatsAppNumber,
                Email          = ov.Email,
                FcmTokens      = new List<string>(),
            };
        }

        // For example, an override with Mobile "X" and a blank WhatsApp number sets both Mobile
        // and WhatsAppNumber to "X".
        if (!string.IsNullOrWhiteSpace(ov.Mobile))         contact.Mobile         = ov.Mobile;
        if (!string.IsNullOrWhiteSpace(ov.WhatsAppNumber)) contact.WhatsAppNumber = ov.WhatsAppNumber;
        else if (!string.IsNullOrWhiteSpace(ov.Mobile))    contact.WhatsAppNumber = ov.Mobile;
        if (!string.IsNullOrWhiteSpace(ov.Email))          contact.Email          = ov.Email;

        return contact;
    }

    public async Task<UserContact?> GetStudentContactAsync(int studentId, string academicYearCode = "")
    {
        using var conn = new SqlConnection(_connStr);

        // An empty academicYearCode matches every year, and if several rows match, only the first
        // is used.
        var contact = await conn.QueryFirstOrDefaultAsync<UserContact>(
            @"
            SELECT
                ParentEmailId  AS Email,
                ParentMobileNo AS Mobile,
                ParentMobileNo AS WhatsAppNumber
            FROM vm_student
            WHERE StudentID  = @StudentID
              AND (@AcademicYearCode = '' OR AcademicYearCode = @AcademicYearCode);",
            new { StudentID = studentId, AcademicYearCode = academicYearCode });

        if (contact == null) return null;

        // Only active tokens stored under user type 2 are read, and only when a student row
        // exists.
        var tokens = await conn.QueryAsync<string>(
            @"
            SELECT DeviceToken
            FROM   tblUserLogs
            WHERE  UserId     = @UserId
              AND  UserTypeId = 2
              AND  IsActive   = 1;",
            new { UserId = studentId });

        contact.FcmTokens = tokens.AsList();
        return contact;
    }

    public async Task<UserContact?> GetEmployeeContactAsync(int employeeId)
    {
        using var conn = new SqlConnection(_connStr);

        var contact = await conn.QueryFirstOrDefaultAsync<UserContact>(
            @"
            SELECT
                EmailID  AS Email,
                MobileNo AS Mobile,
                MobileNo AS WhatsAppNumber
            FROM vm_employee
            WHERE EmployeeID = @EmployeeID
              AND isActive   = 1;",
            new { EmployeeID = employeeId });

        if (contact == null) return null;

        // Tokens here are those stored under user type 1.
        var tokens = await conn.QueryAsync<string>(
            @"
            SELECT DeviceToken
            FROM   tblUserLogs
            WHERE  UserId     = @UserId
              AND  UserTypeId = 1
              AND  IsActive   = 1;",
            new { UserId = employeeId });

        contact.FcmTokens = tokens.AsList();
        return contact;
    }

    // ── Template Variables ────────────────────────────────────────────────────

    private async Task<string> GetVariables(string templateBody, int userId, int InstituteID, string academicYear)
    {
        var vars = await LoadVariableValuesAsync(templateBody, userId, InstituteID, academicYear);
        // When no values load, the body is returned untouched with its placeholders intact.
        return vars.Count == 0 ? templateBody : Resolve(templateBody, vars);
    }

    private async Task<Dictionary<string, string>> LoadVariableValuesAsync(
    string templateBody,
    int userId,
    int InstituteID,
    string academicYear)
    {
        // The regex group holds only digits, but a run too long for int makes int.Parse throw.
        // Repeated placeholders are queried once.
        var variableIds = PlaceholderRx().Matches(templateBody)
            .Select(m => int.Parse(m.Groups[1].Value))
            .Distinct()
            .ToList();

        if (variableIds.Count == 0)
            return new();

        using var conn = new SqlConnection(_connStr);

        // Dapper expands the list parameter into an IN list with one parameter per id.
        var dbVars = (await conn.QueryAsync<ComsVariables>(
     @"
            SELECT VariableID, DbName,UserTypeID
            FROM   tblComsVariables
            WHERE  VariableID IN @Variables;",
     new { Variables = variableIds }))
     .ToList();

        if (dbVars.Count == 0)
            return new();

        // Type 1 is read from vm_employee, type 2 from vm_student and type 0 from the institute
        // tables; rows of any other type are not queried, but they still get an empty value in the
        // result.
        var employeeVars = dbVars
            .Where(v => v.UserTypeID == 1)
            .ToList();

        var studentVars = dbVars
            .Where(v => v.UserTypeID == 2)
            .ToList();
        var instituteVars = dbVars
   .Where(v => v.UserTypeID == 0)
   .ToList();

        // The comparison ignores case, so a DbName matches the column key returned by the query
        // even if its casing differs.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Employee
        if (employeeVars.Count > 0)
        {
            var cols = string.Join(", ", employeeVars.Select(v => v.DbName));

            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
     $"SELECT {cols} FROM vm_employee WHERE EmployeeID = @UserID",
     new { UserID = userId });

            // Later merges overwrite keys with the same name, so student columns replace employee
            // ones and institute columns replace both.
            Merge(dict, row);
        }

        // Student
        if (studentVars.Count > 0)
        {
            var cols = string.Join(", ", studentVars.Select(v => v.DbName));

            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
     $@"SELECT {cols} FROM vm_student WHERE StudentID = @UserID
               AND (@AcademicYear = '' 
               OR AcademicYearCode = @AcademicYear)",
     new { UserID = userId, AcademicYear = academicYear });

            Merge(dict, row);
        }
        // Institute
        if (instituteVars.Count > 0)
        {
            var cols = string.Join(", ", instituteVars.Select(v => v.DbName));

            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
                $@"
                SELECT {cols}
                FROM   tbl_InstituteDetails   INS
                LEFT JOIN tbl_SchoolContact   INC ON INC.Institute_id = INS.Institute_id AND ContactType_id = 1
                LEFT JOIN tbl_AffiliationInfo aff ON aff.Institute_id = INS.Institute_id
                WHERE  INS.Institute_id = @InstituteId",
                new { InstituteId = InstituteID });

            Merge(dict, row);
        }
        // If no row was found for any group, an empty map is returned, and Resolve leaves every
        // placeholder as it is.
        if (dict.Count == 0)
            return new();

        // Keys are VariableID strings to match the regex group text. A VariableID of 3 with DbName
        // FirstName maps "3" to that column's value. A placeholder written "{~03~}" is queried as
        // 3, but its group "03" finds no key.
        return dbVars.ToDictionary(
    v => v.VariableID.ToString(),
    v => dict.TryGetValue(v.DbName, out var value) ? value : ""
);

    }

    /// <summary>
    /// One entry is added per occurrence, not per distinct id: "{~2~} {~5~} {~2~}" gives [v2, v5,
    /// v2], and an unknown id gives "".
    /// </summary>
    private static List<string> GetOrderedParameterValues(
    string templateBody,
    Dictionary<string, string> vars)
    {
        if (vars.Count == 0)
            return new List<string>();

        var values = new List<string>();

        foreach (Match match in PlaceholderRx().Matches(templateBody))
        {
            var variableId = match.Groups[1].Value;

            values.Add(
                vars.TryGetValue(variableId, out var value)
                    ? value
                    : ""
            );
        }

        return values;
    }

    private static void Merge(Dictionary<string, string> dict, dynamic? row)
    {
        if (row == null) return;
        // Dapper's dynamic rows can be cast to IDictionary<string, object>, and database nulls are
        // stored as "".
        foreach (var kv in (IDictionary<string, object>)row)
            dict[kv.Key] = kv.Value?.ToString() ?? "";
    }

    private static string Resolve(string template, Dictionary<string, string> vars)
    {
        if (vars.Count == 0) return template;
        // Unknown ids keep their literal placeholder text, unlike the ordered list, which puts ""
        // in their place.
        return PlaceholderRx().Replace(template, m =>
            vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
    }

    [GeneratedRegex(@"\{\~(\d+)\~\}")]
    private static partial Regex PlaceholderRx();
}
