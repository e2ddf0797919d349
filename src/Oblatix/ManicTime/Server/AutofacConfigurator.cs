using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Server.Web.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using System.Reactive.Subjects;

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
        // The registration below captures this variable by closure; it holds the built container
        // only after Build runs, and resolving IContainer before that yields null.
        IContainer container = null!;
        // ExternallyOwned, so the container never tries to dispose itself when it or a scope is
        // disposed.
        builder.Register(_ => container).As<IContainer>().ExternallyOwned();
        builder.RegisterInstance(_appSettings);
        builder.RegisterInstance(_startupArguments);
        // Default lifetime is per dependency, so every resolve takes a fresh snapshot of the
        // settings.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        // ApplicationLog.Writer is read once, here; a writer set after Configure never reaches
        // this factory.
        builder.RegisterInstance(LoggerFactory.Create(logging =>
        {
            if (ApplicationLog.Writer != null)
                logging.AddProvider(ApplicationLog.Writer);
        })).As<ILoggerFactory>();
        // One logger per closed type, e.g. a single Logger<UserService> for the whole server.
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

        // Startup services start in this order, storage first.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        // One accessor per lifetime scope, so each user context scope has its own token. AsSelf
        // lets UserContextScopeFactory set the token on the same instance the interface returns.
        builder.RegisterType<AuthorizationTokenAccessor>().AsSelf().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<LegacyDataProtectionXmlRepository>().SingleInstance();
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();

        // Users.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().ExternallyOwned();
        builder.RegisterInstance(TimeProvider.System);
        // Per scope for the same reason as AuthorizationTokenAccessor: the factory sets User on
        // this instance.
        builder.RegisterType<UserAccessor>().AsSelf().As<IUserAccessor>().InstancePerLifetimeScope();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        // No lifetime given, so a new instance per resolve; resolved inside a user scope, it sees
        // that scope's user.
        builder.RegisterType<VisibleUsersChecker>();
        // Kept per dependency: as a single instance it would hold the IUserAccessor of the root
        // scope.
        builder.RegisterType<TeamMembersChecker>();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<Permissions>().SingleInstance();
        builder.RegisterType<SystemSettingsCache>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();

        // Timelines and teams.
        builder.RegisterType<Subject<TeamSaved>>().AsSelf().As<IObservable<TeamSaved>>().As<IObserver<TeamSaved>>().SingleInstance();
        builder.RegisterType<ErrorHelper>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterPrimaryTeams();
        builder.RegisterActiveDirectory();
        // These statics are set only once Build finishes; code that reads them earlier sees their
        // previous values.
        builder.RegisterBuildCallback(scope =>
        {
            Permissions.Shared = scope.Resolve<Permissions>();
            SystemSettingsCache.Current = scope.Resolve<SystemSettingsCache>();
        });

        // Licence, keys and ciphers.
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<ServiceRegistrationModule>();
        builder.RegisterType<DocumentVersionTagProvider>();
        // Chosen once from the snapshot taken now; a later change to multitenancy takes effect
        // only when the container is built again.
        if (_appSettings.GetSnapshot().MultitenancyEnabled())
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        else
            builder.RegisterType<FallbackWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        LicenseUtilities.AppSettings = _appSettings;

        container = builder.Build();
        // Each call to Configure builds a separate container with its own singletons.
        return new AutofacServiceProvider(container);
    }
}
