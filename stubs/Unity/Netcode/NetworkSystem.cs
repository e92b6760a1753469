// Stand-in for Netcode for GameObjects, written for this project: the network's global state and
// its reset hook (the engine's Reset calls it).
namespace Unity.Netcode
{
    internal static class NetworkSystem
    {
        /// The next NetworkObjectId handed out by Spawn (ids start at 1 and are never reused in a run).
        internal static ulong NextObjectId = 1;

        internal static void Reset()
        {
            NetworkManager.s_Singleton = null;
            NextObjectId = 1;
        }
    }
}
