// Stand-in for the TZPPlus mod: its plug-in and the withdrawal time left after a lethal dose.
using BepInEx;

namespace TZPPlus
{
    [BepInPlugin("Miles.TZPPlus", "TZPPlus", "1.0.0")]
    public class TZPPlusPlugin : BaseUnityPlugin
    {
    }

    public static class LethalDose
    {
        // An auto-property: the plug-in resets its compiler-made backing field by name.
        public static float WithdrawalLeft { get; set; }
    }
}
