using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// Values are written to JSON by name, so renaming a member changes what clients receive and read.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked
}
