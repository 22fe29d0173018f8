/*
 * Builds the table of medical item definitions and answers lookups against it: by id, by the name
 * on a held item, and for how long one use takes. Each definition reads its price and use count
 * from the config through delegates, so those values are read when called, not when Init runs.
 * Init must run before Get, Find or UseTime can return anything, and MedDefs.All is the list that
 * MedItems walks to create the matching game items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FrailtyMedical
{
    internal static class MedDefs
    {
        // The game's own pill bottle, which becomes the painkillers.
        internal const string VanillaPillName = "Pill bottle";

        /// <summary>
        /// Filled only by Init. Find and Get both return the first matching entry, so the order
        /// here decides which definition wins if two ever share an id or name.
        /// </summary>
        internal static readonly List<MedDef> All = new List<MedDef>();

        /// <summary>
        /// Read anew on every access, so the price and use lambdas below need MedConfig.Instance
        /// set only when they are invoked, not when Init runs.
        /// </summary>
        private static MedConfig C => MedConfig.Instance;

        internal static void Init()
        {
            // Clearing first means a repeated Init rebuilds the list instead of appending a second
            // copy of every definition.
            All.Clear();
            All.Add(new MedDef
            {
                id = MedId.Bandage,
                itemName = "Bandage",
                key = "Bandage",
                store = true,
                weight = 1f,
                price = () => C.PriceBandage.Value,
                uses = () => C.BandageUses.Value,
                tip = "Put on a bandage",
                description =
                    "An elastic bandage. Stops Bleeding and Lacerations, and slows Fatal Bleeding down to Bleeding. Takes a few seconds to put on.",
            });
            All.Add(new MedDef
            {
                id = MedId.FirstAidKit,
                itemName = "First Aid Kit",
                key = "FirstAidKit",
                store = true,
                weight = 1.06f,
                price = () => C.PriceKit.Value,
                uses = () => C.KitUses.Value,
                tip = "Patch yourself up",
                description =
                    "A full medic bag. Treats every injury and every kind of bleeding, and heals you to full health. Takes a while to use.",
            });
            // The auto-injectors have a fixed single use, so MaxUses is always 1 for them whatever
            // the config holds.
            All.Add(new MedDef
            {
                id = MedId.Morphine,
                itemName = "Morphine",
                key = "Morphine",
                store = true,
                weight = 1f,
                price = () => C.PriceMorphine.Value,
                uses = () => 1,
                tip = "Inject",
                description =
                    "A strong painkiller in an auto-injector. Inject yourself or a teammate to shrug off damage, or a fallen teammate's body to bring them back for a short time. Side effects.",
            });
            All.Add(new MedDef
            {
                id = MedId.Epinephrine,
                itemName = "Epinephrine",
                key = "Epinephrine",
                store = true,
                weight = 1f,
                price = () => C.PriceEpinephrine.Value,
                uses = () => 1,
                tip = "Inject",
                description =
                    "Adrenaline in an auto-injector. Heals you a lot while it goes in, even while you bleed, then your racing heart gives you extra health for a couple of minutes. Leaves you dizzy for a moment.",
            });
            // Painkillers is not a store item, yet MedDef.sold is still true because pill is set.
            All.Add(new MedDef
            {
                id = MedId.Painkillers,
                itemName = "Painkillers",
                key = "Painkillers",
                pill = true,
                weight = 1f,
                price = () => C.PricePainkillers.Value,
                uses = () => C.PainkillerUses.Value,
                tip = "Take a pill",
                description = "Numbs the pain and slowly heals you (not while you bleed).",
            });
            All.Add(new MedDef
            {
                id = MedId.Antibiotics,
                itemName = "Antibiotics",
                key = "Antibiotics",
                pill = true,
                weight = 1f,
                price = () => C.PriceAntibiotics.Value,
                uses = () => C.AntibioticUses.Value,
                tip = "Take a pill",
                description =
                    "Clears most injuries and keeps new ones and Cadaver spores away for a while (not bleeding).",
            });
            All.Add(new MedDef
            {
                id = MedId.Antifungal,
                itemName = "Antifungal",
                key = "Antifungal",
                store = true,
                weight = 1f,
                price = () => C.PriceAntifungal.Value,
                uses = () => 1,
                tip = "Inject",
                description =
                    "An antifungal auto-injector. Clears a Cadaver infection at any stage - even when it's about to bloom, but that hurts - and keeps spores off you for a couple of minutes.",
            });
            All.Add(new MedDef
            {
                id = MedId.Steroids,
                itemName = "Steroids",
                key = "Steroids",
                store = true,
                weight = 1f,
                price = () => C.PriceSteroids.Value,
                uses = () => 1,
                tip = "Inject",
                description =
                    "A muscle booster in an auto-injector. For a while weight doesn't slow you down and you can carry two big items. Your back pays for it afterwards.",
            });
            All.Add(new MedDef
            {
                id = MedId.Sedatives,
                itemName = "Sedatives",
                key = "Sedatives",
                pill = true,
                weight = 1f,
                price = () => C.PriceSedatives.Value,
                uses = () => C.SedativeUses.Value,
                tip = "Take a pill",
                description =
                    "Calming pills. They clear paranoia and keep you calm for a few minutes: fear doesn't cloud your vision and an infection can't make you cough up spores.",
            });
        }

        /// <summary>
        /// List.Find gives null when no definition carries this id, for example before Init has
        /// run.
        /// </summary>
        internal static MedDef Get(MedId id) => All.Find(d => d.id == id);

        // The item a player is holding, told apart by its name (the bottle's too).
        internal static MedDef Find(Item item)
        {
            // A null item or an empty name matches nothing.
            if (item == null || string.IsNullOrEmpty(item.itemName))
            {
                return null;
            }
            // The match ignores surrounding spaces and letter case, so an item named " painkillers
            // " still resolves to the Painkillers definition. The vanilla bottle only matches once
            // MedItems has renamed it to the painkiller name.
            string name = item.itemName.Trim();
            foreach (MedDef d in All)
            {
                if (string.Equals(d.itemName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
            return null;
        }

        // How long each use takes, by the kind of thing being applied.
        internal static float UseTime(MedDef d, bool onTeammate)
        {
            // On a teammate, every pen takes the shared teammate time instead of its own. For
            // example, Morphine uses TeammateUseTime, not MorphineUseTime. Bandages and kits keep
            // their own times.
            if (onTeammate && d.pen)
            {
                return C.TeammateUseTime.Value;
            }
            switch (d.id)
            {
                case MedId.Bandage:
                    return C.BandageTime.Value;
                case MedId.FirstAidKit:
                    return C.KitTime.Value;
                case MedId.Morphine:
                    return C.MorphineUseTime.Value;
                case MedId.Epinephrine:
                    return C.EpiUseTime.Value;
                // A shot into a blooming infection lasts as long as its animation.
                case MedId.Antifungal:
                    // The result depends on Using.PurgeBlooming as it stands at the moment of the
                    // call, so the duration can change between two calls for the same item.
                    return Using.PurgeBlooming
                        ? ArmAnims.BloomShot.Time
                        : C.AntifungalUseTime.Value;
                case MedId.Steroids:
                    return C.SteroidsUseTime.Value;
                // The three pills, Painkillers, Antibiotics and Sedatives, reach this branch, as
                // would any id added later without its own case.
                default:
                    return C.PillTime.Value;
            }
        }
    }
}
