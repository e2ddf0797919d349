/*
 * Converts between the legacy XML text data stored on activities and groups and lists of key/value
 * pairs. GetValuesFromTextData reads each non-empty child of the root into a camel-cased key.
 * GetTextData does the reverse: it Pascal-cases the keys and wraps them in a root element named
 * from a schema prefix, the entity type and the suffix TextData. Only the schemas listed in
 * TextDataRootPrefixBySchemaName produce text data; any other schema yields null.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // Only a single leading mark is removed.
        if (!string.IsNullOrEmpty(textData) && textData[0] == 0xFEFF)
        {
            textData = textData.Substring(1); // Fix text XML data with BOM which was stored in the activity text data in the encoding with BOM.
        }

        // Null or empty text yields an empty sequence. Because this is an iterator, malformed XML
        // makes XDocument.Parse throw when the sequence is first enumerated, not when the method
        // is called.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null) yield break;

        foreach (var element in root.Elements())
        {
            // Self-closing elements such as <Notes/> are skipped, and IsOvernightActivity is
            // dropped whatever its value.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity") continue;
            // RelatedActivityId becomes an int when it parses, for example 42; otherwise it stays
            // the raw string, and every other value stays a string.
            yield return new KeyValuePair<string, object?>(
                key: element.Name.LocalName.ToCamelCase(), // Schemas might be inconsistent in their field name casing.
                value: element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var i) ? i : element.Value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other) => GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other) => GetTextData(schemaName, entityTypeName, null, null, other);

    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        // Returns null when nothing would be written, so callers store no text data rather than an
        // empty root.
        if ((other == null || !other.Any()) && relatedActivityId == null && activityNotes == null)
            return null;

        // Because of this check, the throw in GetTextDataRootName is not reached from here.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            return null;

        IEnumerable<KeyValuePair<string, object?>> values = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();
        // RelatedActivityId and Notes are appended after the other values, so they appear last in
        // the XML.
        if (relatedActivityId != null) values = values.Append(new KeyValuePair<string, object?>("RelatedActivityId", relatedActivityId.Value));
        if (activityNotes != null) values = values.Append(new KeyValuePair<string, object?>("Notes", activityNotes));
        var elements = values
            .Select(v => new XElement(v.Key.ToPascalCase(), v.Value))
            .ToArray();

        if (!elements.Any())
            return null;

        // For example, the Tag schema with entity type Group gives the root TagGroupTextData,
        // serialized on one line.
        return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);

        return prefix + entityTypeName + "TextData";
    }

    /// <summary>
    /// Keyed by the schema type names from ChangeLogSchemas; the values are the root name prefixes.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        [ChangeLogSchemas.Application.Type.Name] = "Application",
        [ChangeLogSchemas.Document.Type.Name] = "Document",
        [ChangeLogSchemas.ComputerUsage.Type.Name] = "ComputerUsage",
        [ChangeLogSchemas.Tag.Type.Name] = "Tag"
    };
}
