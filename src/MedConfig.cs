/*
 * Declares the mod's settings and binds each one to the BepInEx config file with a section, a
 * default and, for numbers, an allowed range. Gameplay settings go through CSync's BindSyncedEntry
 * into SyncedEntry fields marked [SyncedEntryField], so the host's values apply to every player.
 * Display settings are plain ConfigEntry values that each client keeps for itself. The constructor
 * first publishes itself through the static Instance, then binds every entry section by section,
 * and only registers with CSync's ConfigManager once all of them exist.
 */
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace FrailtyMedical
{
    /// <summary>Config (CSync: host's values apply to everyone).</summary>
    public class MedConfig : SyncedConfig2<MedConfig>
    {
        /// <summary>
        /// A bool with no range; per its description, a change only takes effect the next time a
        /// lobby is loaded.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<bool> StoreEnabled;
        /// <summary>
        /// Every price is bound with a range of 1 to 9999 and a default between 150 and 250, so no
        /// item can be set to cost nothing.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int>  PriceBandage;
        [SyncedEntryField] public SyncedEntry<int>  PriceKit;
        [SyncedEntryField] public SyncedEntry<int>  PriceMorphine;
        [SyncedEntryField] public SyncedEntry<int>  PriceEpinephrine;
        [SyncedEntryField] public SyncedEntry<int>  PricePainkillers;
        [SyncedEntryField] public SyncedEntry<int>  PriceAntibiotics;
        [SyncedEntryField] public SyncedEntry<int>  PriceAntifungal;
        [SyncedEntryField] public SyncedEntry<int>  PriceSteroids;
        [SyncedEntryField] public SyncedEntry<int>  PriceSedatives;
        /// <summary>Antibiotics' scrap rarity (vanilla scrap rarity is around 5..60; 0 = no scrap).</summary>
        [SyncedEntryField] public SyncedEntry<int>  AntibioticsRarity;
        /// <summary>Sedatives' scrap rarity (0 = no scrap).</summary>
        [SyncedEntryField] public SyncedEntry<int>  SedativesRarity;

        /// <summary>
        /// Use counts (BandageUses, KitUses, PainkillerUses, AntibioticUses, SedativeUses) are ints
        /// of at least 1, so each item always has at least one use. Times are float seconds.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int>   BandageUses;
        [SyncedEntryField] public SyncedEntry<float> BandageTime;
        [SyncedEntryField] public SyncedEntry<float> BandageHeal;
        [SyncedEntryField] public SyncedEntry<float> BandageHealTime;

        [SyncedEntryField] public SyncedEntry<int>   KitUses;
        [SyncedEntryField] public SyncedEntry<float> KitTime;

        [SyncedEntryField] public SyncedEntry<float> MorphineUseTime;
        [SyncedEntryField] public SyncedEntry<float> MorphineUseDrain;
        [SyncedEntryField] public SyncedEntry<float> PainlessTime;
        [SyncedEntryField] public SyncedEntry<float> PainlessReduction;
        [SyncedEntryField] public SyncedEntry<float> ShallowBreathDrain;
        [SyncedEntryField] public SyncedEntry<float> WindedTime;
        [SyncedEntryField] public SyncedEntry<float> WindedRefill;

        /// <summary>
        /// The on/off toggles are bound without a range, because a bool needs none.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<bool>  ReviveOn;
        [SyncedEntryField] public SyncedEntry<bool>  GoneLeaveBody;
        [SyncedEntryField] public SyncedEntry<float> TeammateUseTime;
        [SyncedEntryField] public SyncedEntry<float> TeammateRange;
        [SyncedEntryField] public SyncedEntry<float> BorrowedTimeLength;
        [SyncedEntryField] public SyncedEntry<float> BorrowedTimeReduction;
        /// <summary>
        /// An int from 1 to 99, default 10: the health a revived player returns with.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int>   BorrowedTimeHealth;
        /// <summary>
        /// An int from 2 to 100, default 20: the health a revived player must be healed to within
        /// BorrowedTimeLength.
        /// </summary>
        [SyncedEntryField] public SyncedEntry<int>   SafeHealth;

        [SyncedEntryField] public SyncedEntry<float> EpiUseTime;
        [SyncedEntryField] public SyncedEntry<float> EpiConcussion;
        [SyncedEntryField] public SyncedEntry<float> RacingHeartTime;
        [SyncedEntryField] public SyncedEntry<int>   EpiHeal;
        [SyncedEntryField] public SyncedEntry<int>   RacingHeartHealth;

        [SyncedEntryField] public SyncedEntry<int>   PainkillerUses;
        [SyncedEntryField] public SyncedEntry<float> PillTime;
        [SyncedEntryField] public SyncedEntry<float> NumbTime;
        [SyncedEntryField] public SyncedEntry<float> NumbReduction;
        [SyncedEntryField] public SyncedEntry<float> PainkillerHeal;
        [SyncedEntryField] public SyncedEntry<float> PainkillerHealTime;

        [SyncedEntryField] public SyncedEntry<int>   AntibioticUses;
        [SyncedEntryField] public SyncedEntry<float> ImmunityTime;

        [SyncedEntryField] public SyncedEntry<float> AntifungalUseTime;
        [SyncedEntryField] public SyncedEntry<float> CleansedTime;
        [SyncedEntryField] public SyncedEntry<int>   AntifungalBloomingDamage;

        [SyncedEntryField] public SyncedEntry<float> SteroidsUseTime;
        [SyncedEntryField] public SyncedEntry<float> PackMuleTime;
        [SyncedEntryField] public SyncedEntry<float> StrainedTime;
        [SyncedEntryField] public SyncedEntry<float> StrainedWeight;

        [SyncedEntryField] public SyncedEntry<int>   SedativeUses;
        [SyncedEntryField] public SyncedEntry<float> CalmTime;

        // client-side display settings (not synced)
        public ConfigEntry<bool>  ShowIconsWithoutEladsHud;
        /// <summary>
        /// Unlike the synced fields above, these use cfg.Bind directly, so the host never overrides
        /// them.
        /// </summary>
        public ConfigEntry<bool>  BorrowedTimeTint;
        public ConfigEntry<bool>  BarColors;
        /// <summary>
        /// Four float entries declared together; each is bound separately in the constructor, with
        /// its own range.
        /// </summary>
        public ConfigEntry<float> IconsOffsetX, IconsOffsetY, IconsSize, BorrowedTimeTintStrength;

        /// <summary>
        /// Set at the start of the constructor, so it points at the newest MedConfig that has been
        /// built.
        /// </summary>
        public static MedConfig Instance { get; private set; }

        /// <summary>
        /// Float description helper: pairs the text with an AcceptableValueRange, so BepInEx keeps
        /// the value between a and b inclusive.
        /// </summary>
        static ConfigDescription R(string d, float a, float b)
            => new ConfigDescription(d, new AcceptableValueRange<float>(a, b));

        /// <summary>
        /// The int counterpart of R, used for prices, use counts, rarities and whole-number health
        /// values.
        /// </summary>
        static ConfigDescription RI(string d, int a, int b)
            => new ConfigDescription(d, new AcceptableValueRange<int>(a, b));

        /// <summary>
        /// Section names for the config file. Each entry names its section through one of these
        /// constants, so entries that share a constant land under the same header.
        /// </summary>
        const string Store = "1. Store", Bandage = "2. Bandage", Kit = "3. First Aid Kit",
                     Morphine = "4. Morphine", Teammates = "5. On a teammate", Epi = "6. Epinephrine",
                     Pills = "7. Painkillers", Anti = "8. Antibiotics", Fungal = "9. Antifungal",
                     Steroids = "10. Steroids", Sedatives = "11. Sedatives", Display = "12. Display";

        /// <summary>
        /// The string passed to the base is the identifier CSync uses for this config; every player
        /// needs the same one for the host's values to match up.
        /// </summary>
        public MedConfig(ConfigFile cfg) : base("Kestrel.FrailtyMedical")
        {
            // Assigned before any binding, so Instance is already set while the constructor is
            // still running.
            Instance = this;

            // This overload takes a plain description string and no range, which is all a bool
            // needs.
            StoreEnabled    = cfg.BindSyncedEntry(Store, "Sell in the store", true,
                "Everything can be bought in the terminal store (bought ones are tools: worth nothing, gone after the last use). " +
                "Painkillers, Antibiotics and Sedatives are also found as scrap. Takes effect the next time you load a lobby.");
            PriceBandage    = cfg.BindSyncedEntry(Store, "Bandage price",        150, RI("Store price.", 1, 9999));
            PriceKit        = cfg.BindSyncedEntry(Store, "First Aid Kit price",  200, RI("Store price.", 1, 9999));
            PriceMorphine   = cfg.BindSyncedEntry(Store, "Morphine price",       250, RI("Store price.", 1, 9999));
            PriceEpinephrine= cfg.BindSyncedEntry(Store, "Epinephrine price",    250, RI("Store price.", 1, 9999));
            PricePainkillers= cfg.BindSyncedEntry(Store, "Painkillers price",    200, RI("Store price.", 1, 9999));
            PriceAntibiotics= cfg.BindSyncedEntry(Store, "Antibiotics price",    250, RI("Store price.", 1, 9999));
            PriceAntifungal = cfg.BindSyncedEntry(Store, "Antifungal price",     250, RI("Store price.", 1, 9999));
            PriceSteroids   = cfg.BindSyncedEntry(Store, "Steroids price",       250, RI("Store price.", 1, 9999));
            PriceSedatives  = cfg.BindSyncedEntry(Store, "Sedatives price",      200, RI("Store price.", 1, 9999));
            // Rarity runs from 0 to 100 with a default of 6. Per its description, 0 means the item
            // never appears as scrap.
            AntibioticsRarity = cfg.BindSyncedEntry(Store, "Antibiotics scrap rarity", 6,
                RI("How often Antibiotics are found as scrap (vanilla scrap is around 5 to 60). 0 = never. Painkillers are the game's own pill bottle and spawn like it.", 0, 100));
            SedativesRarity = cfg.BindSyncedEntry(Store, "Sedatives scrap rarity", 6,
                RI("How often Sedatives are found as scrap. 0 = never.", 0, 100));

            // Default 3 uses and 3.5 s to apply. The heal (0 to 100, default 20) is spread over
            // Heal time (0.5 to 120 s, default 5).
            BandageUses     = cfg.BindSyncedEntry(Bandage, "Uses", 3, RI("Uses per bandage.", 1, 20));
            BandageTime     = cfg.BindSyncedEntry(Bandage, "Use time", 3.5f, R("Seconds you hold [LMB] to put on a bandage (let go = stop).", 0.5f, 30f));
            BandageHeal     = cfg.BindSyncedEntry(Bandage, "Heal", 20f, R("Bandaged: health healed after putting it on (0 = none). Heals even while you bleed.", 0, 100));
            BandageHealTime = cfg.BindSyncedEntry(Bandage, "Heal time", 5f, R("Seconds the Bandaged healing takes.", 0.5f, 120f));

            KitUses         = cfg.BindSyncedEntry(Kit, "Uses", 2, RI("Uses per kit.", 1, 20));
            KitTime         = cfg.BindSyncedEntry(Kit, "Use time", 10f, R("Seconds you hold [LMB] to patch yourself up (let go = stop).", 0.5f, 60f));

            // Minimum inject time is 0.2 s. Drain is a fraction of a full stamina bar per second,
            // from 0 to 2; at the defaults of 3.2 s and 0.15 per second, 0.15 × 3.2 = 0.48 of the
            // bar is lost.
            MorphineUseTime = cfg.BindSyncedEntry(Morphine, "Inject time", 3.2f, R("Seconds it takes to inject yourself (one click; once it starts only dying stops it).", 0.2f, 30));
            MorphineUseDrain= cfg.BindSyncedEntry(Morphine, "Stamina drain per second while injecting", 0.15f, R("Stamina lost per second while it goes in (1 = a full bar; 0.15 x 3.2 s = about half the bar).", 0, 2));
            PainlessTime    = cfg.BindSyncedEntry(Morphine, "Painless time", 180f, R("Seconds of Painless (less damage) and Shallow Breath (sprinting drains more stamina).", 1, 1800));
            // The reduction is capped at 95%. The Numb cap is 90%, the Borrowed Time cap 99%, and
            // no reduction setting can reach 100%.
            PainlessReduction= cfg.BindSyncedEntry(Morphine, "Painless damage reduction %", 60f, R("Painless: you take this much less damage.", 0, 95));
            ShallowBreathDrain= cfg.BindSyncedEntry(Morphine, "Shallow Breath sprint drain", 2f, R("Shallow Breath: sprinting drains this many times the normal stamina (a broken leg is about 2.5).", 1, 5));
            // Winded time may be 0, while Painless time must be at least 1 second.
            WindedTime      = cfg.BindSyncedEntry(Morphine, "Winded time", 60f, R("Seconds of Winded (slower stamina refill, limping) after Painless ends.", 0, 600));
            WindedRefill    = cfg.BindSyncedEntry(Morphine, "Winded refill %", 50f, R("Winded: stamina refills this much slower.", 0, 95));

            // Both teammate settings are floats. Range runs from 1 to 6 meters, default 2.5; use
            // time runs from 0.5 to 30 seconds, default 4.
            TeammateUseTime = cfg.BindSyncedEntry(Teammates, "Use time", 4f, R("Seconds you hold [LMB] to inject a teammate with a pen (Morphine, Epinephrine, Antifungal, Steroids), or a dead teammate's body with Morphine. Letting go or moving apart stops it, and nothing is lost.", 0.5f, 30f));
            TeammateRange   = cfg.BindSyncedEntry(Teammates, "Range", 2.5f, R("How close you need to be to the teammate or the body (meters). A bit farther than this and the injection stops.", 1, 6));
            ReviveOn        = cfg.BindSyncedEntry(Teammates, "Revive dead players", true,
                "Using Morphine on a dead teammate's body brings them back for a short time (Borrowed Time).");
            // Borrowed Time lasts 5 to 900 seconds, default 90.
            BorrowedTimeLength   = cfg.BindSyncedEntry(Teammates, "Borrowed Time length", 90f, R("Seconds the revived player has to get healed to the safe health. Not healed in time (or killed meanwhile) = dead until the end of the day: nothing can revive them.", 5, 900));
            BorrowedTimeReduction= cfg.BindSyncedEntry(Teammates, "Borrowed Time damage reduction %", 90f, R("Borrowed Time: they take this much less damage.", 0, 99));
            BorrowedTimeHealth   = cfg.BindSyncedEntry(Teammates, "Borrowed Time health", 10, RI("They come back with this much health and don't regenerate (vanilla regen is off).", 1, 99));
            // At the defaults a revived player comes back at 10 health and must reach 20, so at
            // least 10 health of healing is needed before Borrowed Time ends.
            SafeHealth           = cfg.BindSyncedEntry(Teammates, "Safe health", 20, RI("Healed to at least this much health (any healing: First Aid Kit, Epinephrine, Painkillers, sodas...) = they survive.", 2, 100));
            GoneLeaveBody   = cfg.BindSyncedEntry(Teammates, "Gone players leave a body", true,
                "On: a player whose Borrowed Time ran out (or who died during it) leaves a normal body that can be carried, " +
                "but nothing can revive it until the day ends (Morphine, BunkbedRevive, UsualScrap's Defibrillator). Off: no body at all.");

            // Epi inject time may go as low as 0.1 s, lower than the 0.2 s minimum of the other
            // pens.
            EpiUseTime      = cfg.BindSyncedEntry(Epi, "Inject time", 3.2f, R("Seconds it takes to inject (one click; once it starts only dying stops it). The healing comes in during this time (Surge).", 0.1f, 30));
            EpiHeal         = cfg.BindSyncedEntry(Epi, "Heal", 90, RI("Health healed while you inject (Surge). Heals even while you bleed.", 1, 100));
            // Racing Heart extra health is 0 to 200 and, per its description, 0 turns Racing Heart
            // off, while Epinephrine heals at least 1.
            RacingHeartHealth= cfg.BindSyncedEntry(Epi, "Racing Heart extra health", 50, RI("Racing Heart: extra health on top of your normal health after the shot. Damage uses it up first. 0 = no Racing Heart.", 0, 200));
            RacingHeartTime = cfg.BindSyncedEntry(Epi, "Racing Heart time", 120f, R("Seconds of Racing Heart. When it ends, what's left of the extra health drains away in 2 seconds. Another shot resets it.", 1, 600));
            EpiConcussion   = cfg.BindSyncedEntry(Epi, "Concussion time", 5f, R("Side effect after the shot: seconds of FrailtyPlus Concussion (0 = none).", 0, 120));

            // Pill time (0.2 to 10 s, default 1.6) is one setting shared by the Painkillers,
            // Antibiotics and Sedatives bound below.
            PainkillerUses  = cfg.BindSyncedEntry(Pills, "Uses", 2, RI("Uses per bottle.", 1, 10));
            PillTime        = cfg.BindSyncedEntry(Pills, "Pill time", 1.6f, R("Seconds it takes to take a pill (Painkillers, Antibiotics and Sedatives; one click).", 0.2f, 10));
            NumbTime        = cfg.BindSyncedEntry(Pills, "Numb time", 30f, R("Seconds of Numb per pill.", 1, 600));
            NumbReduction   = cfg.BindSyncedEntry(Pills, "Numb damage reduction %", 30f, R("Numb: you take this much less damage.", 0, 90));
            // A float from 0 to 200, spread over Regeneration time; at the defaults that is 50
            // health over 60 s.
            PainkillerHeal  = cfg.BindSyncedEntry(Pills, "Regeneration HP", 50f, R("Health healed over time per pill. Doesn't heal while you bleed (FrailtyPlus).", 0, 200));
            PainkillerHealTime= cfg.BindSyncedEntry(Pills, "Regeneration time", 60f, R("Seconds the healing takes.", 1, 600));

            AntibioticUses  = cfg.BindSyncedEntry(Anti, "Uses", 2, RI("Uses per bottle.", 1, 10));
            ImmunityTime    = cfg.BindSyncedEntry(Anti, "Immunity time", 180f, R("Seconds of Immunity: no new FrailtyPlus injuries (bleeding still happens) and no Cadaver spores.", 1, 1800));

            AntifungalUseTime = cfg.BindSyncedEntry(Fungal, "Inject time", 3.2f, R("Seconds it takes to inject (one click; once it starts only dying stops it). While Blooming it plays the First Aid Kit's wrist shot instead, which takes as long as that part of the kit.", 0.2f, 30));
            // An int from 0 to 99, so a single Blooming shot can never be set to cost 100 health.
            AntifungalBloomingDamage= cfg.BindSyncedEntry(Fungal, "Antifungal Blooming damage", 30, RI("Used while Blooming: health it costs when the needle goes in (never below 1 HP). No damage while only Infected.", 0, 99));
            CleansedTime    = cfg.BindSyncedEntry(Fungal, "Cleansed time", 120f, R("Seconds of Cleansed after the shot: Cadaver spores can't infect you.", 1, 900));

            SteroidsUseTime = cfg.BindSyncedEntry(Steroids, "Inject time", 3.2f, R("Seconds it takes to inject (one click; once it starts only dying stops it).", 0.2f, 30));
            PackMuleTime    = cfg.BindSyncedEntry(Steroids, "Pack Mule time", 150f, R("Seconds of Pack Mule: weight doesn't slow you or tire you, and you can carry 2 big items (one in your hands, one in your inventory).", 1, 900));
            // Strained time may be 0. Strained weight is a percentage from 0 to 200, default 25.
            StrainedTime    = cfg.BindSyncedEntry(Steroids, "Strained time", 30f, R("Seconds of Strained after Pack Mule (0 = none).", 0, 600));
            StrainedWeight  = cfg.BindSyncedEntry(Steroids, "Strained weight %", 25f, R("Strained: carried weight slows you and drains stamina this much more.", 0, 200));

            SedativeUses    = cfg.BindSyncedEntry(Sedatives, "Sedatives uses", 2, RI("Uses per bottle.", 1, 10));
            CalmTime        = cfg.BindSyncedEntry(Sedatives, "Calm time", 180f, R("Seconds of Calm: paranoia can't build up, fear doesn't cloud your vision, no coughing spores (and with TZPPlus, Withdrawal eases off faster).", 1, 1800));

            // From here on, cfg.Bind creates plain BepInEx entries that CSync does not sync.
            ShowIconsWithoutEladsHud = cfg.Bind(Display, "Show buff icons without EladsHUD+", true,
                "Client side only. Without EladsHUD+, your buffs and debuffs show as icons with the time left in the bottom-left " +
                "corner, on the same line as FrailtyPlus', TZPPlus' and Drinkable's.");
            IconsOffsetX = cfg.Bind(Display, "Buff icons offset X", 0f, R("Client side only. Move the buff icons (without EladsHUD+) right (+) or left (-).", -400f, 400f));
            IconsOffsetY = cfg.Bind(Display, "Buff icons offset Y", 0f, R("Client side only. Move the buff icons (without EladsHUD+) up (+) or down (-).", -300f, 300f));
            IconsSize    = cfg.Bind(Display, "Buff icon scale", 1f, R("Client side only. Size of the buff icons (without EladsHUD+). 1 = the same as FrailtyPlus' icons.", 0.5f, 2f));
            BorrowedTimeTint     = cfg.Bind(Display, "Borrowed Time red tint", true,
                "Client side only. While you're on Borrowed Time your view gets a red tint and dark edges (no blur; the HUD stays clear).");
            // Tint strength is a float from 0 to 1, default 0.7.
            BorrowedTimeTintStrength = cfg.Bind(Display, "Borrowed Time tint strength", 0.7f, R("Client side only. How strong the red tint is (1 = as strong as FrailtyPlus' Concussed). It gets a little stronger in the last 15 seconds.", 0, 1));
            BarColors        = cfg.Bind(Display, "Bar colors", true, "Client side only. Buffs color the bars: health purple (Painless) or green (Surge), stamina red (Shallow Breath, Winded, Strained) or amber (Pack Mule). EladsHUD+'s bars and the game's stamina meter.");

            // Runs last, after every [SyncedEntryField] field has been bound, so all of them exist
            // when the config is registered with CSync.
            ConfigManager.Register(this);
        }
    }
}
