using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    None,
    Authenticated
}

/// <summary>
/// Marks a UI request type; its access says whether a request of it is authenticated.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}
