/*
 * Finds what a rebirth touches and carries it out. RunRebirth runs as a coroutine for one
 * RebirthArchiveApi.Job: it finds the zones that hold the applicants' buildings, refuses when
 * another owner has built there too, saves those zones as one auto archive, and then resets
 * them one per frame, recording each step through the job. RebirthPartners finds the owners who
 * share zones with a player and so have to rebirth together with them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZoneSavior
{
    internal static class AutoArchiveScanner
    {
        internal static IEnumerator RunRebirth(RebirthArchiveApi.Job job)
        {
            job.VerifyWorld();
            var applicants = job.Applicants.ToDictionary(a => a.PlayerId, a => a.SteamId);
            var owners = BuildingOwners();
            var zones = owners.Where(pair => pair.Value.Overlaps(applicants.Keys)).Select(pair => pair.Key)
                .OrderBy(zone => zone.x).ThenBy(zone => zone.y).ToList();
            foreach (var zone in zones)
            {
                long other = owners[zone].FirstOrDefault(owner => !applicants.ContainsKey(owner));
                if (other != 0L) throw new InvalidOperationException($"구역 {zone}에 환생을 신청하지 않은 플레이어({other})의 건축물이 있습니다.");
            }
            if (zones.Count == 0)
            {
                job.Complete();
                yield break;
            }
            // Only what is archived here is destroyed later: a piece placed in a zone after this
            // and before its reset is in no archive, so it stays.
            var archived = zones.ToDictionary(zone => zone, ZoneObjects);
            var tag = ZoneBundleStore.WriteAutoArchive(ZNet.instance.GetWorldName(), job.Receipt.WorldUid, zones.Select(zone => (
                new ZoneBundleFile { Zone = ZoneSaviorZones.ToModel(zone), Objects = archived[zone].Select(SavedForm).ToList() },
                owners[zone].Select(owner => applicants[owner]).Distinct().ToList())).ToList());
            job.Receipt.Zones = zones.Select(ZoneSaviorZones.ToModel).ToList();
            job.Receipt.Tag = tag;
            job.Note("Checking", "");
            for (int i = 0; i < zones.Count; i++)
            {
                yield return null;
                if (i == 0) job.CommitConsent();
                job.VerifyWorld();
                job.BeforeMutation(zones[i]);
                foreach (var zdo in ZoneObjects(zones[i]).Intersect(archived[zones[i]])) ZDOMan.instance.DestroyZDO(zdo);
                ZoneSystem.instance.m_generatedZones.Remove(zones[i]);
                ZoneBundleStore.MarkResetCompleted(tag, zones[i]);
                job.Receipt.ResetZones.Add(ZoneSaviorZones.ToModel(zones[i]));
                job.Receipt.CurrentZone = null;
                job.Note("Resetting", "");
            }
            job.Complete();
        }

        /// <summary>
        /// The Steam ids of everyone who has to rebirth with the applicant: the other owners in
        /// the applicant's zones, and on through the zones they share in turn. An owner who is not
        /// connected over Steam can't join; onBlockingOwner, when given, hears the zone, the owner
        /// and why.
        /// </summary>
        internal static string[] RebirthPartners(RebirthApplicant applicant, Action<int, int, long, string> onBlockingOwner)
        {
            var owners = BuildingOwners();
            var group = new HashSet<long> { applicant.PlayerId };
            var reported = new HashSet<(Vector2i, long)>();
            var partners = new List<string>();
            var pending = new Queue<long>(group);
            while (pending.Count > 0)
            {
                long player = pending.Dequeue();
                foreach (var pair in owners.Where(pair => pair.Value.Contains(player)).OrderBy(pair => pair.Key.x).ThenBy(pair => pair.Key.y))
                    foreach (long owner in pair.Value.Where(owner => !group.Contains(owner)).OrderBy(owner => owner))
                    {
                        var steam = ConnectedSteamId(owner);
                        if (steam == null)
                        {
                            if (reported.Add((pair.Key, owner))) onBlockingOwner?.Invoke(pair.Key.x, pair.Key.y, owner, "Steam으로 접속 중인 건축자만 공동 환생에 참여할 수 있습니다.");
                            continue;
                        }
                        group.Add(owner);
                        partners.Add(steam);
                        pending.Enqueue(owner);
                    }
            }
            return partners.ToArray();
        }

        /// <summary>
        /// The creators of the world's buildings, by zone: a building is an object with a creator.
        /// </summary>
        private static Dictionary<Vector2i, HashSet<long>> BuildingOwners()
        {
            var owners = new Dictionary<Vector2i, HashSet<long>>();
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (creator == 0L) continue;
                if (!owners.TryGetValue(zdo.GetSector(), out var zone)) owners.Add(zdo.GetSector(), zone = new HashSet<long>());
                zone.Add(creator);
            }
            return owners;
        }

        /// <summary>
        /// Every object in the zone but the players' characters, which hold a player id.
        /// </summary>
        private static List<ZDO> ZoneObjects(Vector2i zone) =>
            ZDOMan.instance.m_objectsByID.Values.Where(zdo => zdo.GetSector().Equals(zone) && zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L).ToList();

        private static string SavedForm(ZDO zdo)
        {
            var package = new ZPackage();
            zdo.Serialize(package);
            return Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// The owner's Steam id while they are connected over Steam, as a peer or as the host's
        /// own player; null otherwise.
        /// </summary>
        private static string ConnectedSteamId(long player)
        {
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.m_playerID == player && ZoneArchiveTransfer.RemoteAccount(peer) is var steam && steam.Length != 0) return steam;
            return !ZNet.instance.IsDedicated() && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == player &&
                ZoneSaviorSteamIds.TryGetDeliverySteamId(ZonePlayerIdentity.ResolveLocalPlatformId(player), out var local) ? local : null;
        }
    }
}
