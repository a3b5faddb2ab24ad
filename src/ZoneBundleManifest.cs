/*
 * The archive's file formats. A manifest lists the archive's bundles, one per zone. A source
 * manifest, written when the zones are archived, also carries the reset bookkeeping and each
 * entry's owners to deliver to; a received manifest (a projection) carries a restore id and each
 * bundle's digest instead. A bundle holds one zone's saved objects.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace ZoneSavior
{
    public sealed class ZoneBundleZone
    {
        public int X { get; set; }
        public int Z { get; set; }
    }

    /// <summary>
    /// The inclusive bounds of the archived zones.
    /// </summary>
    public sealed class ZoneBundleRange
    {
        public int MinX { get; set; }
        public int MaxX { get; set; }
        public int MinZ { get; set; }
        public int MaxZ { get; set; }
    }

    public sealed class ZoneBundleManifest
    {
        public int Version { get; set; }
        /// <summary>
        /// Set only on a received archive's manifest.
        /// </summary>
        public string RestoreId { get; set; }
        public string Tag { get; set; } = "";
        public string World { get; set; } = "";
        public long? WorldUid { get; set; }
        public DateTime SavedAt { get; set; }
        public ZoneBundleRange SourceRange { get; set; } = new ZoneBundleRange();
        public List<ZoneBundleZone> ProtectedSourceZones { get; set; }
        public List<ZoneBundleManifestEntry> Bundles { get; set; } = new List<ZoneBundleManifestEntry>();
        public bool? ResetAfterSave { get; set; }
        public List<ZoneBundleZone> ResetEligibleZones { get; set; }
        public List<ZoneBundleZone> ResetCompletedZones { get; set; }
        public ZoneBundleZone ResetPendingZone { get; set; }
        public List<long> SourceZoneCreators { get; set; } = new List<long>();

        [YamlIgnore] public bool IsAutoArchive => ZoneBundleStore.IsAutoTag(Tag);
        [YamlIgnore] public bool IsReceived => RestoreId != null;
    }

    public sealed class ZoneBundleManifestEntry
    {
        public string File { get; set; } = "";
        public ZoneBundleZone Zone { get; set; }
        public bool? AdditiveRestore { get; set; }
        public string FileSha256 { get; set; }
        /// <summary>
        /// The Steam ids of the owners whose buildings stood in the zone; never on a received entry.
        /// </summary>
        public List<string> DeliverySteamIds { get; set; }
        public List<long> SourceZoneCreators { get; set; } = new List<long>();
    }

    public sealed class ZoneBundleFile
    {
        public string Tag { get; set; } = "";
        public ZoneBundleZone Zone { get; set; }
        /// <summary>
        /// The zone's saved objects, each the base64 of its saved form.
        /// </summary>
        public List<string> Objects { get; set; } = new List<string>();
    }
}
