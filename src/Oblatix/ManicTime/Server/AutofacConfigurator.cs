using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Server.Web.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
        new(appSettings, startupArguments);
}

/// <summary>
/// Builds the one container of the server; the web host runs on a child scope of it.
/// </summary>
public class AutofacConfigurator
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;

    public AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        _appSettings = appSettings;
        _startupArguments = startupArguments;
    }

    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        IContainer container = null!;
        builder.Register(_ => container).As<IContainer>().ExternallyOwned();
        builder.RegisterInstance(_appSettings);
        builder.RegisterInstance(_startupArguments);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(LoggerFactory.Create(logging =>
        {
            if (ApplicationLog.Writer != null)
                logging.AddProvider(ApplicationLog.Writer);
        })).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

        // Startup services start in this order, storage first.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        builder.RegisterType<AuthorizationTokenAccessor>().AsSelf().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<LegacyDataProtectionXmlRepository>().SingleInstance();
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();

        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>();
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<ServiceRegistrationModule>();
        builder.RegisterType<DocumentVersionTagProvider>();
        if (_appSettings.GetSnapshot().MultitenancyEnabled())
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        else
            builder.RegisterType<FallbackWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        LicenseUtilities.AppSettings = _appSettings;

        container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
