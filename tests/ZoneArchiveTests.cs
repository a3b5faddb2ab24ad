/*
 * Tests how a finished rebirth archive is projected, staged, validated and installed as a received
 * archive. It also covers the manifest rules, the expansion budget, the single operation slot and
 * the delivery queue. Most tests first make an archive with FinishedArchive. Stage then writes a
 * projection manifest and copies the bundle files into a staging directory, as a transfer would
 * leave them. ValidateAndInstall either moves them into place under the restore id or throws, and
 * refused stages are checked for the exception type only.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static ZoneSavior.Tests.TestWorld;

namespace ZoneSavior.Tests
{
    public class ZoneArchiveTests
    {
        /// <summary>
        /// A finished archive of player A's two zones, made by a rebirth.
        /// </summary>
        private static string FinishedArchive(TestWorld world, long player = PlayerA, string steam = SteamA, float x = 10)
        {
            world.Connect(player, steam);
            world.Build(player, x, 10);
            world.Build(player, x + 64, 10);
            var id = Guid.NewGuid().ToString("N");
            Assert.True(world.Rebirth(player, steam, id).Ok);
            return world.Receipt(steam, player, id).Tag;
        }

        /// <summary>
        /// Stages a projection of the archive's files as the transfer would receive it.
        /// </summary>
        private static (string Id, string Stage, ZoneBundleManifest Projection) Stage(string tag)
        {
            // A fresh restore id gets a projection of all the source bundles; the encoded manifest
            // and each bundle file are written into its staging directory.
            var id = ReceivedZoneArchives.NewRestoreId();
            var source = ZoneBundleStore.LoadManifest(tag);
            var projection = ReceivedZoneArchives.CreateProjection(source, id, source.Bundles.Select(entry => entry.File));
            var stage = ReceivedZoneArchives.CreateStagingDirectory(id);
            File.WriteAllBytes(Path.Combine(stage, "manifest.yml"), ReceivedZoneArchives.EncodeManifest(projection));
            foreach (var entry in projection.Bundles)
                File.Copy(Path.Combine(ZoneBundleStore.GetTagDirectory(tag), entry.File), Path.Combine(stage, entry.File));
            return (id, stage, projection);
        }

        [Fact]
        public void A_received_archive_installs_and_reads_back()
        {
            using var world = new TestWorld();
            var tag = FinishedArchive(world);
            var (id, stage, projection) = Stage(tag);
            ReceivedZoneArchives.ValidateAndInstall(id, stage);

            // Installing consumes the staging directory.
            Assert.False(Directory.Exists(stage));
            var manifest = ReceivedZoneArchives.Load(id);
            Assert.Equal(2, manifest.Bundles.Count);
            Assert.Empty(manifest.ProtectedSourceZones);
            Assert.True(File.Exists(ReceivedZoneArchives.GetBundlePath(id, manifest.Bundles[0].File)));
            var bundle = ReceivedZoneArchives.LoadBundle(manifest, manifest.Bundles[1]);
            // An installed bundle still carries the source archive's tag, and each bundle holds
            // the single piece of its zone.
            Assert.Equal(tag, bundle.Tag);
            Assert.Single(bundle.Objects);
        }

        [Fact]
        public void A_received_archive_is_refused_when_its_files_differ_from_its_manifest()
        {
            using var world = new TestWorld();
            var tag = FinishedArchive(world);

            var changed = Stage(tag);
            var bundlePath = Path.Combine(changed.Stage, changed.Projection.Bundles[0].File);
            var bytes = File.ReadAllBytes(bundlePath);
            // Flipping one bit near the end of the first bundle makes its bytes differ from what
            // the manifest records.
            bytes[^5] ^= 1;
            File.WriteAllBytes(bundlePath, bytes);
            Assert.Throws<InvalidDataException>(() => ReceivedZoneArchives.ValidateAndInstall(changed.Id, changed.Stage));

            var extra = Stage(tag);
            // A file the manifest does not list is refused, as is, below, a listed file that is
            // missing.
            File.WriteAllText(Path.Combine(extra.Stage, "notes.txt"), "x");
            Assert.Throws<InvalidDataException>(() => ReceivedZoneArchives.ValidateAndInstall(extra.Id, extra.Stage));

            var missing = Stage(tag);
            File.Delete(Path.Combine(missing.Stage, missing.Projection.Bundles[1].File));
            Assert.Throws<InvalidDataException>(() => ReceivedZoneArchives.ValidateAndInstall(missing.Id, missing.Stage));

            // A restore id that already holds other content keeps it.
            var installed = Stage(tag);
            ReceivedZoneArchives.ValidateAndInstall(installed.Id, installed.Stage);
            // A second staging for the already-installed id, with a one-bundle projection, is
            // refused with IOException, and the earlier two-bundle install stays intact.
            var other = ReceivedZoneArchives.CreateStagingDirectory(installed.Id);
            var projection = ReceivedZoneArchives.CreateProjection(ZoneBundleStore.LoadManifest(tag), installed.Id, new[] { installed.Projection.Bundles[0].File });
            File.WriteAllBytes(Path.Combine(other, "manifest.yml"), ReceivedZoneArchives.EncodeManifest(projection));
            File.Copy(ReceivedZoneArchives.GetBundlePath(installed.Id, projection.Bundles[0].File), Path.Combine(other, projection.Bundles[0].File));
            Assert.Throws<IOException>(() => ReceivedZoneArchives.ValidateAndInstall(installed.Id, other));
            Assert.Equal(2, ReceivedZoneArchives.Load(installed.Id).Bundles.Count);

            ReceivedZoneArchives.DiscardStaging(installed.Id, other);
            // Discarding twice does not throw; the second call finds nothing to remove.
            ReceivedZoneArchives.DiscardStaging(installed.Id, other);
            Assert.False(Directory.Exists(other));
        }

        [Fact]
        public void Manifests_bundles_and_load_budgets_keep_their_rules()
        {
            using var world = new TestWorld();
            var tag = FinishedArchive(world);
            var source = ZoneBundleStore.LoadManifest(tag);
            var projection = ReceivedZoneArchives.CreateProjection(source, ReceivedZoneArchives.NewRestoreId(), source.Bundles.Select(entry => entry.File));

            void Refused(Action<ZoneBundleManifest> change, ZoneBundleManifest manifest)
            {
                // A serialization round trip gives an independent copy, so each change leaves the
                // original manifest as it was.
                var copy = ZoneBundleSerialization.Deserialize<ZoneBundleManifest>(ZoneBundleSerialization.Serialize(manifest));
                change(copy);
                Assert.Throws<InvalidDataException>(() => ZoneBundleSerialization.ValidateManifest(copy));
            }
            // Refused on the source manifest: a tag that climbs out of its directory, two bundles
            // sharing a file, a file in a subdirectory, and a bundle without a zone.
            Refused(m => m.Tag = "../" + tag, source);
            Refused(m => m.Bundles[1].File = m.Bundles[0].File, source);
            Refused(m => m.Bundles[0].File = "sub/" + m.Bundles[0].File, source);
            Refused(m => m.Bundles[0].Zone = null, source);
            // Refused on the projection: a reset-after-save flag, delivery Steam ids, and additive
            // restore.
            Refused(m => m.ResetAfterSave = true, projection);
            Refused(m => m.Bundles[0].DeliverySteamIds = new() { SteamA }, projection);
            Refused(m => m.Bundles[0].AdditiveRestore = true, projection);
            // A projection naming a file the source manifest does not list is refused.
            Assert.Throws<InvalidDataException>(() => ReceivedZoneArchives.CreateProjection(source, ReceivedZoneArchives.NewRestoreId(), new[] { "bundle999_000000000000.zonebundle.yml.gz" }));

            // Reset bookkeeping: a zone is reset once, and only if the archive holds it.
            Assert.Throws<InvalidOperationException>(() => ZoneBundleStore.MarkResetStarted(tag, new Vector2i(0, 0)));
            Assert.Throws<InvalidOperationException>(() => ZoneBundleStore.MarkResetStarted(tag, new Vector2i(9, 9)));

            // A bundle's expanded bytes come off the budget, which never falls below zero.
            var path = Path.Combine(ZoneBundleStore.GetTagDirectory(tag), source.Bundles[0].File);
            var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
            long budget = 1L << 20;
            var bundle = ZoneBundleSerialization.LoadReceivedBundle(path, digest, ref budget);
            // If the bundle expands to 3000 bytes, the budget goes from 1048576 to 1045576, so
            // size is 3000. A budget of 2999 then throws, while exactly 3000 succeeds and leaves
            // 0.
            long size = (1L << 20) - budget;
            Assert.True(size > 0);
            budget = size - 1;
            Assert.Throws<InvalidDataException>(() => ZoneBundleSerialization.LoadReceivedBundle(path, digest, ref budget));
            budget = size;
            ZoneBundleSerialization.LoadReceivedBundle(path, digest, ref budget);
            Assert.Equal(0, budget);

            long zones = 9999, objects = 0, bytes = 0;
            // Starting from 9999 zones already counted, one bundle still fits, but a second pushes
            // the zone count over its cap and the reason mentions zones.
            Assert.True(ZoneBundleCommands.TryAddArchiveLoadBudget(bundle, ref zones, ref objects, ref bytes, out _));
            Assert.False(ZoneBundleCommands.TryAddArchiveLoadBudget(bundle, ref zones, ref objects, ref bytes, out var reason));
            Assert.Contains("zones", reason);
            zones = 0;
            bytes = 512L * 1024 * 1024;
            // With 512 MiB of bytes already counted, even a fresh zone count is refused.
            Assert.False(ZoneBundleCommands.TryAddArchiveLoadBudget(bundle, ref zones, ref objects, ref bytes, out _));
        }

        [Fact]
        public void The_operation_slot_holds_one_operation_and_frees_only_for_its_own_token()
        {
            // While the slot is held, a second operation gets token 0 and a reason naming the
            // holder. Ending with a wrong token or 0 leaves the slot held; only the holder's token
            // frees it, and the next token differs.
            Assert.True(ZoneBundleCommands.TryBeginOperation("restore", out int token, out _));
            Assert.False(ZoneBundleCommands.TryBeginOperation("rebirth archive", out int refused, out var denied));
            Assert.Equal(0, refused);
            Assert.Contains("restore", denied);
            ZoneBundleCommands.EndOperation(token + 1);
            ZoneBundleCommands.EndOperation(0);
            Assert.True(ZoneBundleCommands.IsOperationActive);
            ZoneBundleCommands.EndOperation(token);
            Assert.True(ZoneBundleCommands.TryBeginOperation("rebirth archive", out int next, out _));
            Assert.NotEqual(token, next);
            ZoneBundleCommands.EndOperation(next);
        }

        [Fact]
        public void The_delivery_queue_readies_receipts_on_a_good_save_and_recovers_them_after_a_restart()
        {
            using var world = new TestWorld();
            var first = FinishedArchive(world);
            // The queue keeps one .yml record per delivery under Deliveries/<world uid>.
            var deliveries = Path.Combine(ZoneSaviorPlugin.DataStorageFullPath, "Deliveries", world.Uid.ToString());
            Assert.Null(ZoneArchiveDeliveryQueue.Next(SteamA));
            world.Save(writeOK: false);
            // An archive becomes ready for delivery only after a save whose write succeeds.
            Assert.Null(ZoneArchiveDeliveryQueue.Next(SteamA));
            world.Save();
            var ready = ZoneArchiveDeliveryQueue.Next(SteamA).Value;
            Assert.Equal(first, ready.Tag);
            Assert.Equal(2, ready.Files.Length);
            Assert.True(File.Exists(Path.Combine(deliveries, ready.Id + ".yml")));

            var second = FinishedArchive(world, x: 400);
            world.Save();
            // Deferring the first delivery lets Next offer the second; acknowledging the first
            // deletes its record.
            ZoneArchiveDeliveryQueue.Defer(SteamA, ready.Id);
            Assert.Equal(second, ZoneArchiveDeliveryQueue.Next(SteamA).Value.Tag);
            ZoneArchiveDeliveryQueue.Ack(SteamA, ready.Id);
            Assert.False(File.Exists(Path.Combine(deliveries, ready.Id + ".yml")));

            // A third archive is written for a save that then fails, and the world restarts.
            FinishedArchive(world, x: 800);
            world.Save(writeOK: false);
            world.Load();
            // After the failed save and reload, the third archive is left as a single .unconfirmed
            // record and is not offered, while the second is still queued.
            Assert.Equal(second, ZoneArchiveDeliveryQueue.Next(SteamA).Value.Tag);
            Assert.Single(Directory.GetFiles(deliveries, "*.yml"));
            Assert.Single(Directory.GetFiles(deliveries, "*.unconfirmed"));

            // Only a finished auto archive is enrolled.
            var unfinished = ZoneBundleStore.LoadManifest(first);
            // Removing one completed zone makes the manifest unfinished; once the second delivery
            // is acknowledged and a good save runs, nothing is ready, so neither this enrolment
            // nor the unconfirmed third was offered.
            unfinished.ResetCompletedZones.RemoveAt(0);
            ZoneArchiveDeliveryQueue.Enroll(unfinished, null);
            ZoneArchiveDeliveryQueue.Ack(SteamA, ZoneArchiveDeliveryQueue.Next(SteamA).Value.Id);
            world.Save();
            Assert.Null(ZoneArchiveDeliveryQueue.Next(SteamA));
        }
    }
}
