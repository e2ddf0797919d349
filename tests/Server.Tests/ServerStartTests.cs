using System.Diagnostics;
using System.Text;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Ui;
using Server.Shell;
using Xunit;

namespace Server.Tests;

/// <summary>
/// A UI request endpoint: it answers with the signed-in user's name, empty when anonymous.
/// </summary>
[Route("ui-requests")]
public class UiRequestsController : Controller
{
    /// <summary>
    /// Returning the user name shows whether the request was authenticated.
    /// </summary>
    [HttpPost("{requestName}")]
    public string Post(string requestName) => User.Identity?.Name ?? "";
}

[UiRequest(UiRequestAccess.Authenticated)]
public class SecretRequest;

[UiRequest(UiRequestAccess.None)]
public class OpenRequest;

public class ServerStartTests
{
    [Fact]
    public void Host_starts_answers_and_stops_with_its_startup_services()
    {
        using var server = new TestServer();
        var console = CaptureConsole(() =>
        {
            server.StartHost();
            Assert.Equal(System.Net.HttpStatusCode.NotFound, server.Http.GetAsync("/unknown").Result.StatusCode);
            // A controller that is already initialized refuses a second Initialize.
            Assert.Throws<InvalidOperationException>(() => server.Controller!.Initialize<Oblatix.ManicTime.Server.Web.Startup>(server.Arguments, [], true));
            server.Controller!.Stop("test");
        });

        // The start line carries a three-part version.
        Assert.Matches(@"Server \d+\.\d+\.\d+ started\.", console);
        Assert.Contains("stopped.", console);
        Assert.True(File.Exists(Path.Combine(server.Folder, "Data", "Server.db")));
        var log = server.ReadLog();
        Assert.Contains("Interactive: ", log);
        Assert.Contains("Host environment type: Console", log);
        Assert.Contains("Stopped StorageConfigurationStartupService.", log);
        // Startup creates the Documents table in Server.db.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(server.Folder, "Data", "Server.db")}");
        connection.Open();
        using var command = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE name = 'Documents'", connection);
        Assert.Equal(1L, command.ExecuteScalar());
    }

    [Fact]
    public void Stop_before_initialize_still_writes_the_stopped_line()
    {
        using var server = new TestServer();
        // Stop before Initialize still logs and prints the stopped line instead of throwing.
        var console = CaptureConsole(() => new WebHostController(server.Settings, server.Log, () => TimeSpan.Zero).Stop("early"));

        Assert.Contains("stopped.", console);
        Assert.Contains("Stopping server (early)...", server.ReadLog());
    }

    [Fact]
    public void A_cancelled_start_gives_up_before_the_startup_services_start()
    {
        using var server = new TestServer();
        var controller = new WebHostController(server.Settings, server.Log, () => TimeSpan.Zero);
        CaptureConsole(() =>
        {
            // An already cancelled token throws before the startup services run, so no database
            // file is created.
            Assert.Throws<OperationCanceledException>(() => controller.Initialize<Oblatix.ManicTime.Server.Web.Startup>(server.Arguments, [], true, new CancellationToken(true)));
            controller.Stop("cancelled");
        });

        Assert.False(File.Exists(Path.Combine(server.Folder, "Data", "Server.db")));
    }

    /// <summary>
    /// The program itself, started as the README starts it, with another settings file and --json,
    /// and stopped by SIGTERM.
    /// </summary>
    [Fact]
    public void Program_runs_with_a_settings_file_and_json_lines_until_SIGTERM()
    {
        // The test sends SIGTERM through kill, which Windows does not have.
        if (OperatingSystem.IsWindows())
            return;
        using var server = new TestServer();
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Server.dll"), "--settings", server.SettingsPath, "--json"])
        {
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start)!;
        var lines = new List<string>();
        string? line;
        // Reading stops at the "Listening on" line, so the last line read holds the URL.
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
            lines.Add(line);
            if (line.Contains("Listening on"))
                break;
        }

