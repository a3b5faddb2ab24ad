/*
 * The one slot that keeps archive operations from overlapping, and the load budget that caps
 * what one archive may bring in: its zones, objects and bytes, summed over its bundles.
 */
using System.Linq;

namespace ZoneSavior
{
    internal static class ZoneBundleCommands
    {
        /// <summary>
        /// One zone per bundle, and at most 10000 bundles in an archive.
        /// </summary>
        private const long MaxLoadZones = 10000;
        /// <summary>
        /// 500 objects a zone on average across the zone cap.
        /// </summary>
        private const long MaxLoadObjects = MaxLoadZones * 500;
        /// <summary>
        /// The saved objects' text, at most the 512 MiB that a whole archive may expand to.
        /// </summary>
        private const long MaxLoadBytes = 512L * 1024 * 1024;
        private static readonly object Gate = new object();
        private static int activeToken;
        private static int lastToken;
        private static string activeName = "";

        internal static bool IsOperationActive { get { lock (Gate) return activeToken != 0; } }

        /// <summary>
        /// Takes the slot with a fresh token, or refuses with a message naming the running
        /// operation.
        /// </summary>
        internal static bool TryBeginOperation(string name, out int token, out string denied)
        {
            lock (Gate)
            {
                if (activeToken != 0)
                {
                    token = 0;
                    denied = "다른 ZoneSavior 작업(" + activeName + ")이 진행 중입니다. 잠시 후 다시 시도하세요.";
                    return false;
                }
                token = activeToken = ++lastToken;
                activeName = name;
                denied = "";
                return true;
            }
        }

        /// <summary>
        /// Frees the slot, but only for the token that holds it.
        /// </summary>
        internal static void EndOperation(int token)
        {
            lock (Gate) if (token != 0 && token == activeToken) activeToken = 0;
        }

        /// <summary>
        /// Adds the bundle's zone, objects and bytes to the running totals; false with a reason
        /// once a total passes its cap.
        /// </summary>
        internal static bool TryAddArchiveLoadBudget(ZoneBundleFile bundle, ref long zones, ref long objects, ref long bytes, out string reason)
        {
            zones += 1;
            objects += bundle.Objects.Count;
            bytes += bundle.Objects.Sum(item => (long)(item?.Length ?? 0));
            reason = zones > MaxLoadZones ? "Archive holds more than " + MaxLoadZones + " zones."
                : objects > MaxLoadObjects ? "Archive holds more than " + MaxLoadObjects + " objects."
                : bytes > MaxLoadBytes ? "Archive objects exceed " + MaxLoadBytes + " bytes."
                : null;
            return reason == null;
        }
    }
}
