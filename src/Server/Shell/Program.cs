using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    /// <summary>
    /// Starts the server and runs it until Ctrl+C or SIGTERM; as a Windows service when not
    /// interactive on Windows.
    /// </summary>
    public static int Main(string[] args)
    {
        var startupArguments = ServerStartupArguments.Parse(args);
        // Console output is replaced before anything is written, so all later output is JSON.
        if (startupArguments.Json)
        {
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
            ConsoleWriter.CaptureConsole();
        }

        // Started first, so the elapsed time the web host gets counts from here.
        var appTime = Stopwatch.StartNew();
        var appSettings = new GlobalAppSettings(startupArguments.SettingsPath);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        // Logging is set before the web host and service are built.
        ApplicationLog.Writer = fileLoggerWriter;
        var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);

        // Key and IV are applied before either the service or the console host starts.
        CryptoKeyInitializer.ApplyKey();
        CryptoKeyInitializer.ApplyIv();

        // A service session is not interactive; ServiceBase.Run blocks until the service stops.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            HostEnvironment.Type = HostEnvironmentType.WindowsService;
            ServiceBase.Run(new WebHostService(webHostController));
            return 0;
        }

        using var stopRequested = new ManualResetEventSlim();
        var reason = "";
        Console.CancelKeyPress += (_, e) =>
        {
            // Keeps the process alive so the orderly stop below runs.
            e.Cancel = true;
            reason = "Ctrl+C";
            stopRequested.Set();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Cancelling the default SIGTERM handling lets the same orderly stop run.
            context.Cancel = true;
            reason = "SIGTERM";
            stopRequested.Set();
        });

        var url = webHostController.Initialize<Startup>(startupArguments, [], start: true);
        ConsoleWriter.Info($"Listening on {url}");

        // Blocks until either handler sets the event; reason holds the signal that set it last.
        stopRequested.Wait();
        webHostController.Stop(reason);
        webHostController.Shutdown();
        return 0;
    }
}