        // The Data field reads "Listening on <url>"; the prefix is cut off below to get the
        // address.
        var url = (string)JObject.Parse(lines.Last())["Data"]!;
        using var http = new HttpClient();
        Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync(url.Replace("Listening on ", "") + "/unknown").Result.StatusCode);
        Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();
        // After SIGTERM the remaining output holds the stopped line.
        lines.AddRange(process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        process.WaitForExit();

        // A SIGTERM stop exits with code 0.
        Assert.Equal(0, process.ExitCode);
        // With --json every line is a JSON object, and all of them here are Info.
        Assert.All(lines, l => Assert.Equal("Info", (string)JObject.Parse(l)["Type"]!));
        Assert.Contains(lines, l => ((string)JObject.Parse(l)["Data"]!).EndsWith("started."));
        Assert.Contains(lines, l => ((string)JObject.Parse(l)["Data"]!).EndsWith("stopped."));
        Assert.True(File.Exists(Path.Combine(server.Folder, "Data", "Server.db")));
    }

    [Fact]
    public async Task Ui_requests_of_a_type_that_requires_access_are_authenticated_and_all_go_on()
    {
        using var server = new TestServer();
        server.StartHost();

        Assert.Equal("admin", await (await server.SendAsync(HttpMethod.Post, "/ui-requests/SecretRequest", "admin")).Content.ReadAsStringAsync());
        // Without credentials the request still reaches the controller with no user name rather
        // than being refused.
        Assert.Equal("", await (await server.SendAsync(HttpMethod.Post, "/ui-requests/SecretRequest", null)).Content.ReadAsStringAsync());
        Assert.Equal(System.Net.HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "/ui-requests/OpenRequest", null)).StatusCode);
        // A request name with no matching type also passes on.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await server.SendAsync(HttpMethod.Post, "/ui-requests/Unknown", null)).StatusCode);
    }

    [Fact]
    public void Json_output_joins_text_without_a_line_ending_to_the_next_line()
    {
        var output = new JsonSerializedConsoleWriterOutput();
        var console = CaptureConsole(() =>
        {
            // Text without a line ending is held and joined to the next write, so one JSON object
            // holds "ab".
            output.Write(ConsoleWriterEntryType.Info, "a", ConsoleLineEnding.None);
            output.Write(ConsoleWriterEntryType.Info, "b", ConsoleLineEnding.NewLine);
        });

        Assert.Equal("{\"Type\":\"Info\",\"Data\":\"ab\"}" + Environment.NewLine, console);
    }

    [Fact]
    public void Sampling_is_set_up_only_with_a_percentage()
    {
        // Only a configured Percentage turns sampling on.
        using (var server = new TestServer(", \"AppInsightsSampling\": {\"Percentage\": 50, \"ExcludedCategories\": [\"Oblatix\"]}"))
        {
            server.StartHost();
            Assert.Contains("Sampling enabled:", server.ReadLog());
        }

        using (var server = new TestServer())
        {
            server.StartHost();
            Assert.DoesNotContain("Sampling enabled:", server.ReadLog());
        }
    }

    [Fact]
    public void Extended_processor_keeps_excluded_severities_and_categories_and_passes_everything_on()
    {
        var passed = new List<ITelemetry>();
        var processor = new ExtendedSamplingTelemetryProcessor(new Recorder(passed), ["Oblatix"], SeverityLevel.Error);
        var category = new EventTelemetry("e");
        // The category check ignores case, so "oblatix.Server.Api" matches the "Oblatix" prefix.
        category.Properties["CategoryName"] = "oblatix.Server.Api";
        var other = new EventTelemetry("e");
        other.Properties["CategoryName"] = "Microsoft";
        // Critical is at or above the Error threshold and is kept; Information and the "Microsoft"
        // category are sampled.
        var items = new ISupportSampling[] { new TraceTelemetry("x", SeverityLevel.Critical), new TraceTelemetry("x", SeverityLevel.Information), category, other };

        foreach (var item in items)
        {
            item.SamplingPercentage = 10;
            processor.Process((ITelemetry)item);
        }

        // The processor drops nothing; it raises kept items to 100 percent and leaves the rest for
        // the next processor.
        Assert.Equal(4, passed.Count);
        Assert.Equal([100d, 10d, 100d, 10d], items.Select(i => i.SamplingPercentage!.Value));
    }

    [Fact]
    public async Task NdJson_writes_one_line_of_json_per_item()
    {
        var stream = new MemoryStream();
        await new[] { new { Name = "a" }, new { Name = "b" } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);
        // Names are camel-cased and each line ends with "\n", not Environment.NewLine.
        Assert.Equal("{\"name\":\"a\"}\n{\"name\":\"b\"}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }

    /// <summary>
    /// Console.Out is process-wide, so it is restored in the finally even when the action throws.
    /// </summary>
    private static string CaptureConsole(Action action)
    {
        var console = new StringWriter();
        var original = Console.Out;
        Console.SetOut(console);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }

        return console.ToString();
    }

    private sealed class Recorder(List<ITelemetry> passed) : ITelemetryProcessor
    {
        public void Process(ITelemetry item) => passed.Add(item);
    }
}
