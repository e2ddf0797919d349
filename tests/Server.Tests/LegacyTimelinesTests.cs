using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Server.Tests;

public class LegacyTimelinesTests
{
    private static readonly DateTimeOffset Start = new(2024, 5, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A leading byte-order mark is tolerated and the root element name is ignored; only the child
    /// elements are read.
    /// </summary>
    [Fact]
    public void Text_data_is_read_and_written_back_under_the_schema_root_name()
    {
        var read = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\uFEFF<X><Name>n</Name><IsOvernightActivity>true</IsOvernightActivity><Empty/><RelatedActivityId>42</RelatedActivityId><Code>7</Code></X>");
        // Only known keys come back, camel-cased: IsOvernightActivity and the empty element are
        // left out, and RelatedActivityId becomes an int while Code stays a string even though it
        // holds digits.
        Assert.Equal(new Dictionary<string, object?> { ["name"] = "n", ["relatedActivityId"] = 42, ["code"] = "7" }, read);
        // Null text data gives an empty dictionary, not null.
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(null));

        dynamic other = new ExpandoObject();
        other.code = "c";
        // The root name is built from the schema type name and the entity kind; Code comes from
        // the values, RelatedActivityId and Notes from the arguments, in that order.
        Assert.Equal("<TagActivityTextData><Code>c</Code><RelatedActivityId>5</RelatedActivityId><Notes>x</Notes></TagActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 5, "x", (ExpandoObject)other));
        Assert.Equal("<ApplicationGroupTextData><Code>c</Code></ApplicationGroupTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Application.Type.Name, "Group", (ExpandoObject)other));
        // An unknown schema gives null.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", (ExpandoObject)other));
        // A known schema with no values gives null rather than an empty root element.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Tag.Type.Name, "Group", new ExpandoObject()));
    }

    [Fact]
    public void Folder_group_and_group_list_values_drop_nulls_and_map_ids()
    {
        Assert.Equal(new Dictionary<string, object> { ["name"] = "F", ["key"] = "f" },
            LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "F", DisplayKey = "f" }));

        var folders = new Dictionary<string, Change> { ["f1"] = new() { EntityId = 3 } };
        // The folder id is mapped through the change map to its EntityId, here "f1" to 3.
        var named = LegacyEntityValueFactory.CreateGroup(
            new GroupResource { DisplayName = "Display", TextData = "<G><Name>Text</Name></G>", Color = "red", FolderId = "f1" }, folders);
        // A name in the text data wins over DisplayName, and a set color comes with skipColor
        // false.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Text", ["color"] = "red", ["skipColor"] = false, ["folderId"] = 3 }, named);
        // Without text data the name falls back to DisplayName.
        Assert.Equal("Display", LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Display" }, folders)["name"]);

        var groups = new Dictionary<string, Change> { ["a"] = new() { EntityId = 1 }, ["b"] = new() { EntityId = 2 } };
        var list = LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["b", "a"] }, groups);
        // Ids keep the resource's order, so ["b", "a"] maps to [2, 1].
        Assert.Equal(new[] { 2, 1 }, list["groupIds"]);
        // A null color leaves the key out rather than storing null.
        Assert.False(list.ContainsKey("color"));
    }

    [Fact]
    public void Activity_values_need_a_valid_interval()
    {
        var groups = new Dictionary<string, Change> { ["g"] = new() { EntityId = 8 } };
        var activity = new ActivityResource
        {
            DisplayName = "A", StartTime = Start, EndTime = Start.AddHours(1), GroupId = "g", IsActive = true,
            TextData = "<A><RelatedActivityId>4</RelatedActivityId></A>",
        };
        // Text data values are merged with the resource fields, and GroupId "g" is mapped to
        // entity 8.
        Assert.Equal(new Dictionary<string, object>
        {
            ["relatedActivityId"] = 4, ["name"] = "A", ["groupId"] = 8, ["isActive"] = true,
            ["timeInterval"] = new ActivityTimeInterval(Start, Start.AddHours(1)),
        }, LegacyEntityValueFactory.CreateActivity(activity, true, groups, []));
        // With the second argument false, the name is left out.
        Assert.False(LegacyEntityValueFactory.CreateActivity(activity, false, groups, [])!.ContainsKey("name"));

        // An end before the start makes the whole value set null.
        activity.EndTime = Start.AddSeconds(-1);
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, groups, []));
    }

    [Fact]
    public void Data_moving_shapes_copy_their_fields()
    {
        var report = new SharedReport { Id = 1, Hash = "h", Name = "n", TagCombinations = ["t"], BillableFilterType = 2 };
        var resource = SharedReportResource.Create(report);
        Assert.Equal((1, "h", "n", 2), (resource.Id, resource.Hash, resource.Name, resource.BillableFilterType));
        // TagCombinations is shared with the report, not copied, so changing one list changes the
        // other.
        Assert.Same(report.TagCombinations, resource.TagCombinations);

        var screenshot = ScreenshotDocumentsResource.Create("u", "e", Start, 9);
        Assert.Equal(("u", "e", Start, 9L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));
    }
}
