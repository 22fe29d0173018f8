/*
 * Patches CadaverGrowthAI and the player so the local player's spore infection and its side
 * effects are held off while certain buffs run. Growth finds the scene's instance and caches it,
 * and Infection reads the player's entry from its playerInfections array by client id. Cure uses
 * both to reset private timers and call the game's own cure. The two infect prefixes skip
 * infection of the local player while SporeProof. FilterBefore hands the immunity timer through
 * Harmony's __state to FilterAfter, which undoes any rise while Cleansed. The Calm patches stop
 * the cough, zero insanity and clear its screen filter.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical;

[HarmonyPatch]
internal static class Cadaver
{
    private static CadaverGrowthAI growth;
    internal static CadaverGrowthAI Growth
    {
        get
        {
            // Searching the scene is costly; retry at most once a second so a newly
            // spawned one is still found.
            if (growth == null && UnityEngine.Time.time - lookedAt > 1f)
            {
                lookedAt = UnityEngine.Time.time;
                growth = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
            }
            return growth;
        }
    }
    /// <summary>
    /// Starts at -10 so the first access searches at once.
    /// </summary>
    private static float lookedAt = -10f;

    private static PlayerInfection Infection(PlayerControllerB p)
    {
        var g = Growth;
        if (g == null || g.playerInfections == null || p == null) return null;
        // The client id doubles as the array index; ids outside the array yield null.
        var index = (int)p.playerClientId;
        return index >= 0 && index < g.playerInfections.Length ? g.playerInfections[index] : null;
    }

    internal static bool Blooming(PlayerControllerB p)
    {
        var i = Infection(p);
        // Blooming means infected with the meter full, at 1 or more.
        return i != null && i.infected && i.infectionMeter >= 1f;
    }

    internal static void Cure(PlayerControllerB p)
    {
        try
        {
            var g = Growth;
            if (g == null || p == null) return;
            var t = Traverse.Create(g);
            // These two resets run before the infection check, so even a player who is not
            // infected gets them.
            t.Field("localPlayerImmunityTimer").SetValue(0f);
            t.Field("stoodInWeedsLastCheck").SetValue(false);
            var info = Infection(p);
            if (info == null || !info.infected) return;
            var id = (int)p.playerClientId;
            // Both the direct call and its Rpc form are made for the same id.
            g.CurePlayer(id);
            g.CurePlayerRpc(id);
            t.Field("hinderingLocalPlayer").SetValue(false);
            if (HUDManager.Instance != null) HUDManager.Instance.cadaverFilter = 0f;
            if (SoundManager.Instance != null)
            {
                SoundManager.Instance.earsRingingTimer = 0f;
                SoundManager.Instance.alternateEarsRinging = false;
            }
            if (g.vinesInHeadAudio != null) g.vinesInHeadAudio.Stop();
            p.poison = 0f;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Antifungal cure: " + e.Message);
        }
    }

    /// <summary>
    /// Returning false skips the original; other players are always let through.
    /// </summary>
    [HarmonyPatch(typeof(CadaverGrowthAI), "InfectPlayer"), HarmonyPrefix]
    private static bool NoInfect(PlayerControllerB playerScript) =>
        !Local.Is(playerScript) || !Buffs.SporeProof;

    [HarmonyPatch(typeof(CadaverGrowthAI), "InfectPlayerRpc"), HarmonyPrefix]
    private static bool NoInfectRpc(int playerId)
    {
        var p = Local.Player;
        // With no local player the original runs; it is skipped only for the local player's id
        // while SporeProof.
        return p == null || playerId != (int)p.playerClientId || !Buffs.SporeProof;
    }

    private static FieldInfo filterField;
    /// <summary>
    /// A separate flag so a failed lookup, which leaves the field null, is not retried.
    /// </summary>
    private static bool filterLooked;
    private static FieldInfo Filter
    {
        get
        {
            if (!filterLooked)
            {
                filterLooked = true;
                filterField = AccessTools.Field(typeof(CadaverGrowthAI), "localPlayerImmunityTimer");
            }
            return filterField;
        }
    }

    /// <summary>While Cleansed, the local immunity timer is not allowed to grow during
    /// InfectPlayers.</summary>
    [HarmonyPatch(typeof(CadaverGrowthAI), "InfectPlayers"), HarmonyPrefix]
    private static void FilterBefore(CadaverGrowthAI __instance, out float __state)
    {
        // -1 means nothing to restore, which assumes the timer itself is never negative.
        __state = -1f;
        try { if (Buffs.Has(BuffKind.Cleansed) && Filter != null) __state = (float)Filter.GetValue(__instance); }
        catch { __state = -1f; }
    }
    /// <summary>
    /// A finalizer runs even if InfectPlayers throws. It only lowers the timer back: 3 before and 5
    /// after restores 3.
    /// </summary>
    [HarmonyPatch(typeof(CadaverGrowthAI), "InfectPlayers"), HarmonyFinalizer]
    private static void FilterAfter(CadaverGrowthAI __instance, float __state)
    {
        if (__state < 0f || Filter == null) return;
        try { if ((float)Filter.GetValue(__instance) > __state) Filter.SetValue(__instance, __state); }
        catch { }
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), "OnLocalPlayerTalk"), HarmonyPrefix]
    private static bool NoCough() => !Buffs.Has(BuffKind.Calm);

    /// <summary>
    /// Runs after other postfixes, so the zeroed insanity is what remains.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SetPlayerSanityLevel"),
        HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void NoParanoia(PlayerControllerB __instance)
    {
        if (!Local.Is(__instance) || !Buffs.Has(BuffKind.Calm)) return;
        __instance.insanityLevel = 0f;
    }

    [HarmonyPatch(typeof(HUDManager), "SetScreenFilters"), HarmonyPostfix]
    private static void ClearHead(HUDManager __instance)
    {
        if (!Buffs.Has(BuffKind.Calm) || __instance.insanityScreenFilter == null) return;
        __instance.insanityScreenFilter.weight = 0f;
    }
}
