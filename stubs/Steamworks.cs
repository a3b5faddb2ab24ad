/*
 * Stand-in for the Steam client's API, which needs a running Steam client and is not served:
 * a Steam id, and the local user's, which the host sets.
 */
using System.Globalization;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public override string ToString() => m_SteamID.ToString(CultureInfo.InvariantCulture);
    }

    public static class SteamUser
    {
        /// <summary>
        /// Who the local user is: the host sets it where the real client asks Steam.
        /// </summary>
        public static CSteamID LocalUser;

        public static CSteamID GetSteamID() => LocalUser;
    }
}
