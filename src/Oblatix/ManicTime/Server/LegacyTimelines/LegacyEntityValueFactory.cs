/*
 * Builds EntityValues for legacy folder, group, group list and activity resources. String
 * references are turned into entity ids through dictionaries of Change objects. Each factory
 * collects key/value pairs and passes them to EntityValues.CreateNonNullValues; group and activity
 * values start from the resource's parsed text data. Referenced folders, groups and group lists
 * must already be in the dictionaries, because the indexer throws KeyNotFoundException for a
 * missing key.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder) => EntityValues.CreateNonNullValues(
        new KeyValuePair<string, object?>("name", folder.DisplayName),
        new KeyValuePair<string, object?>("color", folder.Color),
        new KeyValuePair<string, object?>("key", folder.DisplayKey));

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        // Materialized so the text data is parsed once, although values is enumerated both by All
        // and by the later ToArray.
        IEnumerable<KeyValuePair<string, object?>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // For example, text data without a Name element, or with an empty one, gets the group's
        // DisplayName as its name.
        if (values.All(a => a.Key != "name" || a.Value == null))
            values = values.Append(new KeyValuePair<string, object?>("name", group.DisplayName)); // A name stored in the text data takes precedence over the display name.

        var allValues = values
            .Append(new KeyValuePair<string, object?>("color", group.Color))
            .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
            .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
            .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
            .Append(new KeyValuePair<string, object?>("folderId", group.FolderId == null ? (int?)null : folders[group.FolderId].EntityId))
            .Append(new KeyValuePair<string, object?>("key", group.DisplayKey));

        return EntityValues.CreateNonNullValues(allValues.ToArray()!);
    }

    /// <summary>
    /// Every id in GroupIds must exist in groups, so a dangling reference throws instead of being
    /// skipped.
    /// </summary>
    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        var values = new[]
        {
            new KeyValuePair<string, object?>("color", groupList.Color),
            new KeyValuePair<string, object?>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray()),
        };

        return EntityValues.CreateNonNullValues(values);
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // Activities whose start and end times do not form a valid interval yield null instead of
        // values.
        var activityTimeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (activityTimeInterval == null) return null;

        // With setName false the name entry is null. The text data is parsed only once, when
        // ToArray enumerates this chain.
        var allValues = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null))
            .Append(new KeyValuePair<string, object?>("groupId", activity.GroupId == null ? (int?)null : groups[activity.GroupId].EntityId))
            .Append(new KeyValuePair<string, object?>("groupListId", activity.GroupListId == null ? (int?)null : groupLists[activity.GroupListId].EntityId))
            .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
            .Append(activityTimeInterval.CreateFieldValue());

        return EntityValues.CreateNonNullValues(allValues.ToArray()!);
    }
}
