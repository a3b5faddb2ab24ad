/*
 * Exercises rebirth requests through RebirthArchiveApi on an in-process TestWorld: single
 * requests, groups, refusals, replays and restarts. Each test connects players under Steam
 * accounts, places owned pieces with Build, sends requests with a reply listener, and steps frames
 * until the answer arrives. Results are read from the objects left per zone, the receipt YAML
 * under the account directory, and the archive manifest named by the receipt's tag. Requests are
 * keyed by a GUID id, and repeating an id replays the recorded answer. After a reload, a rebirth
 * that no successful save confirmed answers with a PENDING_REVIEW reason.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static ZoneSavior.Tests.TestWorld;

namespace ZoneSavior.Tests
{
    public class RebirthTests
    {
        /// <summary>
        /// Ids are 32 hex digits without hyphens ("N" format); a non-GUID id such as "not-a-guid"
        /// is refused.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString("N");

        [Fact]
        public void A_single_rebirth_archives_and_resets_the_players_zones_and_a_save_confirms_it()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            world.Build(PlayerA, 10, 10);
            world.Build(PlayerA, 70, 10);
            var id = NewId();
            var reply = world.Rebirth(PlayerA, SteamA, id);

            Assert.True(reply.Ok, reply.Reason);
            // PlayerA's pieces at x 10 and 70 lie in zones (0,0) and (1,0); both zones end up
            // empty and no longer marked generated.
            Assert.Equal(0, world.ObjectsIn(0, 0) + world.ObjectsIn(1, 0));
            Assert.Empty(ZoneSystem.instance.m_generatedZones);
            var receipt = world.Receipt(SteamA, PlayerA, id);
            Assert.Equal("Completed", receipt.Status);
            Assert.Equal(2, receipt.ResetZones.Count);
            var manifest = ZoneBundleStore.LoadManifest(receipt.Tag);
            Assert.Equal(2, manifest.Bundles.Count);
            // One bundle per reset zone, and each bundle lists only PlayerA's Steam account for
            // delivery.
            Assert.All(manifest.Bundles, entry => Assert.Equal(new[] { SteamA }, entry.DeliverySteamIds));
            Assert.Equal(2, manifest.ResetCompletedZones.Count);
            // A null ResetPendingZone means no zone was left halfway through its reset.
            Assert.Null(manifest.ResetPendingZone);

            // The ".yml.saved" marker beside the receipt appears only after a save whose write
            // succeeds; a failed save leaves it absent.
            var saved = Path.Combine(world.AccountDirectory(SteamA), PlayerA + "_" + id + ".yml.saved");
            world.Save(writeOK: false);
            Assert.False(File.Exists(saved));
            world.Save();
            Assert.Equal("2", File.ReadAllText(saved));

            // The same request again replays the receipt and leaves a new building alone.
            world.Build(PlayerA, 10, 10);
            // The replay equals the first reply, and the piece built since then in zone (0,0) is
            // still there.
            Assert.Equal(reply, world.Rebirth(PlayerA, SteamA, id));
            Assert.Equal(1, world.ObjectsIn(0, 0));

            // A piece built after the zones were archived is not in the archive and stays.
            RebirthArchiveApi.Request(NewId(), PlayerA, SteamA, world.Listener);
            world.Build(PlayerB, 20, 20);
            world.Step();
            Assert.True(world.Replies[^1].Ok, world.Replies[^1].Reason);
            Assert.Equal(1, world.ObjectsIn(0, 0));
        }

        [Fact]
        public void Another_owner_blocks_a_rebirth_before_anything_changes()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            world.Build(PlayerA, 10, 10);
            world.Build(PlayerB, 20, 20);
            var id = NewId();
            var reply = world.Rebirth(PlayerA, SteamA, id);

            Assert.False(reply.Ok);
            // The refusal names the zone (0,0) where PlayerB also owns a piece. It is not a review
            // case because nothing was changed: both pieces remain and the receipt says Blocked.
            Assert.Contains("(0, 0)", reply.Reason);
            Assert.DoesNotContain("PENDING_REVIEW", reply.Reason);
            Assert.Equal(2, world.ObjectsIn(0, 0));
            Assert.Equal("Blocked", world.Receipt(SteamA, PlayerA, id).Status);
            // Asked again, the same request answers the recorded refusal.
            Assert.Equal(reply, world.Rebirth(PlayerA, SteamA, id));
        }

        [Fact]
        public void Bad_input_or_no_buildings_answer_without_a_change()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            // A non-GUID id and a malformed Steam id are refused straight away, without stepping
            // any frames.
            RebirthArchiveApi.Request("not-a-guid", PlayerA, SteamA, world.Listener);
            RebirthArchiveApi.Request(NewId(), PlayerA, "12345", world.Listener);
            Assert.Equal(2, world.Replies.Count);
            Assert.All(world.Replies, reply => Assert.False(reply.Ok));

            // With nothing built, the rebirth succeeds with the reason NO_ZONE_CHANGES.
            Assert.Equal((true, "NO_ZONE_CHANGES"), world.Rebirth(PlayerA, SteamA, NewId()));
            // A player who is not connected under that Steam account is refused.
            world.Build(PlayerB, 10, 10);
            Assert.False(world.Rebirth(PlayerB, SteamB, NewId()).Ok);
            // PlayerB's piece in zone (0,0) is untouched by the refused request.
            Assert.Equal(1, world.ObjectsIn(0, 0));
        }

        [Fact]
        public void After_a_restart_a_saved_receipt_replays_and_an_unsaved_one_needs_review()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            world.Connect(PlayerB, SteamB);
            world.Build(PlayerA, 10, 10);
            world.Build(PlayerB, 200, 200);
            world.Connect(1003, SteamC);
            world.Build(1003, 400, 400);
            var saved = NewId();
            var unsaved = NewId();
            var duringSave = NewId();
            // Three rebirths sit at different points around a save: one completes before the save,
            // one between PrepareSave and EndSave, and one after the save.
            Assert.True(world.Rebirth(PlayerA, SteamA, saved).Ok);
            world.Save();
            // This rebirth ends after the save has begun, so that save does not hold it.
            ZDOMan.instance.PrepareSave();
            Assert.True(world.Rebirth(1003, SteamC, duringSave).Ok);
            SaveSystem.EndSave(true);
            Assert.True(world.Rebirth(PlayerB, SteamB, unsaved).Ok);

            // Load acts as a restart; the new ZNet has no peers, so every player reconnects.
            world.Load();
            world.Connect(PlayerA, SteamA);
            world.Connect(PlayerB, SteamB);
            world.Connect(1003, SteamC);
            // The rebirth that finished during the save is treated like an unsaved one and needs
            // review, while the one completed before the save replays Ok.
            Assert.StartsWith("PENDING_REVIEW: 이전 환생 구역 기록을 관리자가 확인해야 합니다", world.Rebirth(1003, SteamC, duringSave).Reason);
            Assert.True(world.Rebirth(PlayerA, SteamA, saved).Ok);
            var review = world.Rebirth(PlayerB, SteamB, unsaved);
            Assert.False(review.Ok);
            Assert.StartsWith("PENDING_REVIEW: ", review.Reason);
            // The account stays locked for a new request until an admin looks.
            Assert.StartsWith("PENDING_REVIEW: ", world.Rebirth(PlayerB, SteamB, NewId()).Reason);
        }

        [Fact]
        public void A_request_used_alone_is_refused_to_a_group_whatever_minus_sign_the_server_writes()
        {
            // Switches the current culture to one whose minus sign is U+2212, so the negative
            // player id formats differently than under the invariant culture; the culture is
            // restored in finally for later tests.
            var culture = CultureInfo.CurrentCulture;
            var minus = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            minus.NumberFormat.NegativeSign = "\u2212";
            CultureInfo.CurrentCulture = minus;
            try
            {
                using var world = new TestWorld();
                world.Connect(-PlayerA, SteamA);
                world.Connect(PlayerB, SteamB);
                world.Build(-PlayerA, 10, 10);
                var id = NewId();
                Assert.True(world.Rebirth(-PlayerA, SteamA, id).Ok);
                // The group reuses the id of the completed single request, paired with a fresh id
                // for PlayerB, and its eligibility check always says yes.
                RebirthArchiveApi.RequestGroup(new[] { id, NewId() }, new[] { -PlayerA, PlayerB }, new[] { SteamA, SteamB }, () => true, world.Listener);
                world.Step();
                Assert.Equal((false, "PENDING_REVIEW: 이 환생 신청은 이미 단독 요청에 사용되었습니다."), world.Replies[^1]);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void A_group_that_shares_a_zone_rebirths_together_and_its_members_can_recover_the_outcome()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            world.Connect(PlayerB, SteamB);
            world.Build(PlayerA, 10, 10);
            world.Build(PlayerB, 20, 20);
            world.Build(PlayerB, 200, 200);
            // PlayerB's piece at (20,20) shares zone (0,0) with PlayerA's, which makes PlayerB
            // PlayerA's only partner.
            Assert.Equal(new[] { SteamB }, RebirthArchiveApi.GetRebirthPartners(PlayerA, SteamA));
            Assert.True(RebirthArchiveApi.CanStartGroup());

            string[] ids = { NewId(), NewId() };
            long[] players = { PlayerA, PlayerB };
            string[] steams = { SteamA, SteamB };
            // The id, player and Steam arrays are index-aligned, one slot per member; the whole
            // group gets a single reply.
            RebirthArchiveApi.RequestGroup(ids, players, steams, () => true, world.Listener);
            world.Step();
            var reply = world.Replies.Single();
            Assert.True(reply.Ok, reply.Reason);
            // Both the shared zone (0,0) and PlayerB's own zone (3,3) are emptied.
            Assert.Equal(0, world.ObjectsIn(0, 0) + world.ObjectsIn(3, 3));

            // RecoverGroup and TryReplayGroup resend the recorded group reply; an unknown id
            // returns false and adds nothing, giving three identical replies in all.
            RebirthArchiveApi.RecoverGroup(ids, players, steams, PlayerB, world.Listener);
            Assert.True(RebirthArchiveApi.TryReplayGroup(ids[0], PlayerA, SteamA, world.Listener));
            Assert.False(RebirthArchiveApi.TryReplayGroup(NewId(), PlayerA, SteamA, world.Listener));
            Assert.Equal(new[] { reply, reply, reply }, world.Replies);

            RebirthArchiveApi.RecordRebirthRefusal(ids[0], PlayerA, SteamA, "declined by player");
            // The refusal reason ends up at the end of the attempt log beside that member's
            // receipt.
            Assert.EndsWith("declined by player", File.ReadAllText(Path.Combine(world.AccountDirectory(SteamA), PlayerA + "_" + ids[0] + ".yml.attempt.log")));
        }

        [Fact]
        public void A_group_stops_before_any_change_when_a_member_is_no_longer_eligible_and_an_offline_owner_blocks_partners()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            world.Connect(PlayerB, SteamB);
            world.Build(PlayerA, 10, 10);
            world.Build(PlayerB, 20, 20);
            world.Build(1003, 30, 30);
            var blocking = new System.Collections.Generic.List<(int, int, long)>();
            // Player 1003 has no connection, yet owns a piece in zone (0,0); the details callback
            // reports it as blocking, while PlayerB is still returned as a partner.
            Assert.Equal(new[] { SteamB }, RebirthArchiveApi.GetRebirthPartnersWithDetails(PlayerA, SteamA, (x, z, owner, why) => blocking.Add((x, z, owner))));
            Assert.Equal(new[] { (0, 0, 1003L) }, blocking);

            // One more piece in (0,0) gets creator 0, and every piece created by 1003 is
            // destroyed, so 1003 no longer owns anything there.
            world.Build(1003, 20, 20).Set(ZDOVars.s_creator, 0L);
            ZDOMan.instance.m_objectsByID.Values.Where(zdo => zdo.GetLong(ZDOVars.s_creator) == 1003).ToList().ForEach(ZDOMan.instance.DestroyZDO);
            bool eligible = true;
            RebirthArchiveApi.RequestGroup(new[] { NewId(), NewId() }, new[] { PlayerA, PlayerB }, new[] { SteamA, SteamB }, () => eligible, world.Listener);
            // Eligibility turns false after the request but before the frames run, so the group
            // checks it when it runs and stops without changes.
            eligible = false;
            world.Step();
            var reply = world.Replies.Single();
            Assert.False(reply.Ok);
            Assert.DoesNotContain("PENDING_REVIEW", reply.Reason);
            // Three objects remain in (0,0): PlayerA's, PlayerB's and the piece with creator 0.
            Assert.Equal(3, world.ObjectsIn(0, 0));
        }

        [Fact]
        public void A_world_stop_during_a_run_cancels_the_job_and_answers_for_review()
        {
            using var world = new TestWorld();
            world.Connect(PlayerA, SteamA);
            world.Build(PlayerA, 10, 10);
            world.Build(PlayerA, 70, 10);
            var id = NewId();
            // The first request takes the operation slot at once; the second is answered
            // immediately with a refusal naming the busy "rebirth archive" operation.
            RebirthArchiveApi.Request(id, PlayerA, SteamA, world.Listener);
            // A second request while the first holds the operation slot is refused at once.
            RebirthArchiveApi.Request(NewId(), PlayerA, SteamA, world.Listener);
            Assert.Contains("rebirth archive", world.Replies.Single().Reason);
            world.Replies.Clear();
            // One 0.1-second frame starts the job, then StopAll ends the world mid-run. The answer
            // asks for review, the receipt says Partial, and the slot is released.
            UnityEngine.Frame.Step(0.1f);
            world.Net.StopAll();

            var reply = world.Replies.Single();
            Assert.False(reply.Ok);
            Assert.StartsWith("PENDING_REVIEW: ", reply.Reason);
            Assert.Equal("Partial", world.Receipt(SteamA, PlayerA, id).Status);
            Assert.False(RebirthArchiveApi.IsRunning);
        }
    }
}
