namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>The schema of a timeline's change log, known by its type's name.</summary>
public class ChangeLogSchema
{
    public ChangeLogSchema(string typeName) => Type = new ChangeLogSchemaType(typeName);

    public ChangeLogSchemaType Type { get; }
}

/// <summary>
/// A record, so two schema types with the same Name compare equal.
/// </summary>
public record ChangeLogSchemaType(string Name);

public static class ChangeLogSchemas
{
    /// <summary>
    /// The Name string identifies a schema, not the field name; all are plural except
    /// ComputerUsage.
    /// </summary>
    public static readonly ChangeLogSchema Application = new("Applications");
    public static readonly ChangeLogSchema Document = new("Documents");
    public static readonly ChangeLogSchema ComputerUsage = new("ComputerUsage");
    public static readonly ChangeLogSchema Tag = new("Tags");
}
