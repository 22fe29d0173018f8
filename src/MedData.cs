/*
 * Attaches a MedItem component to grabbable items whose properties match a medical definition. It
 * tracks spent uses, the scan header and node, and the liquid mesh height. For creates the
 * component lazily on first lookup, then applies pending network state before it first refreshes
 * the scan text.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace FrailtyMedical
{
    /// <summary>
    /// Metadata carried on each medical item instance: how many uses are spent, the scan text and the
    /// vial/syringe liquid level. From the Store a pill bottle is worth nothing; from the scrap pool
    /// it keeps its scrap value.
    /// </summary>
    public class MedItem : MonoBehaviour
    {
        public MedDef def;
        public GrabbableObject item;
        public int used;
        /// <summary>
        /// The -1 values are "not set yet" markers.
        /// </summary>
        public float lastKitU = -1f;
        public float lastProgress;
        /// <summary>
        /// Starts at -1, outside 0..1, so the first SetLiquid call always applies.
        /// </summary>
        float liquidLevel = -1;
        ScanNodeProperties scan;
        int scanNodeType = -1;
        Transform liquidA, liquidB;
        bool liquidLooked;
        string scanSub;

        /// <summary>Show the vial/syringe liquid at a 0..1 level (0 = empty).</summary>
        internal void SetLiquid(float level)
        {
            // Ignores changes under 0.002 so repeated calls don't rescale the meshes.
            if (Mathf.Abs(level - liquidLevel) < 0.002f) return;
            liquidLevel = level;
            // Child meshes are looked up once; any that are missing stay null and are skipped.
            if (!liquidLooked)
            {
                liquidLooked = true;
                liquidA = transform.Find("Model/LiquidA");
                liquidB = transform.Find("Model/LiquidB");
            }
            foreach (var t in new[] { liquidA, liquidB })
            {
                if (t == null) continue;
                t.gameObject.SetActive(level > 0.01f);
                var s = t.localScale;
                // The level is clamped to at least 0.01, so the height scale never reaches zero.
                t.localScale = new Vector3(s.x, MedItems.LiquidHeight * Mathf.Max(0.01f, level), s.z);
            }
        }

        public bool Empty => used >= def.MaxUses;
        public int UsesLeft => Mathf.Max(0, def.MaxUses - used);
        /// <summary>
        /// Only pills can count as scrap, and only while their scrapValue is above 0.
        /// </summary>
        public bool FromStore => !def.pill || item == null || item.scrapValue <= 0;

        internal static MedItem For(GrabbableObject g)
        {
            if (g == null) return null;
            var m = g.GetComponent<MedItem>();
            if (m != null) return m;
            // Returns null for items with no matching definition, and adds no component to them.
            var def = MedDefs.Find(g.itemProperties);
            if (def == null) return null;
            m = g.gameObject.AddComponent<MedItem>();
            m.def = def;
            m.item = g;
            m.scan = g.GetComponentInChildren<ScanNodeProperties>(true);
            Net.ApplyPending(m);
            m.RefreshScan();
            return m;
        }

        internal void SetUsed(int value)
        {
            used = Mathf.Max(0, value);
            RefreshScan();
            // Tips refresh only when the local player is holding this item in hand.
            if (item != null && item.playerHeldBy != null && Local.Is(item.playerHeldBy) && item.playerHeldBy.currentlyHeldObjectServer == item)
                Using.SetTips(this);
        }

        internal void RefreshScan()
        {
            if (scan == null) return;
            if (def.pill)
            {
                // Keeps the scan node's first node type so it can be restored.
                if (scanNodeType < 0) scanNodeType = scan.nodeType;
                if (FromStore)
                {
                    if (scan.nodeType != 0) { scan.nodeType = 0; scanSub = scan.subText; }
                    scan.subText = "";
                }
                else if (scan.nodeType != scanNodeType)
                {
                    scan.nodeType = scanNodeType;
                    if (scanSub != null && string.IsNullOrEmpty(scan.subText)) scan.subText = scanSub;
                }
            }
            // Example: with MaxUses 3 and used 1, the header becomes itemName + " (2 uses left)";
            // with used 3, it becomes "Empty " + itemName.
            if (Empty)
                scan.headerText = "Empty " + def.itemName;
            else if (def.MaxUses > 1)
                scan.headerText = def.itemName + " (" + UsesLeft + (UsesLeft == 1 ? " use left)" : " uses left)");
            else
                scan.headerText = def.itemName;
        }
    }

    internal static class Local
    {
        internal static PlayerControllerB Player => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        internal static bool Is(PlayerControllerB p) => p != null && p == Player;
    }
}
