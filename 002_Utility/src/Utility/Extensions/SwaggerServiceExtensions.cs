/*
 * Adds Swagger document generation with a Bearer security scheme, and makes JWT bearer
 * authentication both the default authenticate scheme and the default challenge scheme. Tokens are
 * checked against the Key, Issuer and Audience values in the Jwt configuration section. They must
 * be signed and carry an expiry, and they get no clock tolerance. A request may also supply its
 * token through the access_token query parameter instead of the Authorization header.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using System.Text;

namespace Utility.Extensions
{
    public static class SwaggerServiceExtensions
    {
        /// <summary>
        /// Registers Swagger/OpenAPI documentation and configures JWT Bearer authentication.
        /// </summary>
        /// <remarks>
        /// Adds services for Swagger/OpenAPI documentation with JWT Bearer authentication.
        /// Configures JWT Bearer authentication and token validation parameters.
        /// </remarks>
        /// <param name="services">The <see cref="IServiceCollection"/> to add services to.</param>
        /// <param name="configuration">The <see cref="IConfiguration"/> to read settings from.</param>
        /// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
        public static IServiceCollection SwaggerJWTService(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddEndpointsApiExplorer();
            services.AddSwaggerGen(c =>
            {
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Name = "Authorization",
                    Type = SecuritySchemeType.Http,
                    Scheme = "bearer",
                    BearerFormat = "JWT",
                    In = ParameterLocation.Header,
                    Description = "Enter your JWT token like: Bearer <token>"
                });

                // The requirement points back to the scheme through the Id "Bearer", so Swagger UI
                // sends the entered token with every operation. The scope list is empty because
                // HTTP bearer schemes take no scopes.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            }
                        },
                        Array.Empty<string>()
                    }
                });
            });

            // JWT
            var jwtSettings = configuration.GetSection("Jwt");

            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(options =>
            {
                // The signing key is the UTF-8 bytes of Jwt:Key, so whoever issues tokens must
                // sign them with the same string. Setting ClockSkew to zero rejects a token the
                // moment its expiry passes, with no grace period. Issuer and audience must match
                // Jwt:Issuer and Jwt:Audience exactly.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings["Key"] ?? "")),
                    ValidateIssuer = true,
                    ValidIssuer = jwtSettings["Issuer"],
                    ValidateAudience = true,
                    ValidAudience = jwtSettings["Audience"],
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.Zero,
                    RequireExpirationTime = true,
                    RequireSignedTokens = true
                };

                // Allow token in query string
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // This runs before the handler reads the Authorization header. When
                        // access_token is present and non-empty it becomes the token to validate,
                        // so a query token wins over a header token. When the parameter is absent
                        // or empty, the handler falls back to the header as usual.
                        var accessToken = context.Request.Query["access_token"];
                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            context.Token = accessToken;
                        }
                        return Task.CompletedTask;
                    }
                };
            });

            // Registers authorization services. Endpoints still need the authentication and
            // authorization middleware in the pipeline for these settings to apply.
            services.AddAuthorization();

            return services;
        }
    }
}
