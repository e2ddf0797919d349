namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// How imported tags join the target timeline: Create adds them as new tags.
/// </summary>
public enum TagMode
{
    Create
}
