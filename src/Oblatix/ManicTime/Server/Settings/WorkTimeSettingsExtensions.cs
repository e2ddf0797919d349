using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public record CustomWorkTime(int UserId)
{
    /// <summary>
    /// Keeps every other JSON property, so a read and write round-trips entries unchanged.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; init; } = new Dictionary<string, JToken>();
}

public static class WorkTimeSettingsExtensions
{
    /// <summary>
    /// A missing setting reads as an empty list that can be filled in and passed to Set.
    /// </summary>
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>("WorkTime.CustomWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
        updater.Set("WorkTime.CustomWorkTime", customWorkTimes);
}
