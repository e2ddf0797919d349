namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A legacy timeline's list of groups.</summary>
public class GroupListResource
{
    public string? Color { get; set; }

    public string[] GroupIds { get; set; } = [];
}
