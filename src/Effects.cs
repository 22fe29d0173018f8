/*
 * Applies each medicine by its MedDef id. Begin opens channel buffs when a use starts, Abort drops
 * them if the use is interrupted, and Apply settles the effect once the use completes. ApplyGiven
 * handles pens injected by a teammate. Health rises by two routes: Heal loads healLeft on a buff
 * for Buffs.Tick to pay out over time, and SetHealth raises health at once, clamps it, syncs it
 * and updates the HUD. Others resets drunkenness and, through reflection, debuffs kept by other
 * add-ons; Drinkable locates one of them by its plugin GUID.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace FrailtyMedical;

internal static class Effects
{
    private static MedConfig C => MedConfig.Instance;

    internal static void Begin(PlayerControllerB player, MedDef d, float time)
    {
        switch (d.id)
        {
            // The channel time given to Begin also becomes the Surge length, so its heal is spread
            // over the cast.
            case MedId.Epinephrine: Heal(BuffKind.Surge, C.EpiHeal.Value, time); break;
            case MedId.Antifungal: Buffs.Add(BuffKind.Purge, time); break;
        }
    }

    /// <summary>The cast was interrupted: drop what Begin opened.</summary>
    internal static void Abort(MedDef d)
    {
        if (d.id == MedId.Epinephrine) Buffs.Remove(BuffKind.Surge);
        if (d.id == MedId.Antifungal) Buffs.Remove(BuffKind.Purge);
    }

    internal static void Apply(PlayerControllerB player, MedDef d)
    {
        switch (d.id)
        {
            case MedId.Bandage:
                Injuries.Bandage();
                if (C.BandageHeal.Value > 0f) Heal(BuffKind.Bandaged, C.BandageHeal.Value, C.BandageHealTime.Value);
                break;

            case MedId.FirstAidKit:
                Injuries.ClearAll();
                SetHealth(player, 100);
                break;

            case MedId.Morphine:
                // The value set on the returned entry makes Buffs.Tick add Winded when Painless
                // ends. Any current Winded is cleared now.
                Buffs.Add(BuffKind.Painless, C.PainlessTime.Value).windedAfter = C.WindedTime.Value;
                Buffs.Add(BuffKind.ShallowBreath, C.PainlessTime.Value);
                Buffs.Remove(BuffKind.Winded);
                break;

            case MedId.Epinephrine:
            {
                var surge = Buffs.Get(BuffKind.Surge);
                // Pays out the unpaid Surge heal at once: 12.3 left plus 0.4 pending adds 13 HP.
                // Less than 1 HP is dropped.
                if (surge != null && surge.healLeft + surge.healPending >= 1f)
                    SetHealth(player, player.health + Mathf.RoundToInt(surge.healLeft + surge.healPending));
                Buffs.Remove(BuffKind.Surge);
                RacingHeart.Start(C.RacingHeartHealth.Value, C.RacingHeartTime.Value);
                Injuries.Concuss(C.EpiConcussion.Value);
                break;
            }

            case MedId.Painkillers:
                Buffs.Add(BuffKind.Numb, C.NumbTime.Value);
                if (C.PainkillerHeal.Value > 0f)
                    Heal(BuffKind.Regeneration, C.PainkillerHeal.Value, C.PainkillerHealTime.Value);
                break;

            case MedId.Antibiotics:
                Injuries.ClearAllButBleeding();
                Others.ClearDebuffs(player);
                Buffs.Add(BuffKind.Immunity, C.ImmunityTime.Value);
                break;

            case MedId.Antifungal:
                // Purge, opened by Begin, ends here before the cure itself runs.
                Buffs.Remove(BuffKind.Purge);
                Cadaver.Cure(player);
                Buffs.Add(BuffKind.Cleansed, C.CleansedTime.Value);
                break;

            case MedId.Steroids:
                Buffs.Remove(BuffKind.Strained);
                // Strained is removed first. strainedAfter makes it return for StrainedTime once
                // PackMule expires.
                Buffs.Add(BuffKind.PackMule, C.PackMuleTime.Value).strainedAfter = C.StrainedTime.Value;
                break;

            case MedId.Sedatives:
                // Clear it now rather than leaving it to fade.
                player.insanityLevel = 0f;
                Buffs.Add(BuffKind.Calm, C.CalmTime.Value);
                break;
        }
    }

    /// <summary>A teammate's gift. Injections only.</summary>
    internal static void ApplyGiven(PlayerControllerB player, MedDef d, PlayerControllerB giver)
    {
        // Only pens are accepted; anything else is ignored without a tip.
        if (d == null || !d.pen) return;
        switch (d.id)
        {
            // Instant rather than a channel.
            case MedId.Epinephrine:
                // Given epinephrine adds EpiHeal at once instead of through a Surge channel.
                SetHealth(player, player.health + C.EpiHeal.Value);
                RacingHeart.Start(C.RacingHeartHealth.Value, C.RacingHeartTime.Value);
                Injuries.Concuss(C.EpiConcussion.Value);
                break;
            case MedId.Antifungal:
                // A blooming player takes the blooming hurt before being cured.
                if (Cadaver.Blooming(player)) Using.BloomingHurt(player);
                Apply(player, d);
                break;
            default:
                Apply(player, d);
                break;
        }
        // A failure to show the tip is swallowed, so the effect above still stands.
        try
        {
            var from = giver != null ? giver.playerUsername : "A teammate";
            HUDManager.Instance.DisplayTip(d.itemName, from + " gave you " + d.itemName + ".", false, false, "LC_Tip1");
        }
        catch { }
    }

    /// <summary>Folds into an open run: the heal still left is kept and the new amount
    /// added on top, except for Surge, which starts over. Bandages stack their time.</summary>
    private static void Heal(BuffKind kind, float hp, float seconds)
    {
        // With 5 HP still unpaid on Bandaged, a new 10 HP bandage sets healLeft to 15. The old
        // entry and its healPending are kept, because Add and AddStacking return the same object.
        var old = Buffs.Get(kind);
        var left = old != null ? old.healLeft : 0f;
        // For Surge the old entry is removed, so Add creates a fresh one and the leftover heal is
        // dropped.
        if (kind == BuffKind.Surge && old != null) { left = 0f; Buffs.Remove(kind); }
        var b = kind == BuffKind.Bandaged ? Buffs.AddStacking(kind, seconds) : Buffs.Add(kind, seconds);
        if (b != null) b.healLeft = left + hp;
    }

    internal static void SetHealth(PlayerControllerB player, int hp)
    {
        // Clamped to 1..100 and never lowers health: asking for 30 at 40 HP does nothing.
        hp = Mathf.Clamp(hp, 1, 100);
        if (hp <= player.health) return;
        player.health = hp;
        Injuries.AcceptHealth();
        HUDManager.Instance.UpdateHealthUI(hp, false);
        HUDManager.Instance.SetCracksOnVisor(hp);
        if (hp >= 20 && player.criticallyInjured) player.MakeCriticallyInjured(false);
        Injuries.SyncHealth(player);
    }
}

internal static class Others
{
    /// <summary>Clears drunkenness and the debuffs other installed add-ons keep on the
    /// player.</summary>
    internal static void ClearDebuffs(PlayerControllerB player)
    {
        player.drunkness = 0f;
        player.drunknessInertia = 0f;
        try
        {
            if (!Drinkable.Find(out var asm, out var ns)) return;
            var kind = asm.GetType(ns + ".BuffKind");
            var remove = asm.GetType(ns + ".Buffs")?.GetMethod("Remove", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (kind == null || remove == null) return;
            foreach (var name in new[] { "Hyponatremia", "Dehydration" })
                remove.Invoke(null, new[] { System.Enum.Parse(kind, name) });
        }
        catch (System.Exception e) { Plugin.Log.LogDebug("Drinkable debuffs: " + e.Message); }

        try
        {
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                // Matched by the plugin's metadata name, not by GUID.
                if (info.Instance == null || info.Metadata.Name != "TZPPlus") continue;
                var type = info.Instance.GetType().Assembly.GetType("TZPPlus.LethalDose");
                // Its auto-property backing field.
                var withdrawal = type?.GetField("<WithdrawalLeft>k__BackingField",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (withdrawal == null) continue;
                withdrawal.SetValue(null, 0f);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogDebug("TZPPlus withdrawal: " + e.Message); }
    }
}

internal static class Drinkable
{
    /// <summary>
    /// Key looked up in BepInEx's loaded plugin table.
    /// </summary>
    internal const string Guid = "Miles.Drinkable";

    internal static bool Installed
    {
        get
        {
            System.Reflection.Assembly asm;
            string ns;
            return Find(out asm, out ns);
        }
    }

    internal static bool Find(out System.Reflection.Assembly asm, out string ns)
    {
        asm = null;
        ns = null;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info)
            || info.Instance == null) return false;
        // The assembly and namespace come from the plugin's own instance type, so reflection
        // elsewhere can build type names from them.
        asm = info.Instance.GetType().Assembly;
        ns = info.Instance.GetType().Namespace;
        return true;
    }
}
