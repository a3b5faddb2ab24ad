/*
 * The zone archives on disk: a folder per tag under DataStorageFullPath/ZoneBundles, holding
 * manifest.yml and one gzip bundle per zone. The rebirth scanner writes an auto archive here
 * before it changes anything, then records each zone's reset in the manifest as it starts and
 * ends; the delivery queue and the transfer read the manifest back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZoneSavior
{
    internal static class ZoneBundleStore
    {
        private const string ManifestName = "manifest.yml";
        /// <summary>
        /// The one pattern of an auto archive's tag: "auto_", the UTC time it was saved, and 8
        /// random hex characters, e.g. "auto_20261218_031000_1a2b3c4d".
        /// </summary>
        private static readonly Regex AutoTag = new Regex(@"\Aauto_[0-9]{8}_[0-9]{6}_[0-9a-f]{8}\z", RegexOptions.CultureInvariant);

        internal static bool IsAutoTag(string tag) => tag != null && AutoTag.IsMatch(tag);

        internal static string GetTagDirectory(string tag)
        {
            if (string.IsNullOrEmpty(tag) || ZoneSaviorPaths.SanitizePathSegment(tag) != tag)
                throw new InvalidDataException("Invalid archive tag.");
            return Path.Combine(ZoneSaviorPlugin.DataStorageFullPath, "ZoneBundles", tag);
        }

        /// <summary>
        /// Reads and validates the tag's manifest, which must name that same tag.
        /// </summary>
        internal static ZoneBundleManifest LoadManifest(string tag)
        {
            var manifest = ZoneBundleSerialization.Deserialize<ZoneBundleManifest>(
                File.ReadAllText(Path.Combine(GetTagDirectory(tag), ManifestName)));
            ZoneBundleSerialization.ValidateManifest(manifest);
            if (manifest.Tag != tag) throw new InvalidDataException("Archive manifest '" + tag + "' names another tag.");
            return manifest;
        }

        /// <summary>
        /// The entries as they were archived, with the owners each one is delivered to.
        /// </summary>
        internal static IReadOnlyList<ZoneBundleManifestEntry> GetOriginalRestoreEntries(ZoneBundleManifest manifest) => manifest.Bundles;

        /// <summary>
        /// Writes the bundles under a new auto tag, each with the Steam ids of the owners whose
        /// buildings stand in its zone, then the manifest, which makes every zone eligible for
        /// the reset that follows the archive. Returns the tag.
        /// </summary>
        internal static string WriteAutoArchive(string world, long worldUid, IReadOnlyList<(ZoneBundleFile Bundle, List<string> Owners)> zones)
        {
            var now = DateTime.UtcNow;
            var tag = "auto_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var directory = GetTagDirectory(tag);
            Directory.CreateDirectory(directory);
            var manifest = new ZoneBundleManifest
            {
                Version = 5,
                Tag = tag,
                World = world,
                WorldUid = worldUid,
                SavedAt = now,
                SourceRange = new ZoneBundleRange
                {
                    MinX = zones.Min(z => z.Bundle.Zone.X), MaxX = zones.Max(z => z.Bundle.Zone.X),
                    MinZ = zones.Min(z => z.Bundle.Zone.Z), MaxZ = zones.Max(z => z.Bundle.Zone.Z)
                },
                ResetAfterSave = true,
                ResetEligibleZones = zones.Select(z => z.Bundle.Zone).ToList(),
                ResetCompletedZones = new List<ZoneBundleZone>()
            };
            for (int i = 0; i < zones.Count; i++)
            {
                zones[i].Bundle.Tag = tag;
                var bytes = ZoneBundleSerialization.EncodeBundle(zones[i].Bundle);
                var file = string.Format(CultureInfo.InvariantCulture, "bundle{0:000}_{1}.zonebundle.yml.gz", i, Convert.ToHexStringLower(SHA256.HashData(bytes)).Substring(0, 12));
                File.WriteAllBytes(Path.Combine(directory, file), bytes);
                manifest.Bundles.Add(new ZoneBundleManifestEntry { File = file, Zone = zones[i].Bundle.Zone, DeliverySteamIds = zones[i].Owners });
            }
            Save(manifest);
            return tag;
        }

        /// <summary>
        /// Records the zone as the reset in progress. Refuses a zone that is not eligible or was
        /// already reset.
        /// </summary>
        internal static void MarkResetStarted(string tag, Vector2i zone)
        {
            var manifest = LoadManifest(tag);
            if (manifest.ResetEligibleZones?.Any(z => Same(z, zone)) != true)
                throw new InvalidOperationException("Zone " + zone + " is not eligible for reset in archive '" + tag + "'.");
            if (manifest.ResetCompletedZones?.Any(z => Same(z, zone)) == true)
                throw new InvalidOperationException("Zone " + zone + " was already reset from archive '" + tag + "'.");
            manifest.ResetPendingZone = ZoneSaviorZones.ToModel(zone);
            Save(manifest);
        }

        /// <summary>
        /// Records the zone's reset as done: no reset is pending, and the zone is completed.
        /// </summary>
        internal static void MarkResetCompleted(string tag, Vector2i zone)
        {
            var manifest = LoadManifest(tag);
            manifest.ResetPendingZone = null;
            (manifest.ResetCompletedZones ??= new List<ZoneBundleZone>()).Add(ZoneSaviorZones.ToModel(zone));
            Save(manifest);
        }

        private static bool Same(ZoneBundleZone model, Vector2i zone) => model != null && model.X == zone.x && model.Z == zone.y;

        private static void Save(ZoneBundleManifest manifest) =>
            ZoneSaviorFiles.WriteAllTextAtomic(Path.Combine(GetTagDirectory(manifest.Tag), ManifestName), ZoneBundleSerialization.Serialize(manifest));
    }
}
