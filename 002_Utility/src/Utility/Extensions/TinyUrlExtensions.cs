/*
 * Registers the URL shortener services. TinyUrlOptions are bound from the section named by
 * TinyUrlOptions.SectionName. The connection factory and short-code generator are singletons
 * shared by all requests, while the repository and shortener service are created once per request
 * scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Utility.Services.TinyUrl;
using Utility.Services.TinyUrl.Data;
using Utility.Services.TinyUrl.Data.Repositories;

namespace Utility.Extensions
{
    public static class TinyUrlExtensions
    {
        public static IServiceCollection AddTinyUrlServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddOptions<TinyUrlOptions>()
                .Bind(configuration.GetSection(TinyUrlOptions.SectionName));

            services.AddSingleton<ITinyUrlConnectionFactory, TinyUrlConnectionFactory>();
            services.AddScoped<IUrlRepository, UrlRepository>();
            services.AddSingleton<IShortCodeGenerator, Base62ShortCodeGenerator>();
            services.AddScoped<IUrlShortenerService, UrlShortenerService>();

            return services;
        }
    }
}
