/*
 * The rebirth receipts that RebirthArchiveApi keeps on disk: who asked, how far the run got, and
 * which zones it archived and reset. A single request's receipt names its applicant; a group's
 * also lists every member. Read and written as YAML through ZoneBundleSerialization.
 */
using System;
using System.Collections.Generic;

namespace ZoneSavior
{
    public sealed class RebirthApplicant
    {
        public string SteamId { get; set; } = "";
        public long PlayerId { get; set; }
        public string RequestId { get; set; } = "";
    }

    public sealed class RebirthArchiveReceipt
    {
        public long WorldUid { get; set; }
        public string Session { get; set; } = "";
        public string SteamId { get; set; } = "";
        public long PlayerId { get; set; }
        public string RequestId { get; set; } = "";
        /// <summary>
        /// Checking, Resetting, Completed, Blocked or Partial.
        /// </summary>
        public string Status { get; set; } = "";
        public string Reason { get; set; } = "";
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// The zone being reset, from its start until it is done.
        /// </summary>
        public ZoneBundleZone CurrentZone { get; set; }
        public List<ZoneBundleZone> Zones { get; set; } = new List<ZoneBundleZone>();
        public List<ZoneBundleZone> ResetZones { get; set; } = new List<ZoneBundleZone>();
        public long MinimumSave { get; set; }
        /// <summary>
        /// The archive's tag; empty until the zones are archived.
        /// </summary>
        public string Tag { get; set; } = "";
        /// <summary>
        /// The whole roster of a group; null for a single request.
        /// </summary>
        public List<RebirthApplicant> Members { get; set; }
    }
}
