namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>An entity's field values by field name.</summary>
public class EntityValues : Dictionary<string, object>
{
    /// <summary>Keeps only the values that are not null; a later value of the same key replaces an earlier one.</summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var result = new EntityValues();
        foreach (var value in values)
            if (value.Value != null)
                result[value.Key] = value.Value;
        return result;
    }
}
