/*
 * The plug-in's start class, which BepInEx creates with the game. Awake applies the Harmony
 * patches nested in RebirthArchiveApi, Update drives the archive transfer every frame, and
 * OnDestroy cancels a running rebirth, takes the patches off again and ends every transfer.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ZoneSavior
{
    [BepInPlugin(PluginGuid, "ZoneSavior", "1.0.0")]
    public sealed class ZoneSaviorPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "zenritor.ZoneSavior";
        private Harmony harmony;

        public static ZoneSaviorPlugin Instance { get; private set; }
        public static ManualLogSource ZoneSaviorLogger { get; private set; }

        /// <summary>
        /// The folder "ZoneSavior" in the game's local save data, read on each use; its
        /// ZoneBundles folder is the one that ReceivedZoneArchives.ReceivedRoot reads.
        /// </summary>
        public static string DataStorageFullPath =>
            Path.GetFullPath(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "ZoneSavior"));

        private void Awake()
        {
            Instance = this;
            ZoneSaviorLogger = Logger;
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(ZoneSaviorPlugin).Assembly);
        }

        private void Update()
        {
            ZoneArchiveTransfer.Update();
        }

        private void OnDestroy()
        {
            RebirthArchiveApi.Shutdown();
            RebirthArchiveApi.Unpatch(harmony);
            ZoneArchiveTransfer.Shutdown();
        }
    }
}
