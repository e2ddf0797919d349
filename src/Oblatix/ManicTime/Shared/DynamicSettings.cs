using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A JSON object of named settings sections, kept as serialized text in the settings.
/// </summary>
public class DynamicSettings
{
    private readonly JObject _values;

    public DynamicSettings(string? json)
    {
        _values = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
    }

    public DynamicSettings Update(string name, object? value)
    {
        _values[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        return this;
    }

    public string Serialize() => _values.ToString(Formatting.None);
}
