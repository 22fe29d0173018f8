using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace FrailtyMedical;

/// <summary>
/// Whom a pen is for: the teammate, or the body of a dead one, the local player is looking at.
/// </summary>
[HarmonyPatch]
internal static class Teammate
{
    // Only someone within 35 degrees of the view counts; the smallest angle wins, not the nearest.
    private const float Cone = 35f;
    // Half a metre over the range, since it is measured from the camera to the target's middle.
    private const float Slack = 0.5f;
    private static MedConfig C => MedConfig.Instance;

    /// <summary>Who the pen in the local player's hand points at now; the tips name them.</summary>
    internal static PlayerControllerB Looked;

    /// <summary>Whom a use is for. Null means the user.</summary>
    internal static PlayerControllerB Find(PlayerControllerB player, MedDef def)
    {
        var start = StartOfRound.Instance;
        var cam = player != null ? player.gameplayCamera : null;
        if (def == null || !def.pen || start == null || cam == null) return null;
        PlayerControllerB best = null;
        var bestAngle = Cone;
        foreach (var p in start.allPlayerScripts)
        {
            if (p == null || p == player || !Fits(p, def)) continue;
            var to = Aim(p) - cam.transform.position;
            if (to.magnitude > C.TeammateRange.Value + Slack) continue;
            var a = Vector3.Angle(cam.transform.forward, to);
            if (a < bestAngle)
            {
                bestAngle = a;
                best = p;
            }
        }
        return best;
    }

    // The living are anyone in the game; a body only takes Morphine, and only while revives are on.
    private static bool Fits(PlayerControllerB p, MedDef def)
    {
        if (!p.isPlayerDead) return p.isPlayerControlled;
        if (def.id != MedId.Morphine || !C.ReviveOn.Value || p.deadBody == null || Revive.IsGone(p)) return false;
        // A body someone is carrying is refused, as the host's revive refuses it.
        var grab = p.deadBody.grabBodyObject;
        return grab == null || !grab.isHeld;
    }

    // A body is aimed at its middle; the living halfway between their feet and their eyes.
    private static Vector3 Aim(PlayerControllerB p)
    {
        if (p.isPlayerDead || p.gameplayCamera == null) return Revive.BodyPosition(p);
        return Vector3.Lerp(p.transform.position, p.gameplayCamera.transform.position, 0.5f);
    }

    /// <summary>A use starts: what was looked at no longer counts.</summary>
    internal static void Forget() => Looked = null;

    /// <summary>False once the target is out of reach or has died or come back since the use began.</summary>
    // def goes unused: every pen has the same reach.
    internal static bool StillThere(PlayerControllerB player, PlayerControllerB target, bool wasDead, MedDef def)
    {
        if (player == null || target == null || player.gameplayCamera == null) return false;
        if (target.isPlayerDead != wasDead) return false;
        // The same reach Find allows: the range and its half metre.
        return (Aim(target) - player.gameplayCamera.transform.position).magnitude <= C.TeammateRange.Value + Slack;
    }

    // Each frame the local player's pen looks again, and the tips follow when the target changes.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    [HarmonyPostfix]
    private static void Look(PlayerControllerB __instance)
    {
        if (!Local.Is(__instance)) return;
        try
        {
            var held = __instance.currentlyHeldObjectServer;
            var med = held != null ? held.GetComponent<MedItem>() : null;
            // While a use runs Looked stays forgotten, so the tips show the use and not a new target.
            var now = med != null && med.def != null && !Using.Busy && !__instance.isPlayerDead
                ? Find(__instance, med.def) : null;
            if (now == Looked) return;
            Looked = now;
            if (med != null && med.def != null) Using.SetTips(med);
        }
        catch { }
    }
}
