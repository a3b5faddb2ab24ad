/*
 * Stand-in for the game's world, a host program that is not served: the world's objects (ZDOs)
 * and their zones, the save system, the scene singletons that the plug-in checks, the local
 * player, chat and console, and the save data path. Only what the plug-in and its host call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0 && ID == 0;
}

public static class ZDOVars
{
    public static readonly int s_creator = 1;
    public static readonly int s_playerID = 2;
}

/// <summary>
/// One object of the world: its position and its long values.
/// </summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    private Vector3 position;
    private readonly SortedDictionary<int, long> longs = new SortedDictionary<int, long>();

    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) { position = value; }
    public Vector2i GetSector() => ZoneSystem.GetZone(position);
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out var value) ? value : defaultValue;
    public void Set(int hash, long value) { longs[hash] = value; }

    /// <summary>
    /// The object's saved form: its position, then each long value with its key.
    /// </summary>
    public void Serialize(ZPackage package)
    {
        package.Write(position.x);
        package.Write(position.y);
        package.Write(position.z);
        package.Write(longs.Count);
        foreach (var pair in longs) { package.Write(pair.Key); package.Write(pair.Value); }
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long sessionID;
    private uint nextID = 1;

    public ZDOMan(long sessionID)
    {
        this.sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, nextID++) };
        zdo.SetPosition(position);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { m_objectsByID.Remove(zdo.m_uid); }

    /// <summary>
    /// The first step of a world save; the host then writes the world and calls EndSave.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave() { }
}

public static class SaveSystem
{
    private static int saveNumber;

    public static int GetSaveNumber() => saveNumber;

    /// <summary>
    /// The host sets the number of the save that a world was loaded from.
    /// </summary>
    public static void SetSaveNumber(int number) { saveNumber = number; }

    /// <summary>
    /// Ends a world save: a good write moves the save number on to the one just written.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(bool writeOK) { if (writeOK) saveNumber++; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>
    /// The zones whose content the game has built; one left out is built anew when it loads.
    /// </summary>
    public readonly HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();

    public ZoneSystem() { instance = this; }

    public bool SkipSaving() => false;

    /// <summary>
    /// Zones are 64 units wide, each centred on a multiple of 64.
    /// </summary>
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;

    public DungeonDB() { instance = this; }

    public bool SkipSaving() => false;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public ZNetScene() { instance = this; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly long playerID;

    public Player(long playerID) { this.playerID = playerID; }

    public long GetPlayerID() => playerID;
}

/// <summary>
/// A text window; its lines stay in m_chatBuffer for the host to read.
/// </summary>
public class Terminal : MonoBehaviour
{
    public UnityEngine.Object m_output = new UnityEngine.Object();
    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) { lock (m_chatBuffer) m_chatBuffer.Add(text); }
}

public class Chat : Terminal
{
    public static Chat instance;
#pragma warning disable CS0414
    private float m_hideTimer = 10f;
#pragma warning restore CS0414

    public Chat() { instance = this; }
}

public class Console : Terminal
{
    public static Console instance;

    public Console() { instance = this; }
}

public static class FileHelpers
{
    public enum FileSource { Local }
}

public static class Utils
{
    /// <summary>
    /// The folder of the game's save data, which the host sets.
    /// </summary>
    public static string SaveDataPath = "";

    public static string GetSaveDataPath(FileHelpers.FileSource source) => SaveDataPath;
}
