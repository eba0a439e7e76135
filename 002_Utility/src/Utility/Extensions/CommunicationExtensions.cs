/*
 * Wires the messaging stack into dependency injection. It binds the Communication configuration
 * section to one shared CommOptions instance, registers named HTTP clients and one singleton per
 * channel, and sets up Hangfire with SQL Server storage and an in-process job server. It then adds
 * the trigger repository, the send job and the communication service. Startup throws
 * InvalidOperationException when the Communication section or the DefaultConnection string is
 * absent.
 */
using Communications.Channels;
using Communications.Options;
using Hangfire;
using Hangfire.SqlServer;
using Utility.Services.Communication;

namespace Utility.Extensions
{
    public static class CommunicationExtensions
    {
        public static IServiceCollection AddCommunicationServices(this IServiceCollection services, IConfiguration configuration)
        {
            var commOptions = configuration.GetSection("Communication").Get<CommOptions>()
                              ?? throw new InvalidOperationException(
                                  "Missing 'Communication' section in appsettings.json. " +
                                  "Add Email, Sms, WhatsApp, and Push sub-sections.");

            services.AddSingleton(commOptions);

            // IHttpClientFactory looks named clients up by these exact strings, so a consumer
            // asking for a different name gets an unconfigured client.
            services.AddHttpClient("PointSms");
            services.AddHttpClient("WhatsApp");
            services.AddHttpClient("Fcm");

            services.AddSingleton<EmailChannel>();
            services.AddSingleton<SmsChannel>();
            services.AddSingleton<WhatsAppChannel>();
            services.AddSingleton<PushChannel>();

            var hangfireConnStr = configuration.GetConnectionString("DefaultConnection")
                                  ?? throw new InvalidOperationException("Connection string 'DefaultConnection' is missing.");

            // Hangfire keeps its queues and job state in the DefaultConnection database. The
            // compatibility level and serializer settings fix the format in which job arguments
            // are stored.
            services.AddHangfire(config => config
                .SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                .UseSimpleAssemblyNameTypeSerializer()
                .UseRecommendedSerializerSettings()
                .UseSqlServerStorage(hangfireConnStr));

            services.AddHangfireServer();

            // The factory reads the connection string again each time a scope first resolves the
            // repository. The earlier check at registration has already thrown if it is missing.
            services.AddScoped<TriggerRepository>(sp =>
            {
                var connStr = configuration.GetConnectionString("DefaultConnection")
                              ?? throw new InvalidOperationException("Connection string 'DefaultConnection' is missing.");
                return new TriggerRepository(connStr);
            });
            services.AddTransient<TriggerUserSendJob>();

            // The service is registered both as the interface and as the concrete type. These are
            // separate registrations, so resolving each within one scope yields two different
            // instances.
            services.AddScoped<ICommunicationService, CommunicationService>();

            services.AddScoped<CommunicationService>();

            return services;
        }
    }
}
