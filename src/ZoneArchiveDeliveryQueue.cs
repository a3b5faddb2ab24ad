/*
 * Queues each completed auto-archive for delivery to every player named in its original entries.
 * Receipts sit in memory as Pending until a world save confirms them, and then as Ready, keyed by
 * player. OpenWorld must run first: it sets the per-world directory and reloads confirmed receipts
 * from disk. Enroll adds Pending receipts, PrepareSave stamps them with the upcoming save number
 * and writes them, and Saved promotes those whose number matches the confirmed save. Next hands
 * out a Ready receipt, Ack deletes it once received, and Defer rotates it behind its siblings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZoneSavior;

// Durable, per-player delivery of a new auto-archive. A receipt is written atomically when
// a world save seals the archive; if the server then crashes, the receipt is recovered and
// the complete digest-verified generation is sent on the player's next connect/resync.
// Receipts live inside the per-world directory, so switching or deleting that world discards
// all pending deliveries for that world. A receipt whose snapshot has not been sealed yet
// (a crash in that narrow window) is quarantined rather than delivered.
internal static class ZoneArchiveDeliveryQueue
{
    /// <summary>
    /// Upper bound in bytes on a receipt file during recovery; a larger file is rejected before its
    /// text is read into memory.
    /// </summary>
    private const long MaxReceiptBytes = ReceivedZoneArchives.MaxManifestBytes;

    // The directory this server instance owns; empty for every other (client) instance.
    private static string directory;
    /// <summary>
    /// Uid of the last opened world; Enroll ignores manifests from any other world, and recovery
    /// rejects receipts carrying another uid.
    /// </summary>
    private static long worldUid;
    /// <summary>
    /// Single lock guarding directory, worldUid, Pending and Ready; every internal entry point
    /// takes it before touching them.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Receipts enrolled but not yet confirmed by a save; Snapshot is 0 until PrepareSave stamps
    /// it, and it goes back to 0 if the write fails.
    /// </summary>
    private static readonly List<Receipt> Pending = new List<Receipt>();
    /// <summary>
    /// Confirmed receipts per player value, in delivery order: Next takes the first eligible one
    /// and Defer moves one to the end.
    /// </summary>
    private static readonly Dictionary<string, List<Receipt>> Ready = new Dictionary<string, List<Receipt>>(StringComparer.Ordinal);

    /// <summary>
    /// One player's delivery of one archive tag, serialized to Id.yml in the world directory;
    /// Snapshot names the save that must be confirmed before it may be handed out.
    /// </summary>
    private sealed class Receipt
    {
        public string Id { get; set; } = "";
        public long WorldUid { get; set; }
        public long Snapshot { get; set; }
        public string Tag { get; set; } = "";
        // The ORIGINAL source's frozen membership: delivery follows the complete
        // until-reset-source archive, so changing a player's assignment afterwards neither
        // fully delivers a partial archive nor denies one to a player in it.
        public string Steam { get; set; } = "";
        /// <summary>
        /// Bare bundle file names of that player's entries; recovery accepts only 1 to 10000 names,
        /// with no directory part, each ending in .zonebundle.yml.gz.
        /// </summary>
        public string[] Files { get; set; } = Array.Empty<string>();
        // The player resetting their own world and their client's sequenced auto-migration
        // reject this file as an Unknown input. Captured under the chain lock against the
        // exact resetting connection; a reconnect creates a different WeakReference. Never
        // blocks other receivers or completion.
        [YamlDotNet.Serialization.YamlIgnore]
        public WeakReference ExcludedConnection { get; set; }
    }

    /// <summary>
    /// Resets all state, then rebuilds Ready from the receipt files on disk. Each file is handled
    /// on its own: an invalid one is logged and left where it is, and the remaining files still
    /// load.
    /// </summary>
    internal static void OpenWorld(long uid, long loadedSave, string root)
    {
        lock (Gate)
        {
            Clear();
            directory = Path.Combine(root, uid.ToString(CultureInfo.InvariantCulture));
            worldUid = uid;
            // With no directory yet, nothing was persisted for this world; directory stays set so
            // Enroll and PrepareSave still work.
            if (!Directory.Exists(directory)) return;
            try
            {
                foreach (var path in Directory.EnumerateFiles(directory, "*.yml"))
                    try
                    {
                        // Bounds the work for a planted or corrupted directory full of
                        // arbitrarily large files: the archive service's own receipt limit.
                        if (new FileInfo(path).Length > MaxReceiptBytes)
                            throw new InvalidDataException(
                                "Archive delivery receipt exceeds the manifest size limit.");
                        var receipt = ZoneBundleSerialization.Deserialize<Receipt>(File.ReadAllText(path));
                        // The filename is not a hostile-trust boundary (it comes from the
                        // local filesystem), so the full receipt invariant is re-checked.
                        if (!ReceivedZoneArchives.IsRestoreId(receipt.Id) ||
                            Path.GetFileNameWithoutExtension(path) != receipt.Id ||
                            receipt.WorldUid != uid ||
                            !IsSteam(receipt.Steam) ||
                            receipt.Snapshot <= 0 ||
                            ZoneSaviorPaths.SanitizePathSegment(receipt.Tag) != receipt.Tag ||
                            receipt.Files == null || receipt.Files.Length == 0 ||
                            receipt.Files.Length > 10000 ||
                            receipt.Files.Any(file => string.IsNullOrEmpty(file) ||
                                                    Path.GetFileName(file) != file ||
                                                    !file.EndsWith(".zonebundle.yml.gz", StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidDataException("Invalid archive delivery receipt.");
                        // A receipt stamped for a save newer than the loaded one, say 12 against a
                        // loaded save of 11, belongs to a save that never completed, so it is
                        // renamed aside instead of delivered.
                        if (receipt.Snapshot > loadedSave)
                        {
                            File.Move(path, path + ".unconfirmed");
                            continue;
                        }
                        AddReady(receipt);
                    }
                    catch (Exception ex) { LogError("Could not recover delivery receipt '" + path + "'", ex); }
            }
            catch (Exception ex) { LogError("Could not list archive delivery receipts", ex); }
        }
    }

    /// <summary>
    /// With directory null afterwards, Enroll and PrepareSave do nothing until the next OpenWorld.
    /// </summary>
    internal static void CloseWorld() { lock (Gate) Clear(); }

    // Dies with the world it was observed in: a directory left over from a different world's
    // enrollment carries no claim to this one.
    private static void Clear()
    {
        Pending.Clear();
        Ready.Clear();
        directory = null;
    }

    // Reads the manifest back and reuses its full validation, so the auto tag regex, the
    // file-name safety and the frozen membership are exactly enforced here too.
    internal static void Enroll(string tag, bool rebirth)
    {
        // For a rebirth no connection lookup is passed, so no receipt excludes any connection;
        // otherwise CurrentConnection supplies each player's live connection. A failure is logged
        // and the archive is simply not queued.
        try { Enroll(ZoneBundleStore.LoadManifest(tag), rebirth ? null : (Func<string, object>)ZoneArchiveTransfer.CurrentConnection); }
        catch (Exception ex) { LogError("Could not queue archive '" + tag + "' for delivery", ex); }
    }

    internal static void Enroll(ZoneBundleManifest source, Func<string, object> connectionAtReset)
    {
        lock (Gate)
        {
            // Only a complete until-reset generation. RestoreResult is recorded before the
            // final save, so its presence alone does not prove the zone completed the reset;
            // a player-source archive or a partially-consumed source never qualifies.
            if (directory == null || source.WorldUid != worldUid || !source.IsAutoArchive ||
                source.ResetAfterSave != true || source.ResetPendingZone != null ||
                source.ResetEligibleZones == null || source.ResetCompletedZones == null ||
                source.ResetCompletedZones.Count == 0 ||
                source.ResetCompletedZones.Count != source.ResetEligibleZones.Count)
                return;
            // Groups file names by player: an entry listing two valid ids adds its file to both
            // lists, and an id repeated within one entry counts once, so each player gets a single
            // receipt for all their files.
            var filesByPlayer = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var entry in ZoneBundleStore.GetOriginalRestoreEntries(source))
            {
                if (entry.DeliverySteamIds == null) continue;
                foreach (var steam in entry.DeliverySteamIds.Where(IsSteam).Distinct(StringComparer.Ordinal))
                {
                    if (!filesByPlayer.TryGetValue(steam, out var owned))
                        filesByPlayer.Add(steam, owned = new List<string>());
                    owned.Add(entry.File);
                }
            }
            foreach (var pair in filesByPlayer)
            {
                // If that player is still connected when this exact chain is resetting, only
                // they are excluded. Completion still finishes, and their
                // reconnect (a different connection/WeakReference) receives the archive.
                var excluded = connectionAtReset != null ? connectionAtReset(pair.Key) : null;
                // A fresh Id per player; Snapshot stays 0, so nothing is written or handed out
                // until PrepareSave and Saved have both run.
                Pending.Add(new Receipt { Id = ReceivedZoneArchives.NewRestoreId(), WorldUid = worldUid,
                    Tag = source.Tag, Steam = pair.Key, Files = pair.Value.ToArray(),
                    ExcludedConnection = excluded == null ? null : new WeakReference(excluded) });
            }
        }
    }

    // Runs under the save barrier but BEFORE the sealing signal: writing one small receipt
    // per affected player is not worth raising the barrier or touching its snapshot model.
    // A bundle sealed again this save supersedes the snapshot rather than being dropped: the
    // sealed bytes of a per-save auto-archive change with its own timestamp, and a
    // receipt left pointing at the pre-crash snapshot would mean no new archive is ever
    // delivered in that window.
    internal static void PrepareSave(long nextSave)
    {
        lock (Gate)
        {
            // Without an open world or a positive save number there is nowhere to write and
            // nothing to match against in Saved.
            if (directory == null || nextSave <= 0) return;
            foreach (var receipt in Pending)
            {
                // Already written for this very save number, so the file on disk is current.
                if (receipt.Snapshot == nextSave) continue;
                try
                {
                    // Stamped before serializing so the written file records the save it waits
                    // for.
                    receipt.Snapshot = nextSave;
                    ZoneSaviorFiles.WriteAllTextAtomic(ReceiptPath(receipt), ZoneBundleSerialization.Serialize(receipt));
                }
                catch (Exception ex)
                {
                    // No sealing confirmation follows while this receipt is unpersisted, and
                    // completion finishes without its sealed writer. Roll the snapshot back
                    // so the next save's retry keeps its full write budget.
                    receipt.Snapshot = 0;
                    LogError("Could not persist delivery '" + receipt.Id + "', will retry on the next world save", ex);
                }
            }
        }
    }

    /// <summary>
    /// Promotes every Pending receipt stamped with the confirmed save number to Ready; one still at
    /// 0 or stamped for another save stays Pending. The loop runs backwards so RemoveAt does not
    /// skip elements.
    /// </summary>
    internal static void Saved(long saved)
    {
        lock (Gate)
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var receipt = Pending[i];
                if (receipt.Snapshot > 0 && receipt.Snapshot == saved)
                {
                    AddReady(receipt);
                    Pending.RemoveAt(i);
                }
            }
    }

    /// <summary>
    /// The caller must hold Gate; both callers, OpenWorld and Saved, run inside the lock.
    /// </summary>
    private static void AddReady(Receipt receipt)
    {
        if (!Ready.TryGetValue(receipt.Steam, out var list))
            Ready.Add(receipt.Steam, list = new List<Receipt>());
        list.Add(receipt);
    }

    /// <summary>
    /// Returns the first Ready receipt for the player whose excluded connection is not the given
    /// one, or null. With no connection passed, the first receipt is returned. A receipt stays
    /// queued until Ack, so repeated calls return the same one.
    /// </summary>
    internal static (string Id, string Tag, string[] Files)? Next(string steam, object connection = null)
    {
        lock (Gate)
        {
            if (!Ready.TryGetValue(steam, out var list) || list.Count == 0) return null;
            // A collected WeakReference has a null Target, which never equals a live connection,
            // so the exclusion lapses on its own.
            var receipt = list.Find(item => connection == null || !ReferenceEquals(item.ExcludedConnection?.Target, connection));
            return receipt == null ? null : (receipt.Id, receipt.Tag, receipt.Files);
        }
    }

    // Only a received generation may be discarded. (Destructive reset is gated separately
    // on the player actually having the archive; a receipt is never silently dropped.)
    internal static void Ack(string steam, string id)
    {
        lock (Gate)
        {
            // An unknown player or id returns without effect, so a repeated Ack for the same id
            // does nothing.
            if (!Ready.TryGetValue(steam, out var list)) return;
            var receipt = list.Find(item => item.Id == id);
            if (receipt == null) return;
            File.Delete(ReceiptPath(receipt));
            list.Remove(receipt);
            // Dropping the empty list keeps Ready holding only players with deliveries left.
            if (list.Count == 0) Ready.Remove(steam);
        }
    }

    // Moves the given receipt behind the player's others so failures on it stop standing in
    // the way of its siblings. Receipts are few and unordered by design, so a linear
    // scan is the right tool.
    internal static void Defer(string steam, string id)
    {
        lock (Gate)
        {
            // With fewer than two receipts there is nothing to move behind.
            if (!Ready.TryGetValue(steam, out var list) || list.Count < 2) return;
            var receipt = list.Find(item => item.Id == id);
            if (receipt == null) return;
            list.Remove(receipt);
            list.Add(receipt);
        }
    }

    /// <summary>
    /// The file name is the receipt Id; OpenWorld checks that name and Id still match on recovery.
    /// </summary>
    private static string ReceiptPath(Receipt receipt) => Path.Combine(directory, receipt.Id + ".yml");

    /// <summary>
    /// Accepts exactly 17 ASCII digits; null fails because the null-conditional length is then not
    /// 17.
    /// </summary>
    private static bool IsSteam(string value) =>
        value?.Length == 17 && value.All(c => c >= '0' && c <= '9');

    /// <summary>
    /// Only the exception message is logged, without the stack trace.
    /// </summary>
    private static void LogError(string operation, Exception ex) =>
        ZoneSaviorPlugin.ZoneSaviorLogger.LogError(operation + ": " + ex.Message);
}
