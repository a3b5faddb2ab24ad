/*
 * The host's part: the stand-in game runs a world or a client with the plug-in loaded, as the
 * game and BepInEx would, and typed lines make the calls into RebirthArchiveApi that another
 * plug-in would make.
 *   server <data-dir> <world-file> <port> [<host-player-id> <host-steam-id>]
 *   client <data-dir> <port> <player-id> <steam-id>
 * A world file is plain text: the save number, then one building piece a line, as its owner's
 * player id and its x and z position. A good save writes it back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Steamworks;
using UnityEngine;
using ZoneSavior;

internal static class Program
{
    /// <summary>
    /// Lines typed at the console. The reader thread in RunFrames adds them and the frame loop
    /// takes them off, so a blocked ReadLine never holds up a frame.
    /// </summary>
    private static readonly ConcurrentQueue<string> Typed = new ConcurrentQueue<string>();
    /// <summary>
    /// Counts the chat buffer lines already printed. It lives outside RunFrames, so each chat line
    /// is printed only once.
    /// </summary>
    private static int chatLinesShown;

    private static int Main(string[] args)
    {
        // Four arguments start a server with no host player, and six add the host's player id and
        // Steam id. Any other count or first word prints the usage and exits with 2.
        if (args.Length is 4 or 6 && args[0] == "server") return Server(args);
        if (args.Length == 5 && args[0] == "client") return Client(args);
        System.Console.Error.WriteLine("usage: server <data-dir> <world-file> <port> [<host-player-id> <host-steam-id>]");
        System.Console.Error.WriteLine("       client <data-dir> <port> <player-id> <steam-id>");
        return 2;
    }

    private static int Server(string[] args)
    {
        Utils.SaveDataPath = Path.GetFullPath(args[1]);
        var worldFile = args[2];
        var name = Path.GetFileNameWithoutExtension(worldFile);
        var plugin = new GameObject().AddComponent<ZoneSaviorPlugin>();
        // The server is dedicated only when given four arguments. The world uid is the first 8
        // bytes of the SHA-256 of the world name, masked with long.MaxValue so it is never
        // negative, so the same file name gives the same uid on every run.
        var net = new ZNet(true, args.Length == 4, BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(name))) & long.MaxValue, name);
        new ZoneSystem();
        new DungeonDB();
        new ZNetScene();
        new Chat();
        if (args.Length == 6)
        {
            Player.m_localPlayer = new Player(long.Parse(args[4], CultureInfo.InvariantCulture));
            SteamUser.LocalUser = new CSteamID(ulong.Parse(args[5], CultureInfo.InvariantCulture));
        }
        // Blank lines are dropped first, so lines[0] is the first non-blank line and holds the
        // save number.
        var lines = File.ReadAllLines(worldFile).Where(line => line.Trim().Length != 0).ToArray();
        SaveSystem.SetSaveNumber(int.Parse(lines[0], CultureInfo.InvariantCulture));
        // Each piece line splits on runs of spaces into owner, x and z. For example, "123 10.5 -4"
        // makes an object at (10.5, 0, -4) whose creator is player 123.
        foreach (var piece in lines.Skip(1).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(float.Parse(piece[1], CultureInfo.InvariantCulture), 0f, float.Parse(piece[2], CultureInfo.InvariantCulture)));
            zdo.Set(ZDOVars.s_creator, long.Parse(piece[0], CultureInfo.InvariantCulture));
            // Marks the piece's zone as generated; a rebirth later removes reset zones from this
            // same set.
            ZoneSystem.instance.m_generatedZones.Add(zdo.GetSector());
        }
        net.ServerLoadWorld();
        net.Listen(int.Parse(args[3], CultureInfo.InvariantCulture));
        System.Console.WriteLine("server ready: world " + name + ", save " + SaveSystem.GetSaveNumber());
        // A command that throws, for example on a missing word or a bad number, prints the error
        // and the loop goes on. Only quit stops the server, since its check always returns true.
        RunFrames(line =>
        {
            try { return Command(net, worldFile, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception error) { System.Console.WriteLine("error: " + error.Message); return true; }
        }, () => true);
        net.StopAll();
        UnityEngine.Object.Destroy(plugin);
        return 0;
    }

    private static int Client(string[] args)
    {
        Utils.SaveDataPath = Path.GetFullPath(args[1]);
        var plugin = new GameObject().AddComponent<ZoneSaviorPlugin>();
        var net = new ZNet(false, false, 0L, "");
        new Chat();
        net.Connect(int.Parse(args[2], CultureInfo.InvariantCulture), long.Parse(args[3], CultureInfo.InvariantCulture),
            new CSteamID(ulong.Parse(args[4], CultureInfo.InvariantCulture)));
        System.Console.WriteLine("client connected");
        // The client stops on quit, at the end of input, or once the server peer's socket stops
        // being connected.
        RunFrames(line => line.Trim() != "quit", () => net.GetServerPeer().m_socket.IsConnected());
        System.Console.WriteLine("client stopped");
        net.StopAll();
        UnityEngine.Object.Destroy(plugin);
        return 0;
    }

    /// <summary>
    /// Steps frames with the time that passed, shows new chat lines, and hands each typed line
    /// on, until a line or the check says to stop. The end of the input counts as quit.
    /// </summary>
    private static void RunFrames(Func<string, bool> onLine, Func<bool> goOn)
    {
        // A background thread, so a ReadLine still waiting does not keep the process alive after
        // Main returns.
        new Thread(() =>
        {
            for (string line; (line = System.Console.ReadLine()) != null;) Typed.Enqueue(line);
            Typed.Enqueue("quit");
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (goOn())
        {
            Thread.Sleep(10);
            // Passes the seconds since the last step, counting both the sleep and the work,
            // because the clock restarts right after each step.
            Frame.Step((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
            // The buffer is read under its own lock, and only lines past chatLinesShown are
            // printed.
            lock (Chat.instance.m_chatBuffer)
                for (; chatLinesShown < Chat.instance.m_chatBuffer.Count; chatLinesShown++)
                    System.Console.WriteLine("chat: " + Chat.instance.m_chatBuffer[chatLinesShown]);
            while (Typed.TryDequeue(out var line)) if (!onLine(line)) return;
        }
    }

    private static bool Command(ZNet net, string worldFile, string[] words)
    {
        switch (words.FirstOrDefault())
        {
            case "rebirth":
                // The request id is the optional fourth word, or else a fresh 32-character hex
                // GUID.
                var id = words.Length > 3 ? words[3] : Guid.NewGuid().ToString("N");
                System.Console.WriteLine("rebirth request " + id);
                // rebirth <player-id> <steam-id> [<request-id>].
                RebirthArchiveApi.Request(id, long.Parse(words[1], CultureInfo.InvariantCulture), words[2], Reply("rebirth " + id));
                return true;
            case "partners":
                // partners <player-id> <steam-id>. Each blocking owner is printed as it is
                // reported, before the partner list.
                var partners = RebirthArchiveApi.GetRebirthPartnersWithDetails(long.Parse(words[1], CultureInfo.InvariantCulture), words[2],
                    (x, z, owner, why) => System.Console.WriteLine($"blocking owner {owner} in zone ({x}, {z}): {why}"));
                System.Console.WriteLine("partners: [" + string.Join(" ", partners) + "], can start group: " + RebirthArchiveApi.CanStartGroup());
                return true;
            case "group":
                // Each word is player:steam, given a fresh GUID as its request id. For example,
                // "7:765" becomes "g:7:765", which splits into [g, 7, 765].
                var members = words.Skip(1).Select(word => (Guid.NewGuid().ToString("N") + ":" + word).Split(':', 3)).ToArray();
                System.Console.WriteLine("group members: " + string.Join(" ", members.Select(m => string.Join(":", m))));
                RebirthArchiveApi.RequestGroup(members.Select(m => m[0]).ToArray(), members.Select(m => long.Parse(m[1], CultureInfo.InvariantCulture)).ToArray(),
                    members.Select(m => m[2]).ToArray(), () => members.All(m => Connected(net, long.Parse(m[1], CultureInfo.InvariantCulture))), Reply("group"));
                return true;
            case "recover":
                // recover <number> <request:player:steam>... Each roster word must split into
                // exactly those three parts.
                var roster = words.Skip(2).Select(word => word.Split(':', 3)).ToArray();
                RebirthArchiveApi.RecoverGroup(roster.Select(m => m[0]).ToArray(), roster.Select(m => long.Parse(m[1], CultureInfo.InvariantCulture)).ToArray(),
                    roster.Select(m => m[2]).ToArray(), long.Parse(words[1], CultureInfo.InvariantCulture), Reply("recover"));
                return true;
            case "replay":
                // replay <request-id> <player-id> <steam-id>. A false result is printed as not a
                // group request.
                if (!RebirthArchiveApi.TryReplayGroup(words[1], long.Parse(words[2], CultureInfo.InvariantCulture), words[3], Reply("replay")))
                    System.Console.WriteLine("replay: not a group request");
                return true;
            case "refuse":
                // refuse <request-id> <player-id> <steam-id> <reason...>. The remaining words are
                // joined back with single spaces.
                RebirthArchiveApi.RecordRebirthRefusal(words[1], long.Parse(words[2], CultureInfo.InvariantCulture), words[3], string.Join(" ", words.Skip(4)));
                System.Console.WriteLine("refusal recorded");
                return true;
            case "save":
                Save(worldFile);
                return true;
            case "quit":
                return false;
            default:
                System.Console.WriteLine("commands: rebirth, partners, group, recover, replay, refuse, save, quit");
                return true;
        }
    }

    /// <summary>
    /// Builds the callback that prints the label, then ok or failed, then the reason.
    /// </summary>
    private static Action<bool, string> Reply(string what) =>
        (ok, reason) => System.Console.WriteLine(what + ": " + (ok ? "ok" : "failed") + " " + reason);

    private static bool Connected(ZNet net, long player) =>
        net.GetPeers().Any(peer => peer.IsReady() && peer.m_playerID == player) || Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == player;

    /// <summary>
    /// Saves as the game does: prepare, write the world file, then end the save with how the
    /// write went.
    /// </summary>
    private static void Save(string worldFile)
    {
        ZDOMan.instance.PrepareSave();
        // The file starts with one more than the current save number. For example, save 4 writes
        // 5.
        var lines = new List<string> { (SaveSystem.GetSaveNumber() + 1).ToString(CultureInfo.InvariantCulture) };
        // Only objects with a nonzero creator are written, as x and z in invariant culture, so
        // every other object and each height are left out.
        lines.AddRange(ZDOMan.instance.m_objectsByID.Values.Where(zdo => zdo.GetLong(ZDOVars.s_creator) != 0L)
            .Select(zdo => FormattableString.Invariant($"{zdo.GetLong(ZDOVars.s_creator)} {zdo.GetPosition().x} {zdo.GetPosition().z}")));
        bool written = true;
        try
        {
            // The text goes to a .new file first, and the world file is replaced only after the
            // whole write has finished.
            File.WriteAllLines(worldFile + ".new", lines);
            File.Move(worldFile + ".new", worldFile, true);
        }
        catch (IOException error)
        {
            System.Console.WriteLine("world write failed: " + error.Message);
            written = false;
        }
        SaveSystem.EndSave(written);
        System.Console.WriteLine(written ? "saved " + SaveSystem.GetSaveNumber() : "save failed");
    }
}
