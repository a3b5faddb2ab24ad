/*
 * Takes a confirmed reset archive and builds a delivery manifest (a "projection") that lists only
 * the selected bundle files, with their SHA-256 digests and the zones that must stay protected. On
 * the receiving side, files land in a uniquely named staging folder. ValidateAndInstall then
 * checks that folder's manifest, its exact file set, each bundle's digest, its source tag and its
 * size and load budgets. Only after all of those checks does it rename the folder into the
 * installed location named by the restore ID. Later, Load, GetBundlePath and LoadBundle read from
 * that installed folder, and every path is built through DirectoryFor, so a malformed ID is
 * rejected before any file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZoneSavior
{
    internal static class ReceivedZoneArchives
    {
        const string IdPrefix = "zsrecv_";
        const string ManifestName = "manifest.yml";
        /// <summary>
        /// Caps the decompressed size of a whole archive at 512 MiB; the install path shares this
        /// one budget across all of its bundles.
        /// </summary>
        const long MaxExpandedArchiveBytes = 512L * 1024L * 1024L;
        /// <summary>
        /// Caps the manifest at 16 MiB, both when it is encoded for sending and before a received
        /// one is read into memory.
        /// </summary>
        internal const long MaxManifestBytes = 16L * 1024L * 1024L;
        /// <summary>
        /// Accepts names like "bundle007_0123456789ab.zonebundle.yml.gz": 3 to 5 digits, then 12
        /// lowercase hex characters. The \A and \z anchors mean a matching name can never contain a
        /// directory separator or "..", which keeps Path.Combine inside the archive folder.
        /// </summary>
        static readonly Regex BundleName = new Regex(@"\Abundle[0-9]{3,5}_[0-9a-f]{12}\.zonebundle\.yml\.gz\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// No byte-order mark is written, and invalid UTF-8 throws instead of being silently
        /// replaced, both when encoding and when reading manifests.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        static string receivedRoot;
        public static string ReceivedRoot
        {
            get
            {
                // Only a successful lookup is cached; when the save path is unavailable, the
                // exception is thrown again on each access, so a later call can still succeed.
                if (receivedRoot != null) return receivedRoot;
                var save = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
                if (string.IsNullOrWhiteSpace(save) || !Path.IsPathRooted(save))
                    throw new IOException("Valheim's local save directory is unavailable.");
                return receivedRoot = Path.GetFullPath(Path.Combine(
                    save,
                    "ZoneSavior",
                    "ZoneBundles"
                ));
            }
        }

        public static string NewRestoreId() => IdPrefix + Guid.NewGuid().ToString("N");

        public static bool IsRestoreId(string id)
        {
            // The total length must be the 7-character prefix plus 32 hex characters. The final
            // round-trip comparison rejects forms that TryParseExact accepts but that are not
            // canonical; for example, uppercase hex parses, yet "N" formatting is lowercase, so
            // the comparison fails.
            return id != null && id.Length == IdPrefix.Length + 32
                && id.StartsWith(IdPrefix, StringComparison.Ordinal)
                && Guid.TryParseExact(
                    id.Substring(IdPrefix.Length),
                    "N",
                    out var parsed
                )
                && id == IdPrefix + parsed.ToString("N");
        }

        public static bool IsBundleFileName(string name)
        {
            return name != null && BundleName.IsMatch(name);
        }

        public static ZoneBundleManifest CreateProjection(
            ZoneBundleManifest source,
            string restoreId,
            IEnumerable<string> selectedFiles)
        {
            return ProjectFiles(
                source,
                restoreId,
                selectedFiles,
                ZoneBundleStore.GetTagDirectory(source.Tag)
            );
        }

        static ZoneBundleManifest ProjectFiles(
            ZoneBundleManifest source,
            string restoreId,
            IEnumerable<string> selectedFiles,
            string sourceDirectory)
        {
            // Delivery requires an auto archive whose reset finished: the reset flag is set,
            // nothing is still pending and at least one zone was completed.
            if (!IsRestoreId(restoreId) || !source.IsAutoArchive
                || !source.ResetAfterSave.GetValueOrDefault()
                || source.ResetPendingZone != null
                || source.ResetCompletedZones == null
                || source.ResetCompletedZones.Count == 0)
                throw new InvalidDataException(
                    "Only a confirmed reset archive can be prepared for delivery."
                );
            var selected = new HashSet<string>(selectedFiles, StringComparer.Ordinal);
            // Zones are compared by their (X, Z) coordinates, not by object identity.
            var completed = source.ResetCompletedZones.Select(z => (z.X, z.Z)).ToHashSet();
            var projection = new ZoneBundleManifest
            {
                Version = 5,
                RestoreId = restoreId,
                Tag = source.Tag,
                World = source.World,
                WorldUid = source.WorldUid,
                SavedAt = source.SavedAt,
                SourceRange = source.SourceRange,
                ProtectedSourceZones = new List<ZoneBundleZone>()
            };
            foreach (var entry in source.Bundles)
            {
                var wasReset = completed.Contains((entry.Zone.X, entry.Zone.Z));
                // Every zone that was not reset is listed as protected, whether or not its file is
                // selected; ValidateProjection later requires this set to agree with each entry's
                // AdditiveRestore flag.
                if (!wasReset) projection.ProtectedSourceZones.Add(entry.Zone);
                // Removing from the set both filters to the selected files and consumes each name.
                // A second source entry with the same file name therefore finds it already removed
                // and is skipped.
                if (!selected.Remove(entry.File)) continue;
                // A selected file from a zone that was not reset is only allowed if it was already
                // an additive restore, because a full restore there would overwrite live, unreset
                // data.
                if (!IsBundleFileName(entry.File)
                    || !wasReset && !entry.AdditiveRestore.GetValueOrDefault())
                    throw new InvalidDataException("The selected bundle is ineligible for delivery.");
                var path = Path.Combine(sourceDirectory, entry.File);
                RequireRegularFile(path);
                projection.Bundles.Add(new ZoneBundleManifestEntry
                {
                    File = entry.File,
                    Zone = entry.Zone,
                    AdditiveRestore = !wasReset,
                    FileSha256 = FileDigest(path)
                });
            }
            // Any names left over were requested but not found. For example, selecting {a, b} when
            // the source only has a leaves {b}, and the call throws.
            if (selected.Count != 0)
                throw new InvalidDataException("Selected files are missing from the source archive.");
            ZoneBundleSerialization.ValidateManifest(projection);
            return projection;
        }

        public static byte[] EncodeManifest(ZoneBundleManifest projection)
        {
            if (!projection.IsReceived)
                throw new InvalidDataException("Expected a received archive manifest.");
            ZoneBundleSerialization.ValidateManifest(projection);
            var text = ZoneBundleSerialization.Serialize(projection);
            // The byte count is measured before allocating the encoded array, so an oversized
            // manifest is rejected without building it.
            if (Utf8.GetByteCount(text) > MaxManifestBytes)
                throw new InvalidDataException(
                    "Received archive manifest exceeds the size limit."
                );
            return Utf8.GetBytes(text);
        }

        internal static void ValidateProjection(ZoneBundleManifest manifest)
        {
            // A received manifest must carry its own identity and at least one bundle, and must
            // have none of the source archive's reset bookkeeping, which ProjectFiles never
            // copies.
            if (!manifest.IsReceived || !IsRestoreId(manifest.RestoreId)
                || !manifest.WorldUid.HasValue
                || string.IsNullOrWhiteSpace(manifest.World)
                || manifest.Bundles.Count == 0
                || manifest.ResetAfterSave.HasValue
                || manifest.ResetEligibleZones != null
                || manifest.ResetCompletedZones != null
                || manifest.ResetPendingZone != null
                || manifest.ProtectedSourceZones == null
                || manifest.ProtectedSourceZones.Count > 10000
                || manifest.SourceZoneCreators.Count != 0)
                throw new InvalidDataException(
                    "Invalid received archive identity, restore scope or reset metadata."
                );
            var protectedZones = new HashSet<(int, int)>();
            var range = manifest.SourceRange;
            foreach (var zone in manifest.ProtectedSourceZones)
            {
                // Each protected zone must lie within SourceRange, with both bounds inclusive, and
                // must appear only once.
                if (zone == null
                    || zone.X < range.MinX || zone.X > range.MaxX
                    || zone.Z < range.MinZ || zone.Z > range.MaxZ
                    || !protectedZones.Add((zone.X, zone.Z)))
                    throw new InvalidDataException("Invalid protected source zone in received archive.");
            }
            foreach (var entry in manifest.Bundles)
            {
                var isProtected = protectedZones.Contains((entry.Zone.X, entry.Zone.Z));
                // The digest must be exactly 64 lowercase hex characters, the form FileDigest
                // produces. Each entry's AdditiveRestore flag must equal its zone's protected
                // status, mirroring how ProjectFiles sets it.
                if (entry.DeliverySteamIds != null
                    || entry.SourceZoneCreators.Count != 0
                    || !IsBundleFileName(entry.File)
                    || entry.AdditiveRestore != isProtected
                    || entry.FileSha256 == null
                    || entry.FileSha256.Length != 64
                    || entry.FileSha256.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
                    throw new InvalidDataException(
                        "Received archive entry is missing a valid filename or restore action."
                    );
            }
        }

        public static string CreateStagingDirectory(string restoreId)
        {
            // Called only to validate restoreId; it throws on a bad ID before anything is created.
            DirectoryFor(restoreId);
            Directory.CreateDirectory(ReceivedRoot);
            RequirePlainDirectory(ReceivedRoot);
            // A fresh GUID suffix gives each delivery attempt its own folder. The ".incoming-"
            // prefix keeps it distinct from the installed folder, which is named by the bare
            // restore ID.
            var staging = Path.Combine(
                ReceivedRoot,
                ".incoming-" + restoreId + "-" + Guid.NewGuid().ToString("N")
            );
            Directory.CreateDirectory(staging);
            RequirePlainDirectory(staging);
            return staging;
        }

        static void CheckStagingPath(string restoreId, string directory)
        {
            DirectoryFor(restoreId);
            var full = Path.GetFullPath(directory);
            var name = Path.GetFileName(full);
            var prefix = ".incoming-" + restoreId + "-";
            // Reverses CreateStagingDirectory's naming: the parent must be exactly ReceivedRoot
            // (ordinal comparison of full paths), and the name must be the prefix followed by a
            // GUID.
            if (!string.Equals(Path.GetDirectoryName(full), ReceivedRoot,
                    StringComparison.Ordinal)
                || !name.StartsWith(prefix, StringComparison.Ordinal)
                || !Guid.TryParseExact(
                    name.Substring(prefix.Length),
                    "N",
                    out _
                ))
                throw new InvalidDataException("Invalid incoming archive directory.");
            RequirePlainDirectory(ReceivedRoot);
            RequirePlainDirectory(full);
        }

        public static void DiscardStaging(string restoreId, string stagingDirectory)
        {
            // An already-removed staging folder is a no-op, so discarding twice is harmless.
            if (!Directory.Exists(stagingDirectory)) return;
            CheckStagingPath(restoreId, stagingDirectory);
            // Throws on the first directory or reparse point, leaving the rest in place. The
            // non-recursive Directory.Delete below then only succeeds once every entry has been
            // removed.
            foreach (var path in Directory.EnumerateFileSystemEntries(stagingDirectory))
            {
                RequireRegularFile(path);
                File.Delete(path);
            }
            Directory.Delete(stagingDirectory);
        }

        public static bool IsInstalled(string restoreId, byte[] expectedManifestSha256)
        {
            var directory = DirectoryFor(restoreId);
            if (!Directory.Exists(directory)) return false;
            var manifest = ReadManifest(directory, restoreId);
            // The stored manifest's raw bytes are hashed, so even a formatting-only difference
            // counts as different content.
            if (!HashFile(Path.Combine(directory, ManifestName))
                    .SequenceEqual(expectedManifestSha256))
                throw new IOException(
                    "Received archive ID '" + restoreId + "' already belongs to different content."
                );
            // Throws on any bundle whose contents changed after install, so true means identical
            // content is fully present.
            foreach (var entry in manifest.Bundles) VerifyDigest(directory, entry);
            return true;
        }

        public static void ValidateAndInstall(string restoreId, string stagingDirectory)
        {
            CheckStagingPath(restoreId, stagingDirectory);
            var manifest = ReadManifest(stagingDirectory, restoreId);
            // The staging folder must hold exactly the listed bundles plus the manifest; an extra
            // file or a missing one throws.
            var expected = manifest.Bundles.Select(entry => entry.File).ToHashSet(StringComparer.Ordinal);
            expected.Add(ManifestName);
            foreach (var path in Directory.EnumerateFileSystemEntries(stagingDirectory))
            {
                RequireRegularFile(path);
                if (!expected.Remove(Path.GetFileName(path)))
                    throw new InvalidDataException("Unexpected file in received archive.");
            }
            if (expected.Count != 0)
                throw new InvalidDataException("The received archive is incomplete.");
            // The budget is passed by reference through every bundle, so whatever one load deducts
            // carries over to the next, and the cap covers the whole archive.
            var budget = MaxExpandedArchiveBytes;
            long loadZones = 0, loadObjects = 0, loadBytes = 0;
            foreach (var entry in manifest.Bundles)
            {
                var bundle = ZoneBundleSerialization.LoadReceivedBundle(
                    Path.Combine(stagingDirectory, entry.File),
                    entry.FileSha256,
                    ref budget
                );
                RequireSourceTag(manifest, bundle);
                // The zone, object and byte totals accumulate across bundles, so the archive is
                // judged as a whole, not file by file.
                if (!ZoneBundleCommands.TryAddArchiveLoadBudget(
                        bundle,
                        ref loadZones,
                        ref loadObjects,
                        ref loadBytes,
                        out var reason
                    ))
                    throw new InvalidDataException(reason);
            }
            var destination = DirectoryFor(restoreId);
            // The staging folder sits beside the destination under ReceivedRoot, so the move
            // renames the whole validated folder in one step.
            try { Directory.Move(stagingDirectory, destination); }
            catch (IOException) when (Directory.Exists(destination))
            {
                // If another delivery of the same ID already installed it, matching manifest bytes
                // make this attempt a duplicate, and its staging is discarded. Different bytes
                // make IsInstalled throw, and the installed archive stays.
                if (!IsInstalled(
                        restoreId,
                        HashFile(Path.Combine(stagingDirectory, ManifestName))
                    ))
                    throw;
                DiscardStaging(restoreId, stagingDirectory);
            }
        }

        public static ZoneBundleManifest Load(string restoreId)
        {
            // Reads and checks only the manifest; bundles are loaded one at a time through
            // LoadBundle.
            return ReadManifest(DirectoryFor(restoreId), restoreId);
        }

        public static string GetBundlePath(string restoreId, string fileName)
        {
            if (!IsBundleFileName(fileName))
                throw new InvalidDataException("Invalid received bundle filename.");
            var directory = DirectoryFor(restoreId);
            // The directory and file checks are repeated on every call, because the installed
            // folder can change on disk after installation.
            RequirePlainDirectory(directory);
            var path = Path.Combine(directory, fileName);
            RequireRegularFile(path);
            return path;
        }

        internal static ZoneBundleFile LoadBundle(ZoneBundleManifest manifest, ZoneBundleManifestEntry entry)
        {
            // Each call starts with a full 512 MiB budget, so here the cap applies per bundle
            // rather than to the whole archive.
            var budget = MaxExpandedArchiveBytes;
            var bundle = ZoneBundleSerialization.LoadReceivedBundle(
                GetBundlePath(manifest.RestoreId, entry.File),
                entry.FileSha256,
                ref budget
            );
            RequireSourceTag(manifest, bundle);
            return bundle;
        }

        internal static string DirectoryFor(string restoreId)
        {
            if (!IsRestoreId(restoreId))
                throw new InvalidDataException("Invalid received archive ID.");
            return Path.Combine(ReceivedRoot, restoreId);
        }

        static ZoneBundleManifest ReadManifest(string directory, string restoreId)
        {
            RequirePlainDirectory(directory);
            var path = Path.Combine(directory, ManifestName);
            RequireRegularFile(path);
            // The size is checked before the text is read, so an oversized manifest is never
            // loaded into memory.
            if (new FileInfo(path).Length > MaxManifestBytes)
                throw new InvalidDataException(
                    "Received archive manifest exceeds the size limit."
                );
            var manifest = ZoneBundleSerialization.Deserialize<ZoneBundleManifest>(
                File.ReadAllText(path, Utf8)
            );
            // The manifest's own restore ID must match the folder it was read from, so a manifest
            // copied in from another archive's folder is rejected.
            if (!manifest.IsReceived
                || !string.Equals(restoreId, manifest.RestoreId, StringComparison.Ordinal))
                throw new InvalidDataException("Received archive format or restore ID does not match.");
            ZoneBundleSerialization.ValidateManifest(manifest);
            return manifest;
        }

        static void RequireSourceTag(ZoneBundleManifest manifest, ZoneBundleFile bundle)
        {
            if (!string.Equals(bundle.Tag, manifest.Tag, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Received bundle does not match its source archive tag."
                );
        }

        static void VerifyDigest(string directory, ZoneBundleManifestEntry entry)
        {
            var path = Path.Combine(directory, entry.File);
            RequireRegularFile(path);
            if (!string.Equals(
                    FileDigest(path),
                    entry.FileSha256,
                    StringComparison.Ordinal
                ))
                throw new InvalidDataException(
                    "Received bundle '" + entry.File + "' failed SHA-256 verification."
                );
        }

        static string FileDigest(string path) =>
            BitConverter.ToString(HashFile(path)).Replace("-", "").ToLowerInvariant();

        static byte[] HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(path))
                return sha.ComputeHash(input);
        }

        static void RequireRegularFile(string path)
        {
            var attributes = File.GetAttributes(path);
            // File.GetAttributes throws if the path is missing. Symbolic links and junctions carry
            // ReparsePoint, so they are rejected like directories.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException(
                    "A received archive must contain regular files only."
                );
        }

        static void RequirePlainDirectory(string path)
        {
            var attributes = File.GetAttributes(path);
            // The masked value must be exactly Directory. A plain file (no Directory bit) and a
            // linked directory (both bits) both fail.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                != FileAttributes.Directory)
                throw new InvalidDataException("Expected a regular received archive directory.");
        }
    }
}
