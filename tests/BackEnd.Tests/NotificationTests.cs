/*
 * Runs TriggerNotification end to end and checks the sent messages and each user's stored result.
 * Seed runs Data/notifications.sql once, with the providers address written in. A test then posts
 * to /notifications and polls tblCommuncationUsers until the expected rows have left status 0.
 * Finally it reads what the providers process recorded for the sms, whatsapp, push and email
 * channels. Each test uses its own user ids, so its rows and messages can be picked out from those
 * of other tests. The last test checks NotificationRequest.ScheduledAt directly, which turns an
 * India date and time into UTC.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Utility.Services.Communication;

namespace BackEnd.Tests;

/// <summary>
/// TriggerNotification through the example's route: Hangfire on the SQL Server stand-in runs
/// TriggerUserSendJob, which sends through the providers stand-in and writes each user's status.
/// </summary>
[Collection("example")]
public sealed class NotificationTests(ExampleFixture example)
{
    /// <summary>
    /// The flag is static so that seeding happens once across all the instances xUnit creates for
    /// these tests.
    /// </summary>
    private static bool s_seeded;

    private async Task<HttpResponseMessage> Trigger(object request)
    {
        await Seed();
        // Each trigger uses a fresh client. The call returns once the route answers, and the jobs
        // finish later, which is why Outcome polls.
        return await example.CreateClient().PostAsJsonAsync("/notifications", request);
    }

    private async Task Seed()
    {
        if (s_seeded) return;
        // Each {providers} in the script becomes the providers base address, the same one the host
        // is configured with, before the script runs.
        await example.Db.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data/notifications.sql")).Replace("{providers}", example.Providers));
        s_seeded = true;
    }

    /// <summary>Each user's rows once the jobs have ended: (ChannelID, Status, ErrorMessage).</summary>
    private async Task<List<(int Channel, int Status, string? Error)>> Outcome(int userId, int rows)
    {
        // The loop polls up to 300 times, 100 ms apart, which is about 30 seconds plus query time.
        // It waits while fewer than, or more than, rows rows have a non-zero status, and it throws
        // TimeoutException if the count never matches.
        for (var i = 0; i < 300; i++)
        {
            // Rows are ordered by ChannelID, so tests can compare against a list in channel order.
            var done = await example.Db.Query<(int, int, string?)>(
                "SELECT c.ChannelID, u.Status, u.ErrorMessage FROM tblCommuncationUsers u JOIN tblCommunications c ON c.CommunicationID = u.CommunicationID WHERE u.UserID = @userId AND u.Status <> 0 ORDER BY c.ChannelID",
                new { userId });
            if (done.Count == rows) return done;
            await Task.Delay(100);
        }
        throw new TimeoutException($"jobs of user {userId} did not end");
    }

    [Fact]
    public async Task EveryChannelIsSentForAUserWithAContactAndSkippedForOneWithout()
    {
        // Two users times four channels gives the userCount of 8 checked below. {~1~} and {~3~}
        // are filled from the user's data, {~1~} twice, and {~when~} is filled from Variables.
        var response = await Trigger(new
        {
            Users = new[] { 71, 72 }, UserTypeID = 1, InstituteID = 700, CreatedBy = 1, ChannelID = new[] { 1, 2, 3, 4 },
            Title = "Notice", Body = "Hi {~1~} of {~3~}, {~1~}: {~when~}", Variables = new Dictionary<string, string> { ["when"] = "today" }
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(8, (int)(await response.Content.ReadFromJsonAsync<JsonNode>())!["userCount"]!);

        // Status 1 is a completed send. User 71 has contacts, so all four channels reach it.
        Assert.Equal([(1, 1, null), (2, 1, null), (3, 1, null), (4, 1, null)], await Outcome(71, 4));
        // User 72 has no contact, so each of its four rows ends with status 3 and the not-found
        // message.
        Assert.All(await Outcome(72, 4), r => Assert.Equal((3, "User contact not found."), (r.Status, r.Error)));

        var sms = example.Records("sms").Single(m => (string)m["to"]! == "9000000071");
        Assert.Equal("Hi Asha of Green Valley, Asha: today", (string)sms["text"]!);
        var whatsApp = example.Records("whatsapp").Single(m => (string)m["to"]! == "9000000071");
        // WhatsApp receives the filled placeholder values as an ordered parameter list, one entry
        // per occurrence, rather than the rendered text. It is sent from the number held in the
        // seeded rows.
        Assert.Equal(["Asha", "Green Valley", "Asha"], whatsApp["parameters"]!.AsArray().Select(p => (string)p!));
        Assert.Equal("1555000", (string)whatsApp["from"]!);
        Assert.Contains(example.Records("push"), m => (string)m["message"]!["token"]! == "fcm-71");
        var email = example.Records("email").Single(m => (string)m["recipients"]!["to"]![0]!["address"]! == "asha@school.example");
        Assert.Equal("Hi Asha of Green Valley, Asha: today", (string)email["content"]!["plainText"]!);
    }

    [Fact]
    public async Task ATemplateReachesAStudentsParentWithTheStudentsValues()
    {
        await Seed();
        var template = (await example.Db.Query<int>("SELECT TemplateID FROM tblCommTemplate WHERE TemplateCode = 'FEE_DUE'")).Single();

        // Only a TemplateID is given, with no channels or body. The single result row is on
        // channel 2, and the SMS carries the template's code and text filled with the student's
        // values.
        var response = await Trigger(new { TemplateID = template, Users = new[] { 75 }, UserTypeID = 2, InstituteID = 700, AcademicYearCode = "2026-27" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal([(2, 1, null)], await Outcome(75, 1));
        var sms = example.Records("sms").Single(m => (string)m["to"]! == "9000000075");
        Assert.Equal(("Fees for Ravi are due.", "FEE_DUE"), ((string)sms["text"]!, (string)sms["templateCode"]!));
    }

    [Fact]
    public async Task OverridesGiveAContactAndAVendorRefusalFails()
    {
        var response = await Trigger(new
        {
            Users = new[] { 73 }, UserTypeID = 1, InstituteID = 701, ChannelID = new[] { 2, 4 }, Title = "T", Body = "B",
            UserContactOverrides = new Dictionary<int, object> { [73] = new { Mobile = "9000000073" } }
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal([(2, 2, "PointSMS rejected the message — check logs."), (4, 1, null)], await Outcome(73, 2));
        Assert.Contains(example.Records("whatsapp"), m => (string)m["to"]! == "9000000073");
    }

    [Fact]
    public async Task AScheduledNotificationWaitsInHangfire()
    {
        // UTC plus 5.5 hours is the India clock. Adding a day keeps the scheduled time in the
        // future whatever the hour the test runs.
        var india = DateTime.UtcNow.AddHours(5.5).AddDays(1);
        var response = await Trigger(new { Users = new[] { 74 }, UserTypeID = 1, InstituteID = 700, ChannelID = new[] { 2 }, Title = "T", Body = "B", ScheduleDate = india.ToString("dd-MM-yyyy"), ScheduleTime = "9:00 AM" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.StartsWith("Scheduled for", (string)(await response.Content.ReadFromJsonAsync<JsonNode>())!["message"]!);
        // The row stays at status 0 and stores the Hangfire job id as text. That id is parsed to
        // long to look up the job's state.
        var jobId = (await example.Db.Query<string>("SELECT HangfireJobID FROM tblCommuncationUsers WHERE UserID = 74 AND Status = 0")).Single();
        Assert.Equal(["Scheduled"], await example.Db.Query<string>("SELECT StateName FROM [HangFire].[Job] WHERE Id = @jobId", new { jobId = long.Parse(jobId) }));
    }

    [Fact]
    public async Task AnEmptyUserListIsRefused()
    {
        // An empty Users array is refused with 500 rather than 400.
        var response = await Trigger(new { Users = Array.Empty<int>(), ChannelID = new[] { 2 }, Title = "T", Body = "B" });
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }

    [Fact]
    public void ScheduledAtReadsIndiaTimeAndFallsBackToNow()
    {
        // Worked case: 09:00 AM India time on 25-12-2024, minus 5.5 hours, is 03:30 UTC the same
        // day. 1:00 AM gives 19:30 UTC on the day before.
        Assert.Equal(new DateTime(2024, 12, 25, 3, 30, 0, DateTimeKind.Utc), new NotificationRequest { ScheduleDate = "25-12-2024", ScheduleTime = "09:00 AM" }.ScheduledAt);
        Assert.Equal(new DateTime(2024, 12, 24, 19, 30, 0, DateTimeKind.Utc), new NotificationRequest { ScheduleDate = "25-12-2024", ScheduleTime = "1:00 AM" }.ScheduledAt);
        var today = DateTime.UtcNow.AddHours(5.5).Date;
        // A date that is not in dd-MM-yyyy form falls back to today's India date, at the given
        // time converted to UTC.
        Assert.Equal(today.AddHours(9).AddHours(-5.5), new NotificationRequest { ScheduleDate = "2024-12-25", ScheduleTime = "9:00 AM" }.ScheduledAt);
        // With no date and a 24-hour time, the result is the current time, give or take five
        // seconds.
        Assert.InRange(new NotificationRequest { ScheduleTime = "21:00" }.ScheduledAt, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
    }
}
