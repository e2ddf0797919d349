/*
 * Brings the server's web host up and tears it down. Initialize runs once: it sets the working
 * directory, prepares the Windows service and file server settings, creates the data and log
 * directories, and builds the Autofac service provider. From that provider it takes the startup
 * service controller and the web host, and starts the host if asked. Stop then works through host
 * stop, host dispose, startup services stop and profiler stop. Each step logs its own error
 * instead of propagating it, so later steps still run. The three fields at the end hold the state
 * these calls share.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Server.Web.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Files;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }

        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
                {
                    // With no host yet, because Initialize has not run or failed early, only the
                    // stopping message is logged.
                    ExecuteAndLogError(() =>
                    {
                        if (_webHost != null)
                            _webHost.Stop(reason);
                        else
                            ApplicationLog.WriteInfo($"Stopping server ({reason})...");
                    });

                    ExecuteAndLogError(() =>
                    {
                        // The field is cleared only when the host is disposable; a host that is
                        // not disposable stays referenced.
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // Services get one minute to stop, while the wait itself gives up after
                        // three minutes; a cancelled wait throws, and ExecuteAndLogError logs it.
                        // With no controller, the null-conditional skips both the stop and the
                        // wait.
                        var cancellationTokenSource = new CancellationTokenSource();
                        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    });
                }

                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                // The stopped message is printed even when something outside ExecuteAndLogError
                // throws, such as Profiler.NewTask.
                ConsoleWriter.Info($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} stopped.");
            }
        }

        /// <summary>
        /// Runs a single teardown step and logs any exception, so one failing step does not prevent
        /// the rest.
        /// </summary>
        private void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        [SuppressMessage("Maintainability", "CA1506")]
        public string? Initialize<TStartup>(ServerStartupArguments startupArguments, System.Reflection.Assembly[] additionalControllerAssemblies, bool start, CancellationToken cancellationToken = default) where TStartup : class
        {
            // A second call throws once a provider exists; if an earlier call failed before the
            // provider was assigned, a retry is allowed.
            if (_serviceProvider is not null)
                throw new InvalidOperationException("Already initialized.");

            // Relative paths used afterwards resolve against the main assembly's folder instead of
            // the launcher's working directory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);

            // The same snapshot supplies both the directory checks here and the minimum activity
            // date logged in the finally block.
            var snapshot = _appSettings.GetSnapshot();
            EnsureDirectoryExists(snapshot.DataDir());
            EnsureDirectoryExists(snapshot.LogsDir());


            try
            {
                Console.WriteLine($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} started.");

                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                var autofacConfigurator = AutofacConfiguratorFactory.Create(_appSettings, startupArguments);
                _serviceProvider = autofacConfigurator.Configure();
                _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

                // The URL is returned only when start is requested and Start reports success;
                // otherwise the result is null, and the host stays initialized.
                if (start && _webHost.Start(cancellationToken))
                {
                    return _webHost.Url;
                }
                return null;
            }
            finally
            {
                // These lines are logged whether initialization succeeded or threw.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                var minActivityDate = snapshot.MinActivityDate();
                if (minActivityDate is not null)
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Starts as the Windows service does, with the process's arguments; the token reaches the
        /// startup services' start and the host's start, so cancelling it makes a running start give up.
        /// </summary>
        public string? Start(CancellationToken cancellationToken) =>
            Initialize<Startup>(ServerStartupArguments.Parse(Environment.GetCommandLineArgs()[1..]), [], start: true, cancellationToken);

        /// <summary>
        /// Only records an application stop entry; stopping the host is left to Stop.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Console.WriteLine("Creating directory: {0}", path);
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Assigned by Initialize; Stop clears _webHost after disposing it.
        /// </summary>
        private IServiceProvider? _serviceProvider;
        private IWebHost? _webHost;
        private StartupServiceController? _startupServiceController;
    }
}
