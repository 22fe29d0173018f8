/*
 * Declares every tunable value of the medical items as BepInEx config entries: store prices, uses
 * and timings per item, the Morphine revive, and the buff icons. The gameplay entries are bound
 * with CSync's BindSyncedEntry and marked SyncedEntryField so the whole session shares them. The
 * four Display entries use plain cfg.Bind and stay on each client. The constructor publishes the
 * single Instance first, binds every entry, and registers with CSync last. Other code reads values
 * through MedConfig.Instance, as Using does with ReviveOn, ReviveRange and MorphineUseDrain.
 */
using System;
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace FrailtyMedical
{
    /// <summary>
    /// The base type is generic over this class, so each field marked SyncedEntryField is an entry
    /// that CSync manages for the session.
    /// </summary>
    public class MedConfig : SyncedConfig2<MedConfig>
    {
        /// <summary>
        /// Each entry is keyed by section plus key. Renaming one of these strings moves its entries
        /// to a new section, and values already saved under the old name are no longer read back.
        /// The leading number only fixes where the section falls in name order.
        /// </summary>
        const string Store = "1. Store";
        const string Bandage = "2. Bandage";
        const string Kit = "3. First Aid Kit";
        const string Morphine = "4. Morphine";
        const string Revive = "5. Morphine revive";
        const string Epi = "6. Epinephrine";
        const string Pills = "7. Painkillers";
        const string Anti = "8. Antibiotics";
        const string Display = "9. Display";

        // Store prices, how often Antibiotics show up as scrap.
        [SyncedEntryField] public SyncedEntry<bool> StoreEnabled;
        /// <summary>
        /// All six prices share the range 1 to 9999, so no item can be priced at zero.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> PriceBandage;
        [SyncedEntryField] public SyncedEntry<int> PriceKit;
        [SyncedEntryField] public SyncedEntry<int> PriceMorphine;
        [SyncedEntryField] public SyncedEntry<int> PriceEpinephrine;
        [SyncedEntryField] public SyncedEntry<int> PricePainkillers;
        [SyncedEntryField] public SyncedEntry<int> PriceAntibiotics;
        /// <summary>
        /// The only int in this section whose range allows zero, which turns Antibiotics scrap off.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> AntibioticsRarity;

        // Bandage: LMB holds for BandageTime, then the player gets BandageHealTime of Bandaged (BandageHeal health healed overall).
        [SyncedEntryField] public SyncedEntry<int> BandageUses;
        /// <summary>
        /// The number of seconds the bandage coroutine counts up to before the effect applies. LMB
        /// must stay pressed the whole time, or it stops.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> BandageTime;
        [SyncedEntryField] public SyncedEntry<float> BandageHeal;
        [SyncedEntryField] public SyncedEntry<float> BandageHealTime;

        // First Aid Kit: LMB holds for KitTime to patch the whole body up.
        [SyncedEntryField] public SyncedEntry<int> KitUses;
        /// <summary>
        /// Like BandageTime, this needs LMB held the whole time. With the default of 10 seconds,
        /// letting go or switching items at any point gives nothing.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> KitTime;

        // Morphine: injecting takes MorphineUseTime (one click), stamina drains MorphineUseDrain/s while it goes in.
        // Then the local player has Morphine (less damage) and Sluggish for MorphineTime seconds, then Comedown.
        [SyncedEntryField] public SyncedEntry<float> MorphineUseTime;
        /// <summary>
        /// Subtracted as a rate times the frame time, and the meter is clamped to 0..1. With the
        /// defaults, 0.15 × 3.2 s takes 0.48 off a full bar, unless the use is cancelled.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> MorphineUseDrain;
        [SyncedEntryField] public SyncedEntry<float> MorphineTime;
        [SyncedEntryField] public SyncedEntry<float> MorphineReduction;
        [SyncedEntryField] public SyncedEntry<float> SluggishDrain;
        [SyncedEntryField] public SyncedEntry<float> ComedownTime;
        [SyncedEntryField] public SyncedEntry<float> ComedownRefill;

        // Revive: inject a dead teammate's body you look at.
        [SyncedEntryField] public SyncedEntry<bool> ReviveOn;
        /// <summary>
        /// This is the use time when Morphine is aimed at a body, instead of MorphineUseTime.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> ReviveUseTime;
        /// <summary>
        /// Use cancels a revive once the player is more than this range plus 1.5 meters from where
        /// the body lay at the start. With the default of 2.5, that limit is 4 meters.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<float> ReviveRange;
        [SyncedEntryField] public SyncedEntry<float> LastBreathTime;
        [SyncedEntryField] public SyncedEntry<float> LastBreathReduction;
        [SyncedEntryField] public SyncedEntry<int> LastBreathHealth;
        /// <summary>
        /// The range starts at 2, so with every allowed setting the safe health can sit above the
        /// return health of 1.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int> LastBreathSafeHealth;

        // Epinephrine: injection heals right away, with Concussion as a side effect.
        [SyncedEntryField] public SyncedEntry<float> EpiUseTime;
        [SyncedEntryField] public SyncedEntry<float> EpiConcussion;
        [SyncedEntryField] public SyncedEntry<int> EpiHeal;

        // Painkillers: Numb (less damage) + regeneration. Antibiotics: Immunity (no new injuries).
        [SyncedEntryField] public SyncedEntry<int> PainkillerUses;
        [SyncedEntryField] public SyncedEntry<float> PillTime;
        [SyncedEntryField] public SyncedEntry<float> NumbTime;
        [SyncedEntryField] public SyncedEntry<float> NumbReduction;
        [SyncedEntryField] public SyncedEntry<float> PainkillerHeal;
        [SyncedEntryField] public SyncedEntry<float> PainkillerHealTime;
        [SyncedEntryField] public SyncedEntry<int> AntibioticUses;
        [SyncedEntryField] public SyncedEntry<float> ImmunityTime;

        // Buff icons, client side only.
        public ConfigEntry<bool> ShowIconsWithoutEladsHud;
        public ConfigEntry<float> IconsOffsetX;
        public ConfigEntry<float> IconsOffsetY;
        public ConfigEntry<float> IconsSize;

        /// <summary>
        /// Set at the very start of the constructor. Until a MedConfig has been built,
        /// MedConfig.Instance is null, and Using.C and TryUse would fail on it.
        /// </summary>
        public static MedConfig Instance { get; private set; }

        /// <summary>
        /// Helper for a description with a float range. BepInEx clamps values outside the range, so
        /// the bounds passed here are hard limits on what the game sees.
        /// </summary>
        private static ConfigDescription R(string d, float a, float b)
        {
            return new ConfigDescription(d, new AcceptableValueRange<float>(a, b));
        }

        /// <summary>
        /// The int twin of R, used for prices, use counts, health values and rarity.
        /// </summary>
        private static ConfigDescription RI(string d, int a, int b)
        {
            return new ConfigDescription(d, new AcceptableValueRange<int>(a, b));
        }

        /// <summary>
        /// The string passed to the base constructor is the name under which CSync knows this
        /// config.
        /// </summary>
        public MedConfig(ConfigFile cfg) : base("Quill.FrailtyMedical")
        {
            // Assigned before any binding, so code reached from here already finds this object,
            // though the fields bound later are still null at that point.
            Instance = this;

            // Bool entries such as this one take a plain string description, since no range
            // applies to them.
            StoreEnabled = cfg.BindSyncedEntry(Store, "Sell in the store", true,
                "Everything can be bought in the terminal store (bought ones are tools: worth nothing, gone after the last use). Painkillers and Antibiotics are also found as scrap. Takes effect the next time you load a lobby.");
            PriceBandage = cfg.BindSyncedEntry(Store, "Bandage price", 150, RI("Store price.", 1, 9999));
            PriceKit = cfg.BindSyncedEntry(Store, "First Aid Kit price", 200, RI("Store price.", 1, 9999));
            PriceMorphine = cfg.BindSyncedEntry(Store, "Morphine price", 250, RI("Store price.", 1, 9999));
            PriceEpinephrine = cfg.BindSyncedEntry(Store, "Epinephrine price", 250, RI("Store price.", 1, 9999));
            PricePainkillers = cfg.BindSyncedEntry(Store, "Painkillers price", 200, RI("Store price.", 1, 9999));
            PriceAntibiotics = cfg.BindSyncedEntry(Store, "Antibiotics price", 250, RI("Store price.", 1, 9999));
            AntibioticsRarity = cfg.BindSyncedEntry(Store, "Antibiotics scrap rarity", 6,
                RI("How often Antibiotics are found as scrap (vanilla scrap is around 5 to 60). 0 = never. Painkillers are the game's own pill bottle and spawn like it.", 0, 100));

            // The key "Uses" also appears under Kit, Pills and Anti. It stays unique only because
            // the section differs.
            BandageUses = cfg.BindSyncedEntry(Bandage, "Uses", 3, RI("Uses per bandage.", 1, 20));
            BandageTime = cfg.BindSyncedEntry(Bandage, "Use time", 3.5f, R("Seconds you hold [LMB] to put on a bandage (let go = stop).", 0.5f, 30f));
            BandageHeal = cfg.BindSyncedEntry(Bandage, "Heal", 20f, R("Bandaged: health healed after putting it on (0 = none).", 0f, 100f));
            BandageHealTime = cfg.BindSyncedEntry(Bandage, "Heal time", 5f, R("Seconds the Bandaged healing takes.", 0.5f, 120f));

            KitUses = cfg.BindSyncedEntry(Kit, "Uses", 2, RI("Uses per kit.", 1, 20));
            KitTime = cfg.BindSyncedEntry(Kit, "Use time", 10f, R("Seconds you hold [LMB] to patch yourself up (let go = stop).", 0.5f, 60f));

            // Morphine, Revive and Epi all use the key "Inject time". Only the section keeps them
            // apart.
            MorphineUseTime = cfg.BindSyncedEntry(Morphine, "Inject time", 3.2f, R("Seconds it takes to inject yourself (one click, like drinking a soda).", 0.2f, 30f));
            MorphineUseDrain = cfg.BindSyncedEntry(Morphine, "Stamina drain per second while injecting", 0.15f, R("Stamina lost per second while it goes in (1 = a full bar; 0.15 x 3.2 s = about half the bar).", 0f, 2f));
            MorphineTime = cfg.BindSyncedEntry(Morphine, "Morphine time", 180f, R("Seconds of Morphine (less damage) and Sluggish (sprinting drains more stamina).", 1f, 1800f));
            MorphineReduction = cfg.BindSyncedEntry(Morphine, "Damage reduction %", 60f, R("Morphine: you take this much less damage.", 0f, 95f));
            SluggishDrain = cfg.BindSyncedEntry(Morphine, "Sluggish sprint drain", 2f, R("Sluggish: sprinting drains this many times the normal stamina (a broken leg is about 2.5).", 1f, 5f));
            ComedownTime = cfg.BindSyncedEntry(Morphine, "Comedown time", 60f, R("Seconds of Comedown (slower stamina refill, limping) after Morphine ends.", 0f, 600f));
            ComedownRefill = cfg.BindSyncedEntry(Morphine, "Comedown refill %", 50f, R("Comedown: stamina refills this much slower.", 0f, 95f));

            // When this is off, TryUse never looks for a body to revive, and the Morphine tip
            // falls back to the plain item tip.
            ReviveOn = cfg.BindSyncedEntry(Revive, "Revive dead players", true,
                "Using Morphine while looking at a dead teammate's body brings them back for a short time (Last Breath).");
            ReviveUseTime = cfg.BindSyncedEntry(Revive, "Inject time", 3.2f, R("Seconds it takes to inject a body (one click; you have to stay close).", 0.2f, 30f));
            ReviveRange = cfg.BindSyncedEntry(Revive, "Range", 2.5f, R("How close you need to be to the body (meters).", 1f, 6f));
            LastBreathTime = cfg.BindSyncedEntry(Revive, "Last Breath time", 90f, R("Seconds the revived player has to get healed to the safe health. Not healed in time = dead until the end of the day (no body: nothing else can revive them).", 5f, 900f));
            LastBreathReduction = cfg.BindSyncedEntry(Revive, "Last Breath damage reduction %", 90f, R("Last Breath: they take this much less damage.", 0f, 99f));
            LastBreathHealth = cfg.BindSyncedEntry(Revive, "Last Breath health", 10, RI("They come back with this much health and don't regenerate (vanilla regen is off).", 1, 99));
            LastBreathSafeHealth = cfg.BindSyncedEntry(Revive, "Safe health", 20, RI("Healed to at least this much health (any healing: First Aid Kit, Epinephrine, Painkillers, sodas...) = they survive.", 2, 100));

            // The lower bound here is 0.1, below the 0.2 allowed for Morphine and the revive.
            EpiUseTime = cfg.BindSyncedEntry(Epi, "Inject time", 3.2f, R("Seconds it takes to inject (one click, like drinking a soda).", 0.1f, 30f));
            EpiHeal = cfg.BindSyncedEntry(Epi, "Heal", 50, RI("Health given right away.", 1, 100));
            EpiConcussion = cfg.BindSyncedEntry(Epi, "Concussion time", 10f, R("Side effect: seconds of FrailtyPlus Concussion (0 = none).", 0f, 120f));

            PainkillerUses = cfg.BindSyncedEntry(Pills, "Uses", 2, RI("Uses per bottle.", 1, 10));
            // One entry covers both pill items, so Painkillers and Antibiotics always take the
            // same time to swallow.
            PillTime = cfg.BindSyncedEntry(Pills, "Pill time", 1.6f, R("Seconds it takes to take a pill (Painkillers and Antibiotics; one click, like DrinkableSoda's pills).", 0.2f, 10f));
            NumbTime = cfg.BindSyncedEntry(Pills, "Numb time", 30f, R("Seconds of Numb per pill.", 1f, 600f));
            NumbReduction = cfg.BindSyncedEntry(Pills, "Numb damage reduction %", 30f, R("Numb: you take this much less damage.", 0f, 90f));
            PainkillerHeal = cfg.BindSyncedEntry(Pills, "Regeneration HP", 90f, R("Health healed over time per pill.", 0f, 200f));
            PainkillerHealTime = cfg.BindSyncedEntry(Pills, "Regeneration time", 30f, R("Seconds the healing takes.", 1f, 600f));

            AntibioticUses = cfg.BindSyncedEntry(Anti, "Uses", 2, RI("Uses per bottle.", 1, 10));
            ImmunityTime = cfg.BindSyncedEntry(Anti, "Immunity time", 180f, R("Seconds of Immunity: no new FrailtyPlus injuries (bleeding still happens).", 1f, 1800f));

            // The Display entries are bound with cfg.Bind, not BindSyncedEntry, and carry no
            // SyncedEntryField mark, so each player keeps their own values.
            ShowIconsWithoutEladsHud = cfg.Bind(Display, "Show buff icons without EladsHUD+", true,
                "Client side only. Without EladsHUD+, your buffs and debuffs show as icons with the time left in the bottom-left corner, on the same line as FrailtyPlus', TZPPlus' and DrinkableSoda's.");
            IconsOffsetX = cfg.Bind(Display, "Buff icons offset X", 0f, R("Client side only. Move the buff icons (without EladsHUD+) right (+) or left (-).", -400f, 400f));
            IconsOffsetY = cfg.Bind(Display, "Buff icons offset Y", 0f, R("Client side only. Move the buff icons (without EladsHUD+) up (+) or down (-).", -300f, 300f));
            IconsSize = cfg.Bind(Display, "Buff icon scale", 1f, R("Client side only. Size of the buff icons (without EladsHUD+). 1 = the same as FrailtyPlus' icons.", 0.5f, 2f));

            // Called after every synced field has been assigned, so each field marked
            // SyncedEntryField already holds its bound entry when CSync takes this config.
            CSync.Lib.ConfigManager.Register(this);
        }
    }
}
