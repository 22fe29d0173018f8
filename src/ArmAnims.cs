/*
 * Defines shared arm animations and two lazily built shots; each shot property builds its KitShot
 * from the shared KitSeq on first access and then returns that same cached object.
 */
using UnityEngine;
using static FrailtyMedical.Kit;

namespace FrailtyMedical
{
    internal static partial class ArmAnims
    {
        /// <summary>
        /// Static initialization reads Syringe.transform.parent, so Syringe must already have a
        /// parent when this class first loads.
        /// </summary>
        internal static readonly ArmAnim
            Inject = new ArmAnim(Syringe, "Syringe_Hold", "Syringe_Inject",
                Syringe.transform.parent.gameObject),
            Bandage = new ArmAnim(Gauze, "Gauze_Hold", "Bandage_Action");

        internal static readonly KitSeq Kit = new KitSeq();

        private static KitShot bloomShot;
        private static KitShot teammateShot;

        internal static KitShot BloomShot
        {
            get
            {
                return bloomShot ?? (bloomShot = new KitShot(
                    Kit.PenShow, Kit.PenHide, false));
            }
        }

        internal static KitShot TeammateShot
        {
            get
            {
                return teammateShot ?? (teammateShot = new KitShot(
                    Kit.PenWindUp, Kit.PenHide, true));
            }
        }
    }
}
