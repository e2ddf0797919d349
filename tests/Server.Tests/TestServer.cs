using System.Reflection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.DependencyInjection;
using Server.Shell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program as the start builds it, on a temporary data folder: a settings file, the one
/// container with its startup services started, or the whole host on 127.0.0.1.
/// </summary>
public sealed class TestServer : IDisposable
{
    public TestServer(string settingsJson = "")
    {
        Directory.CreateDirectory(Folder);
        SettingsPath = Path.Combine(Folder, "ServerSettings.json");
        var data = Path.Combine(Folder, "Data").Replace("\\", "\\\\");
        var logs = Path.Combine(Folder, "Logs").Replace("\\", "\\\\");
        File.WriteAllText(SettingsPath, $"{{\"DataDir\": \"{data}\", \"LogsDir\": \"{logs}\", \"Url\": \"http://127.0.0.1:0\"{settingsJson}}}");
        Arguments = ServerStartupArguments.Parse(["--settings", SettingsPath]);
        Settings = new GlobalAppSettings(SettingsPath);
        Log = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = Log;
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));

    public string SettingsPath { get; }

    public ServerStartupArguments Arguments { get; }

    public GlobalAppSettings Settings { get; }

    public FileLoggerWriter Log { get; }

    public WebHostController? Controller { get; private set; }

    public IServiceProvider Services { get; private set; } = null!;

    public HttpClient Http { get; private set; } = null!;

    /// <summary>
    /// The container alone, with the startup services (storage first) started.
    /// </summary>
    public async Task<IServiceProvider> StartContainerAsync()
    {
        Directory.CreateDirectory(Settings.GetSnapshot().DataDir()); // as WebHostController.Initialize does
        Services = AutofacConfiguratorFactory.Create(Settings, Arguments).Configure();
        await Services.GetRequiredService<StartupServiceController>().StartAllServicesAsync(CancellationToken.None);
        return Services;
    }

    /// <summary>
    /// The whole host, as the start runs it; this assembly's controllers join the server's.
    /// </summary>
    public string StartHost()
    {
        Controller = new WebHostController(Settings, Log, () => TimeSpan.Zero);
        var url = Controller.Initialize<Startup>(Arguments, [Assembly.GetExecutingAssembly()], start: true)!;
        Services = (IServiceProvider)typeof(WebHostController).GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Controller)!;
        Http = new HttpClient { BaseAddress = new Uri(url) };
        return url;
    }

    /// <summary>
    /// A request to the host, signed in through the Basic sign-in as the named user, if any.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? username, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        if (username != null)
            request.Headers.Authorization = new("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":")));
        return Http.SendAsync(request);
    }

    public string ReadLog() => File.ReadAllText(Log.FilePath);

    public void Dispose()
    {
        Http?.Dispose();
        Controller?.Stop("test end");
        if (Services != null && Controller == null)
            Services.GetRequiredService<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), CancellationToken.None).Wait();
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
