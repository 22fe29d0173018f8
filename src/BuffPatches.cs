using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FrailtyMedical;

/// <summary>
/// The hub nothing else starts: the local player's frame runs the buffs, the revive countdown,
/// the HUD and Racing Heart, and their damage, stamina, death and limp go through the buffs.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class BuffPatches
{
    // What the others were last told, so the limp is only sent when it changes.
    private static bool limping;
    private static Image tint;

    private static MedConfig C => MedConfig.Instance;

    // The meter as the frame starts, so the postfix can tell what the game's frame did to it.
    [HarmonyPatch("Update"), HarmonyPrefix]
    private static void BeforeUpdate(PlayerControllerB __instance, out float __state) =>
        __state = __instance.sprintMeter;

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void AfterUpdate(PlayerControllerB __instance, float __state)
    {
        if (!Local.Is(__instance)) return;
        // The game moved the meter this frame; only that change is scaled, drain and refill apart.
        var change = __instance.sprintMeter - __state;
        var mul = change < 0f ? Buffs.SprintDrainMul() : Buffs.RefillMul();
        if (change != 0f && mul != 1f) __instance.sprintMeter = Mathf.Clamp01(__state + change * mul);

        Buffs.Tick(__instance);
        Revive.TickLocal(__instance);
        Hud.Update();
        RacingHeart.Update(__instance.isPlayerDead);
        if (Buffs.Limping != limping)
        {
            limping = Buffs.Limping;
            SetLimp(__instance, limping);
            Net.SendLimp(__instance, limping);
        }
        Tint();
    }

    [HarmonyPatch("KillPlayer"), HarmonyPostfix]
    private static void AfterKill(PlayerControllerB __instance)
    {
        if (!Local.Is(__instance) || !__instance.isPlayerDead) return;
        // Killed while on Borrowed Time is gone for the day too; running out marks them itself.
        if (Buffs.Has(BuffKind.BorrowedTime) && !Api.BorrowedTimeRanOut) Revive.MarkGone(__instance);
        Using.DiedMidUse();
    }

    [HarmonyPatch("DamagePlayer"), HarmonyPrefix]
    private static void BeforeDamage(PlayerControllerB __instance, ref int damageNumber)
    {
        if (!Local.Is(__instance)) return;
        // Reduced first, then what is left is taken from Racing Heart's extra before health.
        damageNumber = RacingHeart.Soak(Mathf.RoundToInt(damageNumber * Buffs.DamageMul()));
    }

    /// <summary>Plays a player's limp; remote players get it from their Limp message.</summary>
    internal static void SetLimp(PlayerControllerB p, bool on)
    {
        if (p != null && p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", on);
    }

    internal static void ResetLocal()
    {
        limping = false;
        if (tint != null) tint.gameObject.SetActive(false);
    }

    /// <summary>The Borrowed Time red tint, under the rest of the HUD so that stays clear.</summary>
    private static void Tint()
    {
        var b = Buffs.Get(BuffKind.BorrowedTime);
        var hud = HUDManager.Instance;
        if (b == null || !C.BorrowedTimeTint.Value || hud == null || hud.HUDContainer == null)
        {
            if (tint != null) tint.gameObject.SetActive(false);
            return;
        }
        if (tint == null)
        {
            var go = new GameObject("FrailtyMedical_BorrowedTimeTint", typeof(RectTransform));
            go.transform.SetParent(hud.HUDContainer.transform, false);
            go.transform.SetAsFirstSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            tint = go.AddComponent<Image>();
            tint.raycastTarget = false;
        }
        // Strength 1 is a 0.35 red veil; the last 15 seconds are a third stronger.
        var a = C.BorrowedTimeTintStrength.Value * 0.35f * (b.Left <= 15f ? 1.33f : 1f);
        tint.color = new Color(1f, 0f, 0f, a);
        tint.gameObject.SetActive(true);
    }
}
