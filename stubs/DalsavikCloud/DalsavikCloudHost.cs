// Stand-in for the Dalsavik cloud control plane host: wiring and start-up (see Program.cs).
using System.Security.Claims;
using Dalsavik.Cloud.Data;
using Dalsavik.Cloud.Engine;
using Dalsavik.Cloud.Services;
using Dalsavik.Cloud.Services.Auth;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Dalsavik.Stubs.DalsavikCloud;

public static class DalsavikCloudHost
{
    /// <summary>Builds the host and prepares the database; the caller starts it.</summary>
    public static async Task<WebApplication> BuildAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        // WorkflowAi model downloads stay off here, whatever the other settings say.
        cfg.AddInMemoryCollection(new Dictionary<string, string?> { ["WorkflowAi:AllowBootstrapDownload"] = "false" });
        var conn = cfg.GetConnectionString("Cloud")
                   ?? throw new InvalidOperationException("ConnectionStrings:Cloud is required.");

        builder.Services.AddDalsavikCloudData(conn);
        builder.Services.AddIdentity<CloudUser, IdentityRole>()
            .AddEntityFrameworkStores<DalsavikCloudDbContext>()
            .AddDefaultTokenProviders();
        builder.Services.AddAuthentication()
            .AddDalsavikExternalAuthProviders(cfg, IdentityConstants.ExternalScheme);
        builder.Services.AddDalsavikExternalAuthCore(cfg);
        builder.Services.AddCloudWorkflowCatalog();
        builder.Services.AddDalsavikCloudServices(cfg);
        // Enums travel as names, as the Api's JSON sends them (job and lifecycle states).
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<DalsavikCloudDbContext>();
            var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("DalsavikCloud");
            // There is no initial migration: the model creates the schema, the bootstrap patches it.
            await db.Database.EnsureCreatedAsync();
            await CloudDatabaseBootstrap.ApplyAsync(db, log);
            await sp.GetRequiredService<AdminSeedService>().EnsureAdminAsync(cfg, app.Environment, log);
        }

        // A bearer token names a CloudSessionService session; its user becomes the request user.
        app.Use(async (ctx, next) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var sessions = ctx.RequestServices.GetRequiredService<CloudSessionService>();
                var session = sessions.GetSession(auth["Bearer ".Length..].Trim());
                if (session is not null)
                {
                    ctx.Items[typeof(CloudSession)] = session;
                    ctx.User = new ClaimsPrincipal(new ClaimsIdentity(
                    [
                        new Claim(ClaimTypes.NameIdentifier, session.UserId),
                        new Claim(ClaimTypes.Role, session.Role)
                    ], "CloudSession"));
                }
            }
            await next();
        });

        CloudEndpoints.Map(app);
        CloudServiceEndpoints.Map(app);
        return app;
    }
}
