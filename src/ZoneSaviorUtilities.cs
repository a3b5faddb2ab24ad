/*
 * Small helpers that the archive and rebirth code share: running a coroutine with one callback
 * at its end, atomic file writes, zone conversions, safe path segments, Steam ids, the platform
 * ids of players, and the texts shown to players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Steamworks;

namespace ZoneSavior
{
    internal static class ZoneSaviorCoroutines
    {
        /// <summary>
        /// Runs the routine step by step and calls done once: with the exception that stopped it,
        /// or with null when it ran to its end. A routine stopped from outside calls nothing.
        /// </summary>
        internal static IEnumerator RunSafely(IEnumerator routine, Action<Exception> done)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!routine.MoveNext()) break;
                    current = routine.Current;
                }
                catch (Exception error)
                {
                    done(error);
                    yield break;
                }
                yield return current;
            }
            done(null);
        }
    }

    internal static class ZoneSaviorFiles
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Makes the folder, writes a temporary file beside the target and renames it over the
        /// target, so a reader sees the old file or the whole new one, never half of it.
        /// </summary>
        internal static void WriteAllTextAtomic(string path, string text)
        {
            var full = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(full);
            Directory.CreateDirectory(directory);
            var temporary = Path.Combine(directory, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(Utf8.GetBytes(text));
                    stream.Flush(true);
                }
                File.Move(temporary, full, true);
            }
            finally { File.Delete(temporary); }
        }
    }

    internal static class ZoneSaviorZones
    {
        internal static Vector2i ToVector2i(ZoneBundleZone zone) => new Vector2i(zone.X, zone.Z);
        internal static ZoneBundleZone ToModel(Vector2i zone) => new ZoneBundleZone { X = zone.x, Z = zone.y };
    }

    internal static class ZoneSaviorPaths
    {
        /// <summary>
        /// Keeps ASCII letters, digits, '-', '_' and '.', turns anything else into '_' and trims
        /// dots from both ends, so the result is one folder or file name inside its parent. An
        /// empty result is "_". A value is a safe segment when this returns it unchanged.
        /// </summary>
        internal static string SanitizePathSegment(string value)
        {
            var segment = new string((value ?? "").Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray()).Trim('.');
            return segment.Length == 0 ? "_" : segment;
        }
    }

    internal static class ZoneSaviorSteamIds
    {
        /// <summary>
        /// "steam:" followed by exactly 17 digits gives the bare digits; anything else is false.
        /// </summary>
        internal static bool TryGetDeliverySteamId(string platformId, out string steam)
        {
            steam = platformId != null && platformId.StartsWith("steam:", StringComparison.Ordinal) ? platformId.Substring(6) : "";
            if (steam.Length == 17 && steam.All(char.IsAsciiDigit)) return true;
            steam = "";
            return false;
        }
    }

    internal static class ZonePlayerIdentity
    {
        /// <summary>
        /// A peer's platform id, "steam:" and the Steam id of its connection; empty for a peer
        /// that is not connected over Steam. The Steam connection names the account by itself,
        /// so the player id is not needed to find it.
        /// </summary>
        internal static string ResolvePeerPlatformId(ZNetPeer peer, long playerId) =>
            peer?.m_socket is ZSteamSocket socket ? "steam:" + socket.GetPeerID() : "";

        /// <summary>
        /// The local user's platform id, "steam:" and their Steam id.
        /// </summary>
        internal static string ResolveLocalPlatformId(long playerId) => "steam:" + SteamUser.GetSteamID();
    }

    internal static class ZoneSaviorLocalization
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["zs_archive_received"] = "환생 보관본 {0}을(를) 받았습니다.",
            ["zs_archive_saved_in"] = "저장 위치: {0}"
        };

        /// <summary>
        /// The text of the key with the arguments put in; an unknown key is returned as it is.
        /// </summary>
        internal static string Format(string key, params object[] args) =>
            Texts.TryGetValue(key, out var text) ? string.Format(CultureInfo.InvariantCulture, text, args) : key;
    }
}
