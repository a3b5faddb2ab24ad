// A server world in the stand-in host with the plug-in started, as the game and BepInEx run it.
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;
using Xunit;
using ZoneSavior;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZoneSavior.Tests
{
    /// <summary>
    /// Each instance creates a plug-in component and loads a server world; Dispose stops networking
    /// and destroys the plug-in. Tests reach the world through shared instance fields such as
    /// ZDOMan.instance, so parallel test runs are turned off for the assembly.
    /// </summary>
    internal sealed class TestWorld : IDisposable
    {
        public const string SteamA = "76561197960287930";
        public const string SteamB = "76561197960287931";
        public const string SteamC = "76561197960287932";
        public const long PlayerA = 1001, PlayerB = 1002;
        /// <summary>
        /// A random world uid per TestWorld keeps its diagnostics and delivery folders, which are
        /// keyed by uid, apart from other tests; Load keeps the same uid.
        /// </summary>
        public readonly long Uid = Random.Shared.NextInt64(1, long.MaxValue);
        public readonly List<(bool Ok, string Reason)> Replies = new List<(bool Ok, string Reason)>();
        public readonly ZoneSaviorPlugin Plugin;
        public ZNet Net;

        /// <summary>
        /// One temporary save data path per test run, set before any world is created.
        /// </summary>
        static TestWorld() { Utils.SaveDataPath = Path.Combine(Path.GetTempPath(), "zonesavior-tests-" + Guid.NewGuid().ToString("N")); }

        public TestWorld(bool dedicated = true)
        {
            Plugin = new GameObject().AddComponent<ZoneSaviorPlugin>();
            SaveSystem.SetSaveNumber(1);
            Load(dedicated);
        }

        /// <summary>
        /// A new world load of the same world from the last save, as after a restart.
        /// </summary>
        public void Load(bool dedicated = true)
        {
            // The previous network is stopped before new ZNet, ZoneSystem, DungeonDB and ZNetScene
            // instances replace the old ones and the world is loaded again.
            Net?.StopAll();
            Net = new ZNet(true, dedicated, Uid, "test");
            new ZoneSystem();
            new DungeonDB();
            new ZNetScene();
            Net.ServerLoadWorld();
        }

        public void Connect(long player, string steam) =>
            Net.AddPeer(new ZNetPeer(new ZSteamSocket(new CSteamID(ulong.Parse(steam))), player));

        public ZDO Build(long player, float x, float z)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z));
            zdo.Set(ZDOVars.s_creator, player);
            // The piece's sector is marked generated, so rebirth sees it as a generated zone to
            // reset.
            ZoneSystem.instance.m_generatedZones.Add(zdo.GetSector());
            return zdo;
        }

        public int ObjectsIn(int x, int z) =>
            System.Linq.Enumerable.Count(ZDOMan.instance.m_objectsByID.Values, zdo => zdo.GetSector().Equals(new Vector2i(x, z)));

        /// <summary>
        /// Each frame advances 0.1 seconds; five frames are enough for the single requests in these
        /// tests to answer.
        /// </summary>
        public void Step(int frames = 5) { for (int i = 0; i < frames; i++) Frame.Step(0.1f); }

        public void Save(bool writeOK = true)
        {
            ZDOMan.instance.PrepareSave();
            // writeOK false acts as a save whose write failed.
            SaveSystem.EndSave(writeOK);
        }

        public Action<bool, string> Listener => (ok, reason) => Replies.Add((ok, reason));

        /// <summary>
        /// A single request, run until it has answered.
        /// </summary>
        public (bool Ok, string Reason) Rebirth(long player, string steam, string id)
        {
            RebirthArchiveApi.Request(id, player, steam, Listener);
            Step();
            // The newest reply is taken as this request's answer.
            return Replies[^1];
        }

        public string AccountDirectory(string steam) =>
            Path.Combine(ZoneSaviorPlugin.DataStorageFullPath, "Diagnostics", "Rebirth", Uid.ToString(), steam);

        /// <summary>
        /// The receipt file is named "&lt;player&gt;_&lt;id&gt;.yml" in the account directory.
        /// </summary>
        public RebirthArchiveReceipt Receipt(string steam, long player, string id) =>
            ZoneBundleSerialization.Deserialize<RebirthArchiveReceipt>(File.ReadAllText(Path.Combine(AccountDirectory(steam), player + "_" + id + ".yml")));

        public void Dispose()
        {
            Net?.StopAll();
            UnityEngine.Object.Destroy(Plugin);
        }
    }
}
