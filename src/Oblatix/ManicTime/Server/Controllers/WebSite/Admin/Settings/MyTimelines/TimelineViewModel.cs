/*
 * Describes one timeline for the My Timelines settings, including its key, names, last update
 * time, change id, device, and whether delete and merge are offered.
 */
using Oblatix.ManicTime.Shared.Teams;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    /// <summary>
    /// default! only silences nullable warnings; the value is null until assigned.
    /// </summary>
    public string Username { get; set; } = default!;

    public string TimelineKey { get; set; } = default!;

    public string? SchemaName { get; set; }

    public string? DisplayName { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    public int CurrentChangeId { get; set; }

    public string? Version { get; set; }

    public string? DeviceDisplayName { get; set; }

    public bool CanDelete { get; set; }

    public bool CanMerge { get; set; }
}
