/*
 * Flat data object describing one timeline for the admin settings view, with identifying and
 * status fields plus CanDelete and CanMerge flags. Its strings start as null! to satisfy nullable
 * checks, so whoever fills it must set them.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class TimelineViewModel
    {
        public string Username { get; set; } = null!;
        public string TimelineKey { get; set; } = null!;
        public string SchemaName { get; set; } = null!;
        public string DisplayName { get; set; } = null!;
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string Version { get; set; } = null!;
        public string DeviceDisplayName { get; set; } = null!;
        public bool CanDelete { get; set; }
        public bool CanMerge { get; set; }
    }
}
