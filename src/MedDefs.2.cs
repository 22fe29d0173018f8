/*
 * Defines the six medical items and looks them up. Each MedDef keeps fixed text and flags, while
 * its price and uses are delegates that read MedConfig.Instance when called, so config changes
 * show up without rebuilding the list. Init must run before All, Get or Find return anything. Get
 * matches an item by id, Find matches a game Item by its name, and UseTime picks a configured
 * duration for each item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FrailtyMedical;

public class MedDef
{
    public MedId id;
    public string itemName;
    public string key;                  // Asset file names.
    public bool pill;                   // A pill bottle: the game's own model, retextured (no remodel).
    public bool store;                  // Bought in the store (not scrap).
    public float weight = 1f;           // Item weight.
    /// <summary>
    /// Called on each read, so it returns the config's current value; the config instance must
    /// exist by the time it is called.
    /// </summary>
    public Func<int> price;             // Current store price (read from the config).
    public Func<int> uses;              // How many uses before it's spent.
    public string tip;                  // Tooltip action text.
    public string description;          // The item's description.
    /// <summary>
    /// True for every item Init adds: the four store items and both pills.
    /// </summary>
    public bool sold => store || pill;  // Store items and pills.
    /// <summary>
    /// Clamped to at least 1, so a config value of 0 or -3 gives 1; uses() is read again on every
    /// call.
    /// </summary>
    public int MaxUses => Mathf.Max(1, uses());
}

// The medical items: bandage, kit, two injectors, two kinds of pills.
internal static class MedDefs
{
    /// <summary>
    /// Read afresh on every access, so the delegates below use whatever MedConfig.Instance holds
    /// when they are called.
    /// </summary>
    static MedConfig C => MedConfig.Instance;
    internal static readonly List<MedDef> All = new();

    // The game's pill bottle, the template for our items.
    internal const string VanillaPillName = "Pill bottle";

    internal static void Init()
    {
        // Cleared first, so a second Init rebuilds the six entries instead of adding duplicates.
        All.Clear();
        All.Add(new MedDef { id = MedId.Bandage, itemName = "Bandage", key = "Bandage", store = true, weight = 1f,
            price = () => C.PriceBandage.Value, uses = () => C.BandageUses.Value,
            tip = "Put on a bandage",
            description = "An elastic bandage. Stops Bleeding and Lacerations, and slows Fatal Bleeding down to Bleeding. Takes a few seconds to put on." });
        All.Add(new MedDef { id = MedId.FirstAidKit, itemName = "First Aid Kit", key = "FirstAidKit", store = true, weight = 1.06f,
            price = () => C.PriceKit.Value, uses = () => C.KitUses.Value,
            tip = "Patch yourself up",
            description = "A full medic bag. Treats every injury and every kind of bleeding, and heals you to full health. Takes a while to use." });
        // Injectors are single-use: uses is fixed at 1 rather than read from the config.
        All.Add(new MedDef { id = MedId.Morphine, itemName = "Morphine", key = "Morphine", store = true, weight = 1f,
            price = () => C.PriceMorphine.Value, uses = () => 1,
            tip = "Inject",
            description = "A strong painkiller in an auto-injector. Inject a fallen teammate to bring them back for a short time, or yourself to shrug off damage. Side effects." });
        All.Add(new MedDef { id = MedId.Epinephrine, itemName = "Epinephrine", key = "Epinephrine", store = true, weight = 1f,
            price = () => C.PriceEpinephrine.Value, uses = () => 1,
            tip = "Inject",
            description = "Adrenaline in an auto-injector. Heals a lot right away, but leaves you dizzy for a moment." });
        All.Add(new MedDef { id = MedId.Painkillers, itemName = "Painkillers", key = "Painkillers", pill = true, weight = 1f,
            price = () => C.PricePainkillers.Value, uses = () => C.PainkillerUses.Value,
            tip = "Take a pill",
            description = "Numbs the pain and slowly heals you." });
        All.Add(new MedDef { id = MedId.Antibiotics, itemName = "Antibiotics", key = "Antibiotics", pill = true, weight = 1f,
            price = () => C.PriceAntibiotics.Value, uses = () => C.AntibioticUses.Value,
            tip = "Take a pill",
            description = "Clears most injuries and keeps new ones away for a while (not bleeding)." });
    }

    /// <summary>
    /// Returns the first entry with that id, or null if there is none, as before Init has run.
    /// </summary>
    internal static MedDef Get(MedId id) => All.Find((d) => d.id == id);

    internal static MedDef Find(Item item)
    {
        if (item == null || string.IsNullOrEmpty(item.itemName)) return null;
        // Only the item's name is trimmed: " bandage " matches Bandage, but the stored names are
        // compared exactly as written.
        string name = item.itemName.Trim();
        // Names only, case-insensitive and trimmed.
        foreach (var d in All) if (string.Equals(d.itemName, name, StringComparison.OrdinalIgnoreCase)) return d;
        return null;
    }

    // How long a use takes.
    internal static float UseTime(MedDef d, bool reviving) => d.id switch
    {
        MedId.Bandage => C.BandageTime.Value,
        MedId.FirstAidKit => C.KitTime.Value,
        MedId.Morphine => reviving ? C.ReviveUseTime.Value : C.MorphineUseTime.Value,
        MedId.Epinephrine => C.EpiUseTime.Value,
        _ => C.PillTime.Value,
    };
}
