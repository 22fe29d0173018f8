using System;
using UnityEngine;

namespace FrailtyMedical
{
    public class MedDef
    {
        public MedId id;
        public string itemName;
        // Names the item's assets and objects.
        public string key;
        public bool pill;
        public bool store;
        /// <summary>
        /// Called each time a price is needed, so it reflects the config at that moment.
        /// </summary>
        public Func<int> price;
        public Func<int> uses;
        public float weight = 1f;
        public string tip;
        // The scanner's note; Sedatives adds a line while TZP Plus is present.
        public string description;
        public bool sold => store || pill;

        // Never fewer than one use.
        public int MaxUses => Mathf.Max(1, uses.Invoke());
        public string Info()
        {
            // Checked on every call, so the extra line follows TZP Plus being present or not.
            if (id == MedId.Sedatives && BuffInfo.TzpPlus)
                return description + " Also eases TZP Withdrawal.";
            return description;
        }

        // The auto-injectors.
        public bool pen => id == MedId.Morphine || id == MedId.Epinephrine
            || id == MedId.Antifungal || id == MedId.Steroids;
    }
}
