namespace Oblatix.ManicTime.Shared.Timelines.Entities;

/// <summary>
/// Record equality compares Id and Name, so a renamed tag is not equal to the old one.
/// </summary>
public record Tag(Guid Id, string Name);
