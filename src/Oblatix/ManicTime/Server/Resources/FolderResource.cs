namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy timeline's folder of groups.</summary>
public class FolderResource
{
    public string? DisplayName { get; set; }

    public string? Color { get; set; }

    public string? DisplayKey { get; set; }
}
