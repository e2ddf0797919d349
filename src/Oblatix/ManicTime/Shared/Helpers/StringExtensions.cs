namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string? value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lower-cases the first character only, e.g. "RelatedActivityId" gives "relatedActivityId".</summary>
    public static string ToCamelCase(this string value) =>
        value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);

    /// <summary>Upper-cases the first character only, the reverse of <see cref="ToCamelCase"/>.</summary>
    public static string ToPascalCase(this string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
}
