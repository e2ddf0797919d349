using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    /// <summary>
    /// The address the host listens on once started; before that, the settings' URL.
    /// </summary>
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

    bool Start(CancellationToken cancellationToken);

    void Stop(string reason);
}

/// <summary>
/// The ASP.NET Core host, built on a child scope of the server's container. TStartup is made with
/// the container, the host's configuration and the additional controller assemblies.
/// </summary>
public class WebHost : IWebHost, IDisposable
{
    private readonly IContainer _container;
    private readonly GlobalAppSettings _appSettings;
    private readonly StartupServiceController _startupServiceController;
    private IHost? _host;

    public WebHost(IContainer container, GlobalAppSettings appSettings, StartupServiceController startupServiceController)
    {
        _container = container;
        _appSettings = appSettings;
        _startupServiceController = startupServiceController;
        Url = appSettings.GetSnapshot().Url();
    }

    public string Url { get; private set; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_container.BeginLifetimeScope))
            .ConfigureAppConfiguration(configuration => configuration.AddJsonFile(_appSettings.SettingsFilePath, optional: true))
            .ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(Url)
                .UseStartup(context => (TStartup)Activator.CreateInstance(typeof(TStartup), _container, context.Configuration, additionalControllerAssemblies)!))
            .Build();
    }

    /// <summary>
    /// Starts the startup services, then the host; a cancelled token makes either give up.
    /// </summary>
    public bool Start(CancellationToken cancellationToken)
    {
        _startupServiceController.StartAllServicesAsync(cancellationToken).GetAwaiter().GetResult();
        _host!.StartAsync(cancellationToken).GetAwaiter().GetResult();
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo($"Stopping server ({reason})...");
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => _host?.Dispose();
}
