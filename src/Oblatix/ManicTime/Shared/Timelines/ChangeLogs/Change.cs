namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>A change already written for an entity; EntityId is the id the entity got in the change log.</summary>
public class Change
{
    public int EntityId { get; set; }
}
