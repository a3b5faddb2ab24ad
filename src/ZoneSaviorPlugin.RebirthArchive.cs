/*
 * Resets the zones that hold one player's or a group's buildings, at their request, and keeps
 * per-request YAML receipts on disk so that an interrupted run can be recognized after a restart.
 * Harmony patches on world load, stop, save preparation and save completion track a per-load
 * session id and the save numbers. A finished reset waits in AwaitingSave and gets a .saved file
 * only after a later world save with a high enough number succeeds. Public entry points build a
 * Job, and Start first replays earlier receipts and account markers. Only if none of them settles
 * the request does a scanner coroutine run. Finish always ends the job, releases the operation
 * token and answers every listener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZoneSavior
{
    public static class RebirthArchiveApi
    {
        /// <summary>
        /// A fresh random id for each world load. A receipt whose Session differs was written
        /// before the last load, so its zone changes count only if a confirmed save covers them.
        /// </summary>
        private static string session = "";

        /// <summary>
        /// True while a job holds the single active slot. Start clears nothing here; only Finish
        /// sets active back to null.
        /// </summary>
        internal static bool IsRunning => active != null;

        /// <summary>
        /// Added to failure replies when zones may already have changed or the outcome could not be
        /// established, so callers can tell an admin case from a plain refusal.
        /// </summary>
        private const string Pending = "PENDING_REVIEW: ";
        private static Job active;
        private static ZNet loadedWorld;
        /// <summary>
        /// Save number at world load. Confirmed uses it as the upper bound for a .saved value, so a
        /// receipt cannot claim a save newer than the one that was loaded.
        /// </summary>
        private static long loadedSave;
        /// <summary>
        /// Number of the last save that finished successfully. Complete derives MinimumSave from it
        /// under SaveLock.
        /// </summary>
        private static long lastCommittedSave;
        private static readonly object SaveLock = new object();
        /// <summary>
        /// Receipts waiting for a save. Path is the .saved file to create, Minimum is the lowest
        /// save number that covers the reset, and Revision is the number stamped at the last
        /// PrepareSave (0 until then).
        /// </summary>
        private static readonly List<(string Path, long Minimum, long Revision)> AwaitingSave = new List<(string Path, long Minimum, long Revision)>();

        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
        private static class WorldLoaded
        {
            /// <summary>
            /// Starts a new session and resets the save bookkeeping to the loaded save number, so
            /// receipts queued in an earlier load can never be confirmed by this world's saves.
            /// </summary>
            private static void Postfix(ZNet __instance)
            {
                loadedWorld = __instance;
                loadedSave = SaveSystem.GetSaveNumber();
                session = Guid.NewGuid().ToString("N");
                ResetSaveReceipts(loadedSave);
                if (ZNet.m_loadError)
                {
                    ZoneArchiveDeliveryQueue.CloseWorld();
                    return;
                }
                ZoneArchiveDeliveryQueue.OpenWorld(
                    __instance.GetWorldUID(), loadedSave, Path.Combine(ZoneSaviorPlugin.DataStorageFullPath, "Deliveries"));
            }
        }

        [HarmonyPatch(typeof(ZNet), "StopAll")]
        private static class WorldStopping
        {
            /// <summary>
            /// __state records whether the stopping ZNet is the tracked world, so the Postfix
            /// cleans up only for that instance. The active job is cancelled before StopAll runs.
            /// </summary>
            private static void Prefix(ZNet __instance, out bool __state)
            {
                __state = loadedWorld == __instance;
                if (!__state) return;
                loadedWorld = null;
                Shutdown();
            }

            private static void Postfix(bool __state)
            {
                if (!__state) return;
                ZoneArchiveTransfer.Shutdown();
                ZoneArchiveDeliveryQueue.CloseWorld();
                ResetSaveReceipts(0L);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        private static class WorldPrepared
        {
            /// <summary>
            /// Runs only for the tracked world. The upcoming save will carry the current save
            /// number plus one, so every waiting receipt is stamped with it. For example, save
            /// number 41 stamps revision 42.
            /// </summary>
            private static void Postfix(ZDOMan __instance)
            {
                if (loadedWorld == null || loadedWorld != ZNet.instance || __instance != ZDOMan.instance) return;
                long revision = SaveSystem.GetSaveNumber() + 1;
                PrepareRebirthReceipts(revision);
                ZoneArchiveDeliveryQueue.PrepareSave(revision);
            }
        }

        [HarmonyPatch(typeof(SaveSystem), "EndSave")]
        private static class WorldSaved
        {
            /// <summary>
            /// A failed write confirms nothing. Receipts stay queued until a later save succeeds.
            /// </summary>
            private static void Postfix(bool writeOK)
            {
                if (!writeOK) return;
                long saved = SaveSystem.GetSaveNumber();
                ConfirmRebirthReceipts(saved);
                ZoneArchiveDeliveryQueue.Saved(saved);
            }
        }

        /// <summary>
        /// State of one rebirth request, single or group, from validation to reply. Path is the
        /// receipt file, and marker is the account's pending.txt lock for the first applicant.
        /// </summary>
        internal sealed class Job
        {
            internal readonly ZNet Net;
            internal RebirthArchiveReceipt Receipt;
            internal readonly string Path;
            private readonly string marker;
            /// <summary>
            /// Operation token from ZoneBundleCommands, released in Finish.
            /// </summary>
            internal int Token;
            internal Coroutine Coroutine;
            internal bool Finished;
            internal bool Result;
            /// <summary>
            /// Set on the first zone change. After that, a failure is recorded as Partial and
            /// flagged for review.
            /// </summary>
            internal bool Mutating;
            /// <summary>
            /// When true, a failure reply gets the PENDING_REVIEW prefix because earlier records
            /// could not be resolved.
            /// </summary>
            internal bool Uncertain;
            /// <summary>
            /// Set only once replay shows the request may run afresh. Only then may Finish
            /// overwrite the receipt with Blocked or Partial; otherwise it writes an attempt log
            /// instead.
            /// </summary>
            internal bool WriteReport;
            internal readonly List<RebirthApplicant> Applicants;
            internal readonly string GroupKey;
            private readonly Func<bool> stillEligible;
            private readonly List<Action<bool, string>> callbacks = new List<Action<bool, string>>();

            /// <summary>
            /// Single-request constructor. The receipt lives at
            /// Diagnostics/Rebirth/&lt;world&gt;/&lt;steam&gt;/&lt;player&gt;_&lt;request&gt;.yml,
            /// and the account lock at pending.txt beside it.
            /// </summary>
            internal Job(ZNet net, string worldSession, long world, string steam, long player, string id, Action<bool, string> callback)
            {
                Net = net;
                Receipt = new RebirthArchiveReceipt { WorldUid = world, Session = worldSession, SteamId = steam, PlayerId = player, RequestId = id };
                string diagnostics = System.IO.Path.Combine(ZoneSaviorPlugin.DataStorageFullPath, "Diagnostics", "Rebirth", world.ToString(CultureInfo.InvariantCulture), steam);
                Path = System.IO.Path.Combine(diagnostics, FormattableString.Invariant($"{player}_{id}.yml"));
                marker = System.IO.Path.Combine(diagnostics, "pending.txt");
                callbacks.Add(callback);
                Applicants = new List<RebirthApplicant> { new RebirthApplicant { SteamId = steam, PlayerId = player, RequestId = id } };
            }

            internal void Listen(Action<bool, string> listener) { if (!callbacks.Contains(listener)) callbacks.Add(listener); }
            /// <summary>
            /// Each listener is called in turn. An exception from one is logged so the remaining
            /// listeners still get the reply.
            /// </summary>
            internal void Reply(bool ok, string reason) { foreach (var callback in callbacks) try { callback(ok, reason); } catch (Exception error) { ZoneSaviorPlugin.ZoneSaviorLogger.LogError(error); } }
            /// <summary>
            /// Throws unless this job is unfinished, the server is ready, and the world, session
            /// and world UID all still match the receipt. It also throws when the world cannot be
            /// saved, since a reset that cannot be saved must not run.
            /// </summary>
            internal void VerifyWorld()
            {
                if (Finished || !Ready() || Net != loadedWorld || Net != ZNet.instance || session != Receipt.Session || Net.GetWorldUID() != Receipt.WorldUid) throw new InvalidOperationException("환생 확인 중 월드가 바뀌었습니다.");
                if (ZNet.m_loadError || ZoneSystem.instance.SkipSaving() || !DungeonDB.instance || DungeonDB.instance.SkipSaving()) throw new InvalidOperationException("현재 월드는 안전하게 저장할 수 없습니다.");
            }

            /// <summary>
            /// Rewrites the whole receipt atomically, so after a crash the file holds the last
            /// recorded status and current zone.
            /// </summary>
            internal void Note(string state, string reason) {
                Receipt.Status = state;
                Receipt.Reason = reason;
                Receipt.UpdatedUtc = DateTime.UtcNow;
                ZoneSaviorFiles.WriteAllTextAtomic(Path, ZoneBundleSerialization.Serialize(Receipt));
            }

            internal void LogAttempt(string reason) { ZoneSaviorFiles.WriteAllTextAtomic(Path + ".attempt.log", string.Format("{0:O} {1}", DateTime.UtcNow, reason)); }
            /// <summary>
            /// A receipt counts as a settled success only if it is durable and every recorded zone
            /// was reset with none in progress. An empty run must carry no minimum save and no tag;
            /// a non-empty run needs both. A non-empty run from another session also needs a .saved
            /// value within [MinimumSave, loadedSave]. For example, MinimumSave 42 with loadedSave
            /// 45 accepts "42" to "45".
            /// </summary>
            private static bool Confirmed(RebirthArchiveReceipt receipt, string receiptPath)
            {
                if (!IsDurable(receipt, session, loadedSave)) return false;
                if (receipt.CurrentZone != null || receipt.Zones.Count != receipt.ResetZones.Count ||
                    !new HashSet<Vector2i>(receipt.Zones.Select(ZoneSaviorZones.ToVector2i))
                        .SetEquals(receipt.ResetZones.Select(ZoneSaviorZones.ToVector2i))) return false;
                if (receipt.Zones.Count == 0 && receipt.MinimumSave != 0) return false;
                if (receipt.Zones.Count == 0 && receipt.Tag.Length != 0) return false;
                if (receipt.Zones.Count > 0 && (receipt.MinimumSave <= 0 || string.IsNullOrEmpty(receipt.Tag))) return false;
                if (receipt.Zones.Count == 0 || receipt.Session == session) return true;
                return Exists(receiptPath + ".saved") && long.TryParse(File.ReadAllText(receiptPath + ".saved"), out var saved) && saved >= receipt.MinimumSave && saved <= loadedSave;
            }

            /// <summary>
            /// Uses GetAttributes rather than File.Exists, so access or IO errors propagate instead
            /// of being read as "absent".
            /// </summary>
            private static bool Exists(string path)
            {
                try { File.GetAttributes(path); return true; }
                catch (FileNotFoundException) { return false; }
                catch (DirectoryNotFoundException) { return false; }
            }

            /// <summary>
            /// Returns true when this exact request already completed and is confirmed; the stored
            /// receipt then becomes the result. Otherwise it first clears or rejects the account
            /// lock left by an earlier request. Uncertain stays true until the records are judged,
            /// so any throw before that is flagged for review.
            /// </summary>
            internal bool Replay()
            {
                Uncertain = true;
                if (Exists(marker))
                {
                    // A group lock is handled by CheckGroupMarker. It returns false only for a
                    // single-request lock, which is checked below.
                    if (!CheckGroupMarker(marker, Receipt.WorldUid, Receipt.SteamId, null))
                    {
                        string recorded = File.ReadAllText(marker).Trim();
                        // The lock must name a plain .yml file in the same directory, so it cannot
                        // point outside the account folder.
                        if (recorded != System.IO.Path.GetFileName(recorded) || !recorded.EndsWith(".yml", StringComparison.Ordinal))
                            throw new InvalidDataException("환생 잠금 기록이 손상되었습니다.");
                        string receiptPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(marker), recorded);
                        var previous = ZoneBundleSerialization.Deserialize<RebirthArchiveReceipt>(File.ReadAllText(receiptPath));
                        if (previous.SteamId != Receipt.SteamId || previous.WorldUid != Receipt.WorldUid ||
                            recorded != FormattableString.Invariant($"{previous.PlayerId}_{previous.RequestId}.yml") || !Confirmed(previous, receiptPath))
                            throw new InvalidOperationException("이전 환생 구역 기록을 관리자가 확인해야 합니다 (" + recorded + ").");
                        // An earlier request from this session that is not yet covered by a save
                        // blocks new work until a world save writes its .saved file.
                        if (receiptPath != Path && previous.Session == session && !Exists(receiptPath + ".saved"))
                            throw new InvalidOperationException("이전 환생의 월드 저장을 기다리는 중입니다.");
                        // The lock is released only once the earlier reset is saved.
                        if (Exists(receiptPath + ".saved")) File.Delete(marker);
                    }
                }
                if (Exists(Path))
                {
                    var previous = ZoneBundleSerialization.Deserialize<RebirthArchiveReceipt>(File.ReadAllText(Path));
                    if (previous.WorldUid != Receipt.WorldUid || previous.SteamId != Receipt.SteamId || previous.PlayerId != Receipt.PlayerId || previous.RequestId != Receipt.RequestId)
                        throw new InvalidDataException("환생 기록의 소유권을 확인할 수 없습니다.");
                    // Completed and confirmed: adopt the stored result without touching zones
                    // again.
                    if (previous.Status == "Completed" && Confirmed(previous, Path)) { Receipt = previous; Result = true; return true; }
                    // Any status other than Checking or Blocked means zones may have been touched.
                    // Only Checking falls through to a fresh run.
                    if (previous.Status != "Checking" && previous.Status != "Blocked") throw new InvalidOperationException("환생 구역 저장·초기화 기록을 관리자가 확인해야 합니다.");
                    // Blocked means nothing changed, so the stored reason is returned without a
                    // review flag.
                    if (previous.Status == "Blocked") { Uncertain = false; throw new InvalidOperationException(previous.Reason); }
                }
                Uncertain = false;
                WriteReport = true;
                return false;
            }

            /// <summary>
            /// The account lock is written before the first zone is touched, so a crash mid-reset
            /// leaves a lock that later requests must resolve. The current zone is then written to
            /// the receipt before the bundle store marks the reset as started.
            /// </summary>
            internal void BeforeMutation(Vector2i zone)
            {
                if (!Mutating)
                {
                    if (GroupKey == null) ZoneSaviorFiles.WriteAllTextAtomic(marker, System.IO.Path.GetFileName(Path));
                    else MarkGroupPending();
                    Mutating = true;
                }
                Receipt.CurrentZone = ZoneSaviorZones.ToModel(zone);
                Note("Resetting", "");
                ZoneBundleStore.MarkResetStarted(Receipt.Tag, zone);
            }

            /// <summary>
            /// The world is checked again before success is recorded. With zone changes,
            /// MinimumSave is the next save after the last committed one. For example,
            /// lastCommittedSave 41 gives 42, and the entry waits for a save stamped 42. Holding
            /// SaveLock keeps a concurrent save confirmation from slipping between reading the
            /// number and queueing the entry.
            /// </summary>
            internal void Complete()
            {
                VerifyWorld();
                if (Mutating)
                {
                    lock (SaveLock)
                    {
                        Receipt.MinimumSave = lastCommittedSave + 1;
                        Note("Completed", $"구역 {Receipt.ResetZones.Count}개를 저장하고 초기화했습니다.");
                        AwaitingSave.Add((Path + ".saved", Receipt.MinimumSave, 0));
                    }
                    ZoneArchiveDeliveryQueue.Enroll(Receipt.Tag, true);
                }
                else Note("Completed", "이 Steam 계정의 건축물이 있는 구역이 없습니다.");
                Result = true;
            }

            /// <summary>
            /// Group constructor. It reuses the single constructor with members[0] for the receipt
            /// identity and lock path, then swaps Path for the group file named by the hash of the
            /// whole roster.
            /// </summary>
            internal Job(ZNet net, string worldSession, long world, List<RebirthApplicant> members, Func<bool> eligibility, Action<bool, string> callback)
                : this(net, worldSession, world, members[0].SteamId, members[0].PlayerId, members[0].RequestId, callback)
            {
                Applicants = members;
                stillEligible = eligibility;
                GroupKey = GroupId(members);
                Path = GroupPath(world, GroupKey);
                Receipt.Members = members;
            }
            internal void VerifyApplicants() { foreach (var member in Applicants) VerifyIdentity(member.PlayerId, member.SteamId); }
            /// <summary>
            /// For groups, re-asks the caller whether consent and online state still hold. Single
            /// jobs have no check and always pass.
            /// </summary>
            internal void CommitConsent() { if (stillEligible != null && !stillEligible()) throw new InvalidOperationException("공동 환생 동의, 접속 상태 또는 캐릭터 조건이 바뀌었습니다."); }
            internal bool HasMember(RebirthApplicant member) { return Applicants.Any(m => Matches(m, member)); }
            private static bool Matches(RebirthApplicant a, RebirthApplicant b) { return a.PlayerId == b.PlayerId && a.SteamId == b.SteamId && a.RequestId == b.RequestId; }
            /// <summary>
            /// Loads a group receipt and rejects it unless its roster is canonical and unique,
            /// hashes back to the same key, and includes the receipt's own identity. An edited
            /// roster therefore fails.
            /// </summary>
            private static RebirthArchiveReceipt ReadGroup(long world, string key)
            {
                var receipt = ZoneBundleSerialization.Deserialize<RebirthArchiveReceipt>(File.ReadAllText(GroupPath(world, key)));
                if (receipt.WorldUid != world || receipt.Members == null || !UniqueApplicants(receipt.Members) || GroupId(receipt.Members) != key ||
                    !receipt.Members.Any(m => m.PlayerId == receipt.PlayerId && m.RequestId == receipt.RequestId && m.SteamId == receipt.SteamId))
                    throw new InvalidDataException("공동 환생 기록과 참여자 명단이 일치하지 않습니다.");
                return receipt;
            }

            /// <summary>
            /// Returns false for a lock that is not a group lock. For a group lock: returns true
            /// when it belongs to sameKey (the lock is kept); returns true after deleting the lock
            /// when the other group either never reset anything or is confirmed and saved;
            /// otherwise throws. Only 12 characters of the key appear in messages.
            /// </summary>
            private static bool CheckGroupMarker(string markerPath, long world, string steam, string sameKey)
            {
                string recorded = File.ReadAllText(markerPath).Trim();
                if (!recorded.StartsWith("group:", StringComparison.Ordinal)) return false;
                string key = recorded.Substring(6);
                var group = ReadGroup(world, key);
                string path = GroupPath(world, key);
                if (!group.Members.Any(m => m.SteamId == steam)) throw new InvalidDataException("구역 잠금 소유권을 확인할 수 없습니다.");
                if (key == sameKey) return true;
                if (BeforeGroupReset(group) || (Confirmed(group, path) && (group.Zones.Count == 0 || Exists(path + ".saved"))))
                {
                    File.Delete(markerPath);
                    return true;
                }
                throw new InvalidOperationException("이전 공동 환생의 월드 저장·초기화 기록을 확인해야 합니다 (" + key.Substring(0, 12) + ").");
            }

            /// <summary>
            /// Looks for a group this exact request belongs to: first through the member's .group
            /// link, then through the account lock. Returns false when there is none, so the caller
            /// can treat the request as single.
            /// </summary>
            internal bool ReplayMember()
            {
                long world = Receipt.WorldUid;
                var member = Applicants[0];
                string link = MemberPath(world, member) + ".group";
                string key = null;
                if (Exists(link)) key = File.ReadAllText(link).Trim();
                else if (Exists(marker))
                {
                    string recorded = File.ReadAllText(marker).Trim();
                    if (recorded.StartsWith("group:", StringComparison.Ordinal))
                    {
                        var existing = ReadGroup(world, recorded.Substring(6));
                        if (existing.Members.Any(m => Matches(m, member))) key = recorded.Substring(6);
                    }
                }
                if (key == null) return false;
                Uncertain = true;
                var record = ReadGroup(world, key);
                if (!record.Members.Any(m => Matches(m, member))) throw new InvalidDataException("해당 캐릭터의 공동 환생 신청을 확인할 수 없습니다.");
                return ReplayRecordedGroup(record, key);
            }

            /// <summary>
            /// Used by RecoverGroup to resume a group from its roster. Every member's records must
            /// agree with the group: no standalone receipt for the same request, and no link to
            /// another group or to a missing group receipt. Without a group receipt, any account
            /// lock must belong to some other request. The method either adopts a confirmed group
            /// result or throws.
            /// </summary>
            internal void RecoverApplicants()
            {
                long world = Receipt.WorldUid;
                string key = GroupKey;
                bool existing = Exists(Path);
                foreach (var member in Applicants)
                {
                    string memberPath = MemberPath(world, member);
                    if (Exists(memberPath) || (Exists(memberPath + ".group") && (!existing || File.ReadAllText(memberPath + ".group").Trim() != key)))
                        throw new InvalidDataException("참여자의 환생 기록과 공동 환생 원본이 일치하지 않습니다.");
                    string account = AccountMarker(world, member.SteamId);
                    if (!existing && Exists(account))
                    {
                        string recorded = File.ReadAllText(account).Trim();
                        // A lock naming this group or this member's own receipt, while the group
                        // receipt is missing, means the original record is lost.
                        if (recorded == "group:" + key || recorded == System.IO.Path.GetFileName(memberPath))
                            throw new InvalidDataException("진행 중인 환생의 원본 기록을 찾을 수 없습니다.");
                        if (recorded.StartsWith("group:", StringComparison.Ordinal))
                        {
                            var receipt = ReadGroup(world, recorded.Substring(6));
                            if (!receipt.Members.Any(m => m.SteamId == member.SteamId) || receipt.Members.Any(m => Matches(m, member)))
                                throw new InvalidDataException("이전 공동 환생 잠금의 참여자를 확인할 수 없습니다.");
                        }
                        else
                        {
                            if (!recorded.EndsWith(".yml", StringComparison.Ordinal) || recorded != System.IO.Path.GetFileName(recorded))
                                throw new InvalidDataException("이전 환생 잠금 기록을 확인할 수 없습니다.");
                            var receipt = ZoneBundleSerialization.Deserialize<RebirthArchiveReceipt>(File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(memberPath), recorded)));
                            if (receipt.WorldUid != world || receipt.SteamId != member.SteamId ||
                                recorded != FormattableString.Invariant($"{receipt.PlayerId}_{receipt.RequestId}.yml"))
                                throw new InvalidDataException("이전 환생 잠금의 소유권을 확인할 수 없습니다.");
                        }
                    }
                }
                // The return value is not needed here: ReplayRecordedGroup either confirms and
                // sets Result, or throws.
                if (existing)
                {
                    ReplayRecordedGroup(ReadGroup(world, key), key);
                    return;
                }
                // A .saved file without its receipt means a reset happened but its record is gone,
                // which needs review. With neither file, nothing was reset and the members may
                // simply apply again.
                if (Exists(Path + ".saved")) throw new InvalidDataException("저장된 공동 환생의 원본 기록을 찾을 수 없습니다.");
                Uncertain = false;
                throw new InvalidOperationException("서버가 구역을 초기화하기 전에 공동 환생이 중단되었습니다. 다시 신청하세요.");
            }

            private bool ReplayRecordedGroup(RebirthArchiveReceipt record, string key)
            {
                if (Confirmed(record, GroupPath(record.WorldUid, key))) { Receipt = record; Result = true; return true; }
                if (BeforeGroupReset(record)) { Uncertain = false; throw new InvalidOperationException(string.IsNullOrEmpty(record.Reason) ? "구역을 초기화하기 전에 공동 환생이 중단되었습니다. 다시 신청하세요." : record.Reason); }
                throw new InvalidOperationException("공동 환생 구역 저장·초기화 결과를 관리자가 확인해야 합니다 (" + key.Substring(0, 12) + ").");
            }

            /// <summary>
            /// True only when the group receipt shows no zone in progress, no reset zone and no
            /// minimum save, meaning no zone was touched.
            /// </summary>
            private static bool BeforeGroupReset(RebirthArchiveReceipt record)
            {
                return (record.Status == "Checking" || record.Status == "Blocked") && record.CurrentZone == null &&
                    record.ResetZones.Count == 0 && record.MinimumSave == 0;
            }

            /// <summary>
            /// Single jobs first check whether the request was part of a group, then fall back to
            /// Replay. For groups, every member's link and account lock must agree with this
            /// roster. A member's single-request lock is judged by replaying a throwaway Job for
            /// that member, whose own receipt path was just shown to be absent. Returns true only
            /// for an already confirmed group.
            /// </summary>
            internal bool ReplayApplicants()
            {
                Uncertain = true;
                if (GroupKey == null) return ReplayMember() || Replay();
                long world = Receipt.WorldUid;
                bool any = false;
                foreach (var member in Applicants)
                {
                    string memberPath = MemberPath(world, member), account = AccountMarker(world, member.SteamId);
                    if (Exists(memberPath)) throw new InvalidDataException("이 환생 신청은 이미 단독 요청에 사용되었습니다.");
                    if (Exists(memberPath + ".group"))
                    {
                        any = true;
                        if (File.ReadAllText(memberPath + ".group").Trim() != GroupKey) throw new InvalidDataException("동일한 환생 신청이 다른 그룹에 등록되어 있습니다.");
                    }
                    if (Exists(account) && !CheckGroupMarker(account, world, member.SteamId, GroupKey))
                    {
                        var previous = new Job(Net, session, world, member.SteamId, member.PlayerId, member.RequestId, (_, _) => { });
                        previous.Replay();
                    }
                }
                if (Exists(Path)) return ReplayRecordedGroup(ReadGroup(world, GroupKey), GroupKey);
                // Links exist but the group receipt does not, so the group cannot be judged
                // automatically.
                if (any) throw new InvalidDataException("신청자 연결 기록에 해당하는 공동 환생 원본 기록이 없습니다.");
                Uncertain = false;
                WriteReport = true;
                return false;
            }

            /// <summary>
            /// Writes each member's .group link. Start calls this after the group receipt is
            /// written, so a link normally has a receipt to point to.
            /// </summary>
            internal void BindApplicants()
            {
                if (GroupKey == null) return;
                foreach (var member in Applicants) ZoneSaviorFiles.WriteAllTextAtomic(MemberPath(Receipt.WorldUid, member) + ".group", GroupKey);
            }

            private void MarkGroupPending()
            {
                foreach (var member in Applicants) ZoneSaviorFiles.WriteAllTextAtomic(AccountMarker(Receipt.WorldUid, member.SteamId), "group:" + GroupKey);
            }
        }

        /// <summary>
        /// Single-player entry point. Bad input or an unready server replies false at once, without
        /// starting a job. The request id is normalized to lowercase "N" form so file names are
        /// stable.
        /// </summary>
        public static void Request(string requestId, long playerId, string steamId, Action<bool, string> completed)
        {
            if (completed == null) throw new ArgumentNullException(nameof(completed));
            if (!Guid.TryParseExact(requestId, "N", out var request) || playerId == 0 || !TrySteamId(steamId, out var steam) || !Ready())
            {
                completed(false, "ZoneSavior 서버 또는 환생 요청 정보를 확인할 수 없습니다.");
                return;
            }
            string normalized = request.ToString("N");
            Start(new Job(ZNet.instance, session, ZNet.instance.GetWorldUID(), steam, playerId, normalized, completed), completed);
        }

        /// <summary>
        /// Joins a running job with the same receipt path instead of starting twice; a different
        /// roster for the same path is an error. A new job takes the operation token and becomes
        /// active before replay. A replayed success finishes at once. Otherwise the receipt is
        /// written as Checking, the links are bound, and the scanner coroutine runs, with any error
        /// routed to Finish.
        /// </summary>
        private static void Start(Job job, Action<bool, string> completed)
        {
            try
            {
                job.VerifyApplicants();
                if (!ReferenceEquals(job.Net, loadedWorld) || string.IsNullOrEmpty(session))
                    throw new InvalidOperationException("ZoneSavior가 현재 월드의 로드를 확인하지 못했습니다.");
                if (active != null && active.Path == job.Path)
                {
                    if (active.GroupKey != job.GroupKey)
                    {
                        job.Uncertain = true;
                        throw new InvalidDataException("진행 중인 공동 환생의 명단이 일치하지 않습니다.");
                    }
                    active.Listen(completed);
                    return;
                }
                if (!ZoneBundleCommands.TryBeginOperation("rebirth archive", out int token, out string denied)) throw new InvalidOperationException(denied);
                job.Token = token;
                active = job;
                if (job.ReplayApplicants()) { Finish(job, null); return; }
                job.Note("Checking", "");
                job.BindApplicants();
                job.Coroutine = ZoneSaviorPlugin.Instance.StartCoroutine(ZoneSaviorCoroutines.RunSafely(
                    AutoArchiveScanner.RunRebirth(job), error => Finish(job, error)));
            }
            catch (Exception error) { Finish(job, error); }
        }

        /// <summary>
        /// Durable means Completed and either no zones changed, the receipt is from this session,
        /// or the save number has reached MinimumSave. For example, MinimumSave 42 is durable at 42
        /// but not at 41.
        /// </summary>
        internal static bool IsDurable(RebirthArchiveReceipt receipt, string currentSession, long committedSave)
        {
            return receipt.Status == "Completed" && (receipt.Zones.Count == 0 || receipt.Session == currentSession ||
                (receipt.MinimumSave > 0 && committedSave >= receipt.MinimumSave));
        }

        /// <summary>
        /// Runs at most once per job. On failure it records Partial or Blocked only when
        /// WriteReport allows overwriting the receipt, and otherwise only an attempt log. A
        /// diagnostic write error is appended to the reason rather than thrown. The active slot and
        /// token are released before listeners are told. A success with no zones replies
        /// "NO_ZONE_CHANGES"; any other success replies with the receipt's reason.
        /// </summary>
        private static void Finish(Job job, Exception error)
        {
            if (job.Finished) return;
            job.Finished = true;
            bool ok = error == null && job.Result;
            string reason = error?.Message ?? job.Receipt.Reason;
            if (!ok && string.IsNullOrEmpty(reason)) reason = "환생 구역 처리가 중단되었습니다.";
            try
            {
                if (!ok && job.WriteReport) job.Note(job.Mutating ? "Partial" : "Blocked", reason);
                else if (!ok && !job.WriteReport) job.LogAttempt(reason);
            }
            catch (Exception note) { reason += " | ZoneSavior 진단 기록 실패: " + note.Message; }
            if (!ok)
            {
                ZoneSaviorPlugin.ZoneSaviorLogger.LogWarning($"Rebirth {job.Receipt.RequestId}: {reason}");
                if (job.Mutating || job.Uncertain) { if (!reason.StartsWith(Pending, StringComparison.Ordinal)) reason = Pending + reason; }
            }
            if (ReferenceEquals(job, active)) active = null;
            ZoneBundleCommands.EndOperation(job.Token);
            job.Reply(ok, ok && job.Receipt.Zones.Count == 0 ? "NO_ZONE_CHANGES" : reason);
        }

        /// <summary>
        /// Stops the running coroutine and fails the job as cancelled. Because Mutating or
        /// Uncertain may be set, the reply can carry the review prefix.
        /// </summary>
        internal static void Shutdown()
        {
            var job = active;
            if (job == null) return;
            if (job.Coroutine != null) ZoneSaviorPlugin.Instance.StopCoroutine(job.Coroutine);
            Finish(job, new OperationCanceledException("월드 또는 ZoneSavior가 종료되었습니다."));
        }

        /// <summary>
        /// Removes each patch explicitly, then drops world tracking so no queued receipt can be
        /// confirmed afterwards.
        /// </summary>
        internal static void Unpatch(Harmony harmony)
        {
            harmony.Unpatch(AccessTools.DeclaredMethod(typeof(ZNet), "ServerLoadWorld"), AccessTools.DeclaredMethod(typeof(WorldLoaded), "Postfix"));
            harmony.Unpatch(AccessTools.DeclaredMethod(typeof(ZNet), "StopAll"), AccessTools.DeclaredMethod(typeof(WorldStopping), "Prefix"));
            harmony.Unpatch(AccessTools.DeclaredMethod(typeof(ZNet), "StopAll"), AccessTools.DeclaredMethod(typeof(WorldStopping), "Postfix"));
            harmony.Unpatch(AccessTools.DeclaredMethod(typeof(SaveSystem), "EndSave"), AccessTools.DeclaredMethod(typeof(WorldSaved), "Postfix"));
            harmony.Unpatch(AccessTools.DeclaredMethod(typeof(ZDOMan), "PrepareSave"), AccessTools.DeclaredMethod(typeof(WorldPrepared), "Postfix"));
            ZoneArchiveDeliveryQueue.CloseWorld();
            loadedWorld = null;
            ResetSaveReceipts(0);
        }

        private static bool Ready()
        {
            return ZNet.instance && ZNet.instance.IsServer() && ZDOMan.instance != null && ZoneSystem.instance && ZNetScene.instance;
        }

        /// <summary>
        /// Accepts an optional case-insensitive "steam:" prefix and surrounding spaces, then
        /// requires exactly 17 ASCII digits. For example, " steam:" followed by 17 digits becomes
        /// the bare 17 digits.
        /// </summary>
        private static bool TrySteamId(string text, out string value)
        {
            value = (text ?? "").Trim();
            if (value.StartsWith("steam:", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
            return value.Length == 17 && value.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Every ready peer whose player id matches must be a Steamworks connection whose platform
        /// id equals "steam:"+steam. The id falls back to the character object's stored player id
        /// when m_playerID is 0. On a hosted, non-dedicated server the local player is checked the
        /// same way. Throws when no matching connection is found.
        /// </summary>
        internal static void VerifyIdentity(long id, string steam)
        {
            bool found = false;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                long peerId = peer.m_playerID;
                if (peerId == 0 && !peer.m_characterID.IsNone()) peerId = ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
                if (peerId != id) continue;
                if (ZNet.m_onlineBackend != OnlineBackendType.Steamworks || !(peer.m_socket is ZSteamSocket)) throw new InvalidOperationException("서버에서 Steam으로 인증된 접속을 확인할 수 없습니다.");
                if (!ZonePlayerIdentity.ResolvePeerPlatformId(peer, id).Equals("steam:" + steam, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("접속 계정과 건축자 ID가 일치하지 않습니다.");
                found = true;
            }
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == id)
            {
                if (!ZonePlayerIdentity.ResolveLocalPlatformId(id).Equals("steam:" + steam, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("호스트의 Steam 계정을 확인할 수 없습니다.");
                found = true;
            }
            if (!found) throw new InvalidOperationException("접속 중인 캐릭터의 Steam 계정을 확인할 수 없습니다.");
        }
        private static void ResetSaveReceipts(long revision)
        {
            lock (SaveLock) { AwaitingSave.Clear(); lastCommittedSave = revision; }
        }

        /// <summary>
        /// Stamps every waiting receipt with the save number that is about to be written. Entries
        /// added after this call keep their old stamp and wait for the next save.
        /// </summary>
        private static void PrepareRebirthReceipts(long revision)
        {
            lock (SaveLock)
                for (int i = 0; i < AwaitingSave.Count; i++)
                {
                    var receipt = AwaitingSave[i];
                    AwaitingSave[i] = (receipt.Path, receipt.Minimum, revision);
                }
        }

        /// <summary>
        /// Records the finished save, then writes .saved files for entries stamped with exactly
        /// this number and at least their minimum. Iterating backwards keeps RemoveAt from skipping
        /// items. A failed write leaves the entry queued to be stamped again at the next
        /// PrepareSave.
        /// </summary>
        private static void ConfirmRebirthReceipts(long saved)
        {
            lock (SaveLock)
            {
                lastCommittedSave = saved;
                for (int i = AwaitingSave.Count - 1; i >= 0; i--)
                {
                    var receipt = AwaitingSave[i];
                    if (receipt.Revision != saved || saved < receipt.Minimum) continue;
                    try { ZoneSaviorFiles.WriteAllTextAtomic(receipt.Path, saved.ToString(CultureInfo.InvariantCulture)); AwaitingSave.RemoveAt(i); }
                    catch (Exception error) { ZoneSaviorPlugin.ZoneSaviorLogger.LogError("Rebirth save receipt: " + error.Message); }
                }
            }
        }

        public static bool CanStartGroup()
        {
            return Ready() && ReferenceEquals(loadedWorld, ZNet.instance) && !ZoneBundleCommands.IsOperationActive;
        }

        public static string[] GetRebirthPartners(long playerId, string steamId)
        {
            return GetRebirthPartnersWithDetails(playerId, steamId, null);
        }

        /// <summary>
        /// Requires the requester to be online under the given Steam account. onBlockingOwner may
        /// be null, as the plain overload passes.
        /// </summary>
        public static string[] GetRebirthPartnersWithDetails(long playerId, string steamId, Action<int, int, long, string> onBlockingOwner)
        {
            if (!Ready() || !ReferenceEquals(loadedWorld, ZNet.instance) || playerId == 0 || !TrySteamId(steamId, out string steam))
                throw new InvalidOperationException("환생할 캐릭터와 월드를 확인할 수 없습니다.");
            VerifyIdentity(playerId, steam);
            return AutoArchiveScanner.RebirthPartners(new RebirthApplicant { PlayerId = playerId, SteamId = steam }, onBlockingOwner);
        }

        /// <summary>
        /// Best effort: invalid input returns silently, and a write failure is only logged. The
        /// note is stored as an attempt log beside where the member's receipt would be.
        /// </summary>
        public static void RecordRebirthRefusal(string requestId, long playerId, string steamId, string reason)
        {
            if (!Ready() || !ReferenceEquals(loadedWorld, ZNet.instance) || !Guid.TryParseExact(requestId, "N", out var request) ||
                playerId == 0 || !TrySteamId(steamId, out string steam) || string.IsNullOrWhiteSpace(reason)) return;
            var member = new RebirthApplicant { PlayerId = playerId, SteamId = steam, RequestId = request.ToString("N") };
            string recordPath = MemberPath(ZNet.instance.GetWorldUID(), member) + ".attempt.log";
            try { ZoneSaviorFiles.WriteAllTextAtomic(recordPath, string.Format("{0:O} {1}", DateTime.UtcNow, reason)); }
            catch (Exception error) { ZoneSaviorPlugin.ZoneSaviorLogger.LogWarning("Rebirth refusal diagnostic: " + error.Message); }
        }

        /// <summary>
        /// Group entry point. stillEligible is required because CommitConsent depends on it. Roster
        /// errors reply directly without starting a job.
        /// </summary>
        public static void RequestGroup(string[] requestIds, long[] playerIds, string[] steamIds, Func<bool> stillEligible, Action<bool, string> completed)
        {
            if (completed == null) throw new ArgumentNullException(nameof(completed));
            if (!Ready() || stillEligible == null) { completed(false, "환생 참여자 또는 서버 정보를 확인할 수 없습니다."); return; }
            List<RebirthApplicant> members;
            try { members = ParseApplicants(requestIds, playerIds, steamIds); }
            catch (InvalidDataException error) { completed(false, error.Message); return; }
            Start(new Job(ZNet.instance, session, ZNet.instance.GetWorldUID(), members, stillEligible, completed), completed);
        }

        /// <summary>
        /// The three arrays are parallel and must be the same non-zero length. Sorting by Steam id
        /// makes members[0], and thus the receipt identity and lock path, independent of the input
        /// order.
        /// </summary>
        private static List<RebirthApplicant> ParseApplicants(string[] requestIds, long[] playerIds, string[] steamIds)
        {
            if (requestIds == null || playerIds == null || steamIds == null || requestIds.Length == 0 ||
                requestIds.Length != playerIds.Length || requestIds.Length != steamIds.Length) throw new InvalidDataException("환생 참여자 명단을 확인할 수 없습니다.");
            var members = new List<RebirthApplicant>(requestIds.Length);
            for (int i = 0; i < requestIds.Length; i++)
            {
                if (!Guid.TryParseExact(requestIds[i], "N", out var request) || playerIds[i] == 0 || !TrySteamId(steamIds[i], out string steam))
                    throw new InvalidDataException("공동 환생 신청 정보가 잘못되었습니다.");
                members.Add(new RebirthApplicant { PlayerId = playerIds[i], SteamId = steam, RequestId = request.ToString("N") });
            }
            if (!UniqueApplicants(members)) throw new InvalidDataException("한 계정 또는 캐릭터가 공동 환생 명단에 중복되어 있습니다.");
            members.Sort((a, b) => string.CompareOrdinal(a.SteamId, b.SteamId));
            return members;
        }

        /// <summary>
        /// Lets one listed member recover a group's outcome. The requester must be online and in
        /// the roster. A running job containing the requester is joined if its roster matches.
        /// Errors before the job exists reply with the review prefix directly; later errors go
        /// through Finish.
        /// </summary>
        public static void RecoverGroup(string[] requestIds, long[] playerIds, string[] steamIds, long requesterPlayerId, Action<bool, string> completed)
        {
            if (completed == null) throw new ArgumentNullException(nameof(completed));
            Job record = null;
            try
            {
                if (!Ready() || !ReferenceEquals(loadedWorld, ZNet.instance) || string.IsNullOrEmpty(session)) throw new InvalidOperationException("공동 환생 기록을 확인할 월드가 준비되지 않았습니다.");
                var parsed = ParseApplicants(requestIds, playerIds, steamIds);
                var applicant = parsed.Find(m => m.PlayerId == requesterPlayerId) ?? throw new InvalidDataException("이 캐릭터는 공동 환생 기록의 참여자가 아닙니다.");
                VerifyIdentity(applicant.PlayerId, applicant.SteamId);
                record = new Job(ZNet.instance, session, ZNet.instance.GetWorldUID(), parsed, null, completed) { Uncertain = true };
                if (active != null && active.HasMember(applicant))
                {
                    if (active.GroupKey != record.GroupKey) throw new InvalidDataException("진행 중인 환생의 명단이 다릅니다.");
                    active.Listen(completed);
                    return;
                }
                record.RecoverApplicants();
            }
            catch (Exception error)
            {
                if (record == null) completed(false, Pending + error.Message);
                else Finish(record, error);
                return;
            }
            Finish(record, null);
        }

        /// <summary>
        /// Returns false when the input is invalid or the request belongs to no group, so the
        /// caller may handle it another way. Returns true when the request was handled: it joined
        /// the running group, replayed a confirmed group, or failed with a reply already sent.
        /// </summary>
        public static bool TryReplayGroup(string requestId, long playerId, string steamId, Action<bool, string> completed)
        {
            if (completed == null) throw new ArgumentNullException(nameof(completed));
            if (!Ready() || !ReferenceEquals(loadedWorld, ZNet.instance) || playerId == 0 || !Guid.TryParseExact(requestId, "N", out var request) || !TrySteamId(steamId, out string steam)) return false;
            var job = new Job(ZNet.instance, session, ZNet.instance.GetWorldUID(), steam, playerId, request.ToString("N"), completed);
            try
            {
                job.Uncertain = true;
                job.VerifyApplicants();
                if (active?.GroupKey != null && active.HasMember(job.Applicants[0])) { active.Listen(completed); return true; }
                if (!job.ReplayMember()) return false;
            }
            catch (Exception error) { Finish(job, error); return true; }
            Finish(job, null);
            return true;
        }

        /// <summary>
        /// True only for a non-empty roster in canonical form: bare 17-digit Steam ids and
        /// lowercase "N" request ids, with no Steam id, player id or request id repeated. Records
        /// written by other means are rejected.
        /// </summary>
        private static bool UniqueApplicants(List<RebirthApplicant> members)
        {
            return members.Count > 0 && members.All(m => m != null && m.PlayerId != 0 && TrySteamId(m.SteamId, out var sanitized) &&
                sanitized == m.SteamId && Guid.TryParseExact(m.RequestId, "N", out var request) && request.ToString("N") == m.RequestId) &&
                members.Select(m => m.SteamId).Distinct().Count() == members.Count &&
                members.Select(m => m.PlayerId).Distinct().Count() == members.Count &&
                members.Select(m => m.RequestId).Distinct().Count() == members.Count;
        }

        /// <summary>
        /// Hashes one "steam/player/request" line per member, sorted ordinally, with SHA-256 into
        /// 64 lowercase hex characters. The same roster in any order gives the same key.
        /// </summary>
        private static string GroupId(List<RebirthApplicant> members)
        {
            string canonical = string.Join("\n", members.OrderBy(m => m.SteamId, StringComparer.Ordinal)
                .Select(m => FormattableString.Invariant($"{m.SteamId}/{m.PlayerId}/{m.RequestId}")));
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
        }

        private static string WorldDirectory(long world) { return System.IO.Path.Combine(ZoneSaviorPlugin.DataStorageFullPath, "Diagnostics", "Rebirth", world.ToString(CultureInfo.InvariantCulture)); }
        private static string MemberPath(long world, RebirthApplicant member) { return System.IO.Path.Combine(WorldDirectory(world), member.SteamId, FormattableString.Invariant($"{member.PlayerId}_{member.RequestId}.yml")); }
        private static string AccountMarker(long world, string steam) { return System.IO.Path.Combine(WorldDirectory(world), steam, "pending.txt"); }
        /// <summary>
        /// Rejects anything but 64 lowercase hex characters before building a path. The file name
        /// uses the first 32 characters of the key.
        /// </summary>
        private static string GroupPath(long world, string key)
        {
            if (key.Length != 64 || key.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) throw new InvalidDataException("공동 환생 기록의 식별자가 잘못되었습니다.");
            return System.IO.Path.Combine(WorldDirectory(world), "Groups", key.Substring(0, 32) + ".yml");
        }
    }
}
