using System.Reflection;
using Autofac;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;
using Server.Stubs;

namespace Oblatix.ManicTime.Server.Web;

public class Startup
{
    private readonly IContainer _container;
    private readonly IConfiguration _configuration;
    private readonly Assembly[] _additionalControllerAssemblies;

    public Startup(IContainer container, IConfiguration configuration, Assembly[] additionalControllerAssemblies)
    {
        _container = container;
        _configuration = configuration;
        _additionalControllerAssemblies = additionalControllerAssemblies;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Controllers in the additional assemblies are found as well as those of the entry
        // assembly.
        var mvc = services.AddControllers().AddNewtonsoftJson();
        foreach (var assembly in _additionalControllerAssemblies)
            mvc.AddApplicationPart(assembly);

        services.ConfigureDataProtectionEncryptionAndSaveLocation(_container);

        // Telemetry stays on this machine: no connection string unless the settings give one, and
        // none of the modules that contact outside addresses.
        services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection("AppInsightsSampling"));
        services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions
        {
            ConnectionString = _configuration["ApplicationInsights:ConnectionString"],
            EnableHeartbeat = false,
            EnableAzureInstanceMetadataTelemetryModule = false,
            EnableAppServicesHeartbeatTelemetryModule = false,
            EnableQuickPulseMetricStream = false
        });

        // Basic is the default scheme, so UseAuthentication runs BasicAuthenticationHandler on
        // every request.
        services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
    }

    public void Configure(IApplicationBuilder app)
    {
        // An operation that the signed-in user's token does not allow is refused with 403.
        app.Use(async (context, next) =>
        {
            // This is registered first, so it wraps every later step. Once the response has
            // started, its status can no longer change, so the exception passes on.
            try
            {
                await next();
            }
            catch (UnauthorizedAccessException) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        });
        app.UseRouting();
        // Authentication runs before UseUi, so the UI already sees the signed-in user.
        // UseAuthorization has to stay between UseRouting and UseEndpoints.
        app.UseAuthentication();
        app.UseUi();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
        app.ConfigureAppInsights();
    }
}
