/*
 * Wraps the local player's Frailty ConditionManager for the medical items: converting or removing
 * bleeds, clearing conditions, adding concussion and sending a health sync. Two Harmony prefixes
 * on ConditionManager skip AddCondition and SetCondition for the local player while the Immunity
 * buff is active, except for bleed types, which still apply. The blocking and clearing code share
 * IsBleed as their list of bleed types.
 */
using GameNetcodeStuff;
using Frailty;
using Frailty.Manager;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;
using UnityEngine;

namespace FrailtyMedical;

/// <summary>
/// All our touches of Frailty. FrailtyApi.Local is the local player's ConditionManager.
/// </summary>
[HarmonyPatch]
internal static class Injuries
{
    private static ConditionManager M => FrailtyApi.Local;

    internal static bool IsBleed(ConditionType t) =>
        t is ConditionType.LongWoundBleed or ConditionType.SoreArm or ConditionType.WrappedWoundBleed;

    internal static bool Bleeding() =>
        FrailtyApi.Has(ConditionType.LongWoundBleed) || FrailtyApi.Has(ConditionType.SoreArm) || FrailtyApi.Has(ConditionType.WrappedWoundBleed);

    /// <summary>A wrapped bleed is replaced by an open one with its time left, clamped to 10–45s;
    /// otherwise the open bleeds are removed.</summary>
    internal static void Bandage()
    {
        ConditionManager m = M;
        if (m == null) return;
        Condition wrapped = m.Get(ConditionType.WrappedWoundBleed);
        if (wrapped != null)
        {
            // For example, a wrapped bleed with 60s left becomes a 45s open bleed, and one with 3s
            // left becomes 10s.
            float left = Mathf.Clamp(wrapped.TimeLeft, 10f, 45f);
            m.RemoveCondition(ConditionType.WrappedWoundBleed);
            m.AddCondition(ConditionType.LongWoundBleed, left, ConditionManager.StackMode.Reset, false);
            return;
        }
        m.RemoveCondition(ConditionType.LongWoundBleed);
        m.RemoveCondition(ConditionType.SoreArm);
    }

    internal static void ClearAll() => FrailtyApi.CureAll();

    /// <summary>Removes every condition except the bleeds.</summary>
    internal static void ClearAllButBleeding()
    {
        ConditionManager m = M;
        if (m == null) return;
        // Removes every enum value in turn except the bleeds.
        foreach (ConditionType t in System.Enum.GetValues(typeof(ConditionType)))
            if (!IsBleed(t)) m.RemoveCondition(t);
    }

    internal static void Concuss(float seconds)
    {
        // Zero or negative durations add nothing.
        if (seconds > 0f) M?.AddCondition(ConditionType.Concussion, seconds, stackMode: ConditionManager.StackMode.Reset, true);
    }

    internal static void SyncHealth(PlayerControllerB p)
    {
        // Any exception from the sync is swallowed, so it can't break the caller.
        try { HealthSync.Send(p); }
        catch { }
    }

    [HarmonyPatch(typeof(ConditionManager), nameof(ConditionManager.AddCondition)), HarmonyPrefix]
    private static bool Block(PlayerControllerB ___player, ConditionType type, ref Condition __result)
    {
        // Returning true runs the original. Immunity blocks only non-bleed conditions, and only on
        // the local player's manager.
        if (!Buffs.Has(BuffKind.Immunity) || IsBleed(type) || !Local.Is(___player)) return true;
        // Skipping the original leaves the caller a null Condition.
        __result = null;
        return false;
    }

    [HarmonyPatch(typeof(ConditionManager), "SetCondition"), HarmonyPrefix]
    private static bool BlockSet(PlayerControllerB ___player, ConditionType type)
    {
        return !Buffs.Has(BuffKind.Immunity) || IsBleed(type) || !Local.Is(___player);
    }
}
