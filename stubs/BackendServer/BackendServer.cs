// Stand-in for the back end server that valmetra.SignalR.Client talks to, not the real server:
// it issues signed JWTs for the users and services in appsettings.json and hosts the three hubs.
#region

using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using valmetra.Standard.Api.Client;

#endregion

namespace valmetra.BackendServer
{
    public class LoginRequest
    {
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public ApiClient.LoginLevel Level { get; set; }
    }

    public static class BackendServer
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddSignalR();
            var app = builder.Build();
            var settings = app.Configuration.GetSection("Backend");
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings["SigningKey"]));
            var tokens = new JwtSecurityTokenHandler();
            var validation = new TokenValidationParameters { ValidateIssuer = false, ValidateAudience = false, IssuerSigningKey = key };

            app.MapPost("/api/login", (LoginRequest request) =>
            {
                // USER checks name and password hash, SERVICE the service name and its API token.
                string userId = request.Level == ApiClient.LoginLevel.USER
                    ? settings.GetSection("Users").GetChildren().FirstOrDefault(u => u["Name"] == request.Username && u["PasswordHash"] == request.PasswordHash)?["BenutzerCode"]
                    : settings.GetSection("Services").GetChildren().FirstOrDefault(s => s["Name"] == request.Username && s["ApiToken"] == request.PasswordHash)?["Name"];
                if (userId == null)
                    return Results.Unauthorized();

                return Results.Ok(new LoginResult
                {
                    Token = tokens.CreateEncodedJwt(new SecurityTokenDescriptor
                    {
                        Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId) }),
                        Expires = DateTime.UtcNow.AddSeconds(settings.GetValue<int>("TokenLifetimeSeconds")),
                        SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256)
                    })
                });
            });

            // A hub request without a valid ?token= is refused before it reaches the hub.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/signalr"))
                {
                    try
                    {
                        context.User = tokens.ValidateToken(context.Request.Query["token"], validation, out _);
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                }

                await next();
            });

            app.MapHub<GeneralNotificationHub>("/signalr/generalnotification");
            app.MapHub<ServicesHub>("/signalr/services");
            app.MapHub<DiagnosticsHub>("/signalr/diagnostics");
            return app;
        }
    }
}
