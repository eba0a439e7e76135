/*
 * Configures and starts the web host for the user-role API. It registers controllers, Swagger, a
 * SQL Server connection, and the role and mobile repositories and services. It builds a CORS
 * policy from configuration, then runs the middleware pipeline until shutdown.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Configuration;
using System.Runtime.CompilerServices;
using UserRoleManagement_API.DTOs;
using UserRoleManagement_API.DTOs.Requests;
using UserRoleManagement_API.DTOs.ServiceResponse;
using UserRoleManagement_API.Repository.Implementations;
using UserRoleManagement_API.Repository.Interfaces;
using UserRoleManagement_API.Services.Implementations;
using UserRoleManagement_API.Services.Interfaces;
using Utility.Extensions;
using Utility.Middlewares;

internal class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");
        // Transient registration creates a new SqlConnection each time one is resolved, so each
        // repository instance gets its own connection built from the DefaultConnection string.
        builder.Services.AddTransient<System.Data.IDbConnection>(c => new System.Data.SqlClient.SqlConnection(connectionString));

        builder.Services.AddTransient<IRoleRepository, RoleRepository>();
        builder.Services.AddTransient<IRoleService, RoleService>();


        builder.Services.AddTransient<IMobileRepository, MobileRepository>();
        builder.Services.AddTransient<IMobileService, MobileService>();
        // CORS configuration
        var allowedOrigins = builder.Configuration.GetSection("allowedHosts").Get<string[]>() ?? Array.Empty<string>();

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowAllOrigins", policy =>
            {
                // Only the origins in the allowedHosts configuration array are allowed. When that
                // section is missing, the array is empty and no cross-origin request matches.
                // ASP.NET Core refuses AllowCredentials together with an any-origin policy, so
                // explicit origins are needed here.
                policy.WithOrigins(allowedOrigins)
                      .AllowAnyHeader()
                      .AllowAnyMethod()
                      .AllowCredentials();
            });
        });

        // Swagger JWT Service
        builder.Services.SwaggerJWTService(builder.Configuration);

        var app = builder.Build();

        // Swagger middleware
        app.UseSwagger();
        app.UseSwaggerUI();

        // Middleware + JWT + CORS
        app.UseTraceLogger("UserRoleManagement");
        // The name must match the policy registered above.
        app.UseCors("AllowAllOrigins");
        app.UseHttpsRedirection();
        app.UseAuthorization();
        app.UseJwtMiddleware();

        app.MapControllers();

        app.Run();
    }
}
