/*
 * Starts the web host. Main first seeds per-user path environment variables and may encrypt
 * plaintext secrets, and only then reads any configuration, so both configuration passes see those
 * results. Main builds a standalone configuration from the JSON files, the decrypted overlay and
 * environment variables only to set up the static Serilog logger. BuildApp then builds the real
 * host with its own configuration, registers services and orders the request pipeline: CORS,
 * portal static files, exception handling, custom request gates, authentication, then endpoints
 * with an SPA fallback. ServiceResultExtensions turns service-layer status codes into MVC results
 * for controllers.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Dalsavik.Api.Data;
using Dalsavik.Api.Engine;
using Dalsavik.Api.Middleware;
using Dalsavik.Api.Security;
using Dalsavik.Api.Services;
using Dalsavik.Api.Services.Activity;
using Dalsavik.Api.Services.Notifications;
using Dalsavik.Api.Services.Workflows;
using Dalsavik.Connector.Business.FormInput;
using Dalsavik.Core.Engine;
using Dalsavik.Cloud.Services.Auth;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Dalsavik.Api;

public static class ServiceResultExtensions
{
    /// <summary>
    /// Maps a ServiceResult's numeric status to the matching MVC result. A 200 with a null body
    /// becomes a bodiless OkResult, and any code not listed, such as 500, falls through to an
    /// ObjectResult carrying that same code and body.
    /// </summary>
    public static IActionResult ToActionResult(this ServiceResult result) => result.StatusCode switch
    {
        200 => result.Body is null ? new OkResult() : new OkObjectResult(result.Body),
        204 => new NoContentResult(),
        400 => result.Body is string message ? new BadRequestObjectResult(message) : new BadRequestObjectResult(result.Body),
        404 => result.Body is string message ? new NotFoundObjectResult(message) : new NotFoundObjectResult(result.Body),
        409 => new ConflictObjectResult(result.Body),
        _ => new ObjectResult(result.Body) { StatusCode = result.StatusCode },
    };
}

public class Program
{
    public static async Task Main(string[] args)
    {
        var contentRoot = Directory.GetCurrentDirectory();
        // The variable is read directly because no host environment exists yet; an unset variable
        // counts as non-Development.
        var isDevelopment = string.Equals(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
            "Development",
            StringComparison.OrdinalIgnoreCase);

        // Both calls return without doing anything when the environment is Development.
        ApiUserDataPaths.ApplyProductionEnvironmentDefaults(isDevelopment);
        AppSettingsProtection.MigratePlaintextIfNeeded(contentRoot, isDevelopment);

        IConfigurationBuilder configurationBuilder = new ConfigurationBuilder()
            .SetBasePath(contentRoot)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"}.json", optional: true);
        // The overlay is added before environment variables, so here an environment variable
        // overrides a protected value, and a protected value overrides both JSON files.
        AppSettingsProtection.AddProtectedJsonOverlay(configurationBuilder, contentRoot);
        configurationBuilder.AddEnvironmentVariables();
        var configuration = configurationBuilder.Build();

        // Wire Serilog immediately so every log call in the entire pipeline is captured
        // from the moment the host starts.
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .Enrich.WithProperty("MachineName", Environment.MachineName)
            .CreateLogger();

        try
        {
            // BuildApp creates its own builder and configuration; the configuration built above
            // feeds only the bootstrap Log.Logger.
            var app = BuildApp(args);

            // Ensure schema under the actual Serilog path (not before Configuration overlay)
            app.Services.GetRequiredService<ITemplateRepository>();

            await app.RunAsync();
        }
        finally
        {
            // Flushing in finally writes buffered log events even when BuildApp or RunAsync
            // throws.
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Returns the configured but not yet running application; the caller must start it.
    /// </summary>
    public static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The overlay is appended after the builder's default sources, which include environment
        // variables and command-line arguments. Protected values therefore take precedence over
        // those sources in the host configuration, the reverse of Main's bootstrap configuration.
        AppSettingsProtection.AddProtectedJsonOverlay(builder.Configuration, builder.Environment.ContentRootPath);

        // Replace the default logging pipeline with Serilog.
        // All ILogger<T> instances across the engine, services, and controllers
        // now flow through Serilog, and on to providers added later (the activity log).
        builder.Host.UseSerilog((ctx, _, cfg) => cfg.ReadFrom.Configuration(ctx.Configuration)
            .Enrich.WithProperty("MachineName", Environment.MachineName), writeToProviders: true);

        // The service is constructed by hand because the service container does not exist yet, and
        // it logs only to the console at this point.
        new Dalsavik.Api.Services.DatabaseBackupService(
                builder.Configuration,
                LoggerFactory
                    .Create(b => b.AddConsole())
                    .CreateLogger<Dalsavik.Api.Services.DatabaseBackupService>())
            .AutoRestoreIfMissing();

        builder.Services
            .AddControllers()
            .ConfigureApplicationPartManager(mgr =>
            {
                // Leaves the Dalsavik.Runtime assembly's controllers out of discovery. If that
                // part isn't present, nothing changes.
                var runtimePart = mgr.ApplicationParts
                    .FirstOrDefault(p => p.Name == "Dalsavik.Runtime");
                if (runtimePart is not null)
                    mgr.ApplicationParts.Remove(runtimePart);
            })
            .AddJsonOptions(o =>
            {
                // Responses use camelCase names, request bodies bind regardless of property-name
                // casing, and enums are read and written as names rather than numbers.
                o.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                o.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
                o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new() { Title = "Dalsavik API", Version = "v1", Description = "Deterministic workflow automation engine. All runtime decisions are human-authorized. AI is never in the execution path." });
            // Declares an HTTP bearer scheme so Swagger UI offers an Authorize box whose token is
            // sent in the Authorization header.
            c.AddSecurityDefinition("Bearer", new()
            {
                Name = "Authorization",
                Type = Microsoft.OpenApi.Models.SecuritySchemeType.Http,
                Scheme = "bearer",
                BearerFormat = "opaque",
                In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                Description = "Session token returned by POST /api/auth/login"
            });
            // Applies that scheme to every operation; the empty scope array is what non-OAuth
            // schemes require.
            c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
            {
                {
                    new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                    {
                        Reference = new Microsoft.OpenApi.Models.OpenApiReference
                        {
                            Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                            Id = "Bearer"
                        }
                    },
                    Array.Empty<string>()
                }
            });
            var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
            var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
            // The XML documentation file is optional; without it the document is still generated,
            // just without summaries.
            if (File.Exists(xmlPath))
                c.IncludeXmlComments(xmlPath);
        });
        builder.Services.AddCors(options =>
        {
            // Credentials are allowed, and CORS permits that only with explicit origins, hence the
            // fixed list of local dev-server origins.
            options.AddPolicy("DevFrontend", policy => policy
                .WithOrigins(
                    "http://localhost:5173",
                    "http://127.0.0.1:5173",
                    "http://localhost:3000")
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials());
        });
        builder.Services.AddSignalR();
        // This is a named client: consumers must ask IHttpClientFactory for "CloudProxy" to get
        // the 30-second timeout.
        builder.Services.AddHttpClient("CloudProxy", client => client.Timeout = TimeSpan.FromSeconds(30));

        builder.Services.AddSingleton<Dalsavik.Cloud.Services.EmailService>();
        builder.Services.AddDalsavikApiData();
        // These modules receive the host configuration, so their settings include the protected
        // overlay added above.
        builder.Services.AddDalsavikApiEngine(builder.Configuration);
        builder.Services.AddDalsavikApiServices(builder.Configuration);


        // Cloud external login/registration — cookie + OAuth challenge schemes.
        builder.Services.AddDalsavikExternalAuthCore(builder.Configuration);
        builder.Services.AddAuthentication(options =>
            {
                // With DefaultScheme set, authenticate, challenge and sign-in use
                // "Dalsavik.External" unless an endpoint names another scheme. The same name is
                // passed to the provider registration.
                options.DefaultScheme = "Dalsavik.External";
            })
            .AddDalsavikOnPremExternalCookie()
            .AddDalsavikExternalAuthProviders(builder.Configuration, "Dalsavik.External");

        var app = builder.Build();

        var loggerFactory = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        // The activity log provider comes from the built container, so it can only be added after
        // Build. Serilog forwards to it because writeToProviders is true.
        loggerFactory.AddProvider(app.Services.GetRequiredService<ActivityLogLoggerProvider>());

        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "Dalsavik API v1");
                c.RoutePrefix = "swagger";
                c.DocumentTitle = "Dalsavik API";
                // A depth of -1 hides the schema models section in Swagger UI.
                c.DefaultModelsExpandDepth(-1);
            });
        }

        // The policy is applied in every environment, not only Development.
        app.UseCors("DevFrontend");

        // Serve the built React portal from wwwroot/; UseDefaultFiles makes "/" resolve
        // to index.html. The fallback at the very bottom routes unknown GETs back
        // to index.html so React Router can handle deep links like "/admin".
        var portalIndex = Path.Combine(app.Environment.WebRootPath ?? "", "index.html");
        if (File.Exists(portalIndex))
        {
            // UseDefaultFiles must come before UseStaticFiles: it only rewrites "/" to
            // "/index.html", and the static file middleware then serves that file.
            app.UseDefaultFiles();
            app.UseStaticFiles();
        }

        // Structured exception handling: this is the last resort
        // for any unhandled exception.
        app.UseMiddleware<GlobalExceptionMiddleware>();

        app.UseMiddleware<ActionIdMiddleware>();
        // Requests carrying CF-Connecting-IP outside the allowed paths stop here with a 404,
        // before the session, license and owner middleware run.
        app.UseMiddleware<TunnelPathRestrictionMiddleware>();
        app.UseMiddleware<CloudSessionHydrationMiddleware>();
        app.UseMiddleware<LicenseApprovalMiddleware>();
        app.UseMiddleware<WorkflowOwnerMiddleware>();
        // Authentication runs after the custom gates, so any request those gates end early never
        // reaches it.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.MapHub<WorkflowHub>("/hubs/workflow");
        // The predicate treats a request as authorized exactly when AuthorizationHelper.Require
        // returns no denied result for the caller's session.
        FormEndpoints.Map(app, http => AuthorizationHelper.Require(http.Request, http.RequestServices.GetRequiredService<IUserSessionService>()).denied is null);

        // Liveness/readiness probe for Docker HEALTHCHECK and orchestrators.
        // Anonymous-access — no workflow data, just "process is up."
        app.MapGet("/healthz", () => Results.Ok(new { status = "ok" }));

        // The URL is read once while building. Trimming a trailing slash keeps a value ending in
        // "/" from producing "//admin" when "/admin" is appended.
        var controlPlaneUrl = app.Configuration["Cloud:ControlPlaneUrl"]?.TrimEnd('/');

        app.MapGet("/admin", () =>
        {
            // On-prem has no /admin page of its own — the MVC admin panel lives on
            // Dalsavik.Landing in the cloud. If the operator has Cloud:ControlPlaneUrl
            // configured, send them straight there; otherwise show a friendly note
            // instead of a 404 that looks like the endpoint is missing.
            if (!string.IsNullOrWhiteSpace(controlPlaneUrl))
                return Results.Redirect($"{controlPlaneUrl}/admin", permanent: false, preserveMethod: false);
            return Results.Content(
                "The MVC admin panel runs on Dalsavik.Landing (cloud). Set Cloud:ControlPlaneUrl in " +
                "appsettings (e.g. your Landing base URL), then open /admin again.",
                "text/plain");
        });
        // Catch-all for deeper admin paths. With a URL configured, /admin/users/5 redirects to the
        // base URL plus "/admin/users/5"; without one it redirects to /admin, which shows the
        // plain-text note.
        app.MapGet("/admin/{**path}", (string path) =>
        {
            if (string.IsNullOrWhiteSpace(controlPlaneUrl))
                return Results.Redirect("/admin", permanent: false, preserveMethod: false);
            return Results.Redirect($"{controlPlaneUrl}/admin/{path}", permanent: false, preserveMethod: false);
        });

        // The fallback has the lowest route priority, so it serves index.html only when no
        // controller, hub or mapped endpoint matched. Without a built portal, such requests get a
        // 404.
        if (File.Exists(portalIndex))
            app.MapFallbackToFile("index.html");

        return app;
    }
}
