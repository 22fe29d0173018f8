// Stand-in for the BunkbedRevive mod: its rule for whether a player can be revived on the bunk bed.
using System.Runtime.CompilerServices;
using BepInEx;

namespace BunkbedRevive
{
    [BepInPlugin("BunkbedRevive", "BunkbedRevive", "1.0.0")]
    public class BunkbedRevivePlugin : BaseUnityPlugin
    {
    }

    public static class BunkbedController
    {
        // Any dead player of the round can be revived; the second flag plays no part here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanRevive(int id, bool flag)
        {
            var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            return players != null && id >= 0 && id < players.Length && players[id] != null && players[id].isPlayerDead;
        }
    }
}
