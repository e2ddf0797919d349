using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public record EmailReport(int UserId)
{
    /// <summary>
    /// Keeps every other JSON property, so rewriting the list preserves the rest of each report.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; init; } = new Dictionary<string, JToken>();
}

public static class EmailReportGlobalAppSettingsExtensions
{
    /// <summary>
    /// Drops the user's entries from the EmailReports list of the updater's scope.
    /// </summary>
    public static void CollectUserEmailReportGarbage(IGlobalAppSettingsUpdater settings, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var reports = settings.Get<List<EmailReport>>("EmailReports");
        // A missing list counts as zero removed.
        var removed = reports?.RemoveAll(r => r.UserId == userId) ?? 0;
        // Writes nothing and logs nothing when no entry matched. This only sets the value;
        // committing is left to the caller.
        if (removed == 0)
            return;
        settings.Set("EmailReports", reports);
        logger.LogInformation("Removed {Count} email reports of user {UserId} at {Time}.", removed, userId, timeProvider.GetUtcNow());
    }
}
