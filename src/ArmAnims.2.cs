using UnityEngine;

namespace FrailtyMedical {
    // ---------------------------------------------------------------------------
    // Anim config — edit values here to tune each animation.
    // Fields: name, exitDelay (seconds before restoring original clip), sfx path.
    // ---------------------------------------------------------------------------
    internal static class ArmAnims {
        internal static readonly ArmAnim Inject = new ArmAnim(
            "SyringeInject",
            exitDelay: 1.70f,
            sfx: "Sounds/InjectionSound");

        /// <summary>
        /// Revive deliberately shares the inject clip, delay and sound, so changing Inject does not
        /// change Revive; keep both in step if the motion must stay identical.
        /// </summary>
        internal static readonly ArmAnim Revive = new ArmAnim(
            "SyringeInject",
            exitDelay: 1.70f,
            sfx: "Sounds/InjectionSound");

        /// <summary>
        /// Bandage holds the original pose longer, 2.05s against 1.70s for the syringe.
        /// </summary>
        internal static readonly ArmAnim Bandage = new ArmAnim(
            "Bandage",
            exitDelay: 2.05f,
            sfx: "Bandage/Bandaging");

        internal static readonly KitSeq Kit = new KitSeq();
    }
}
