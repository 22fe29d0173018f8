/*
 * Keeps the local player's timed states in a table keyed by kind, so each kind has at most one
 * entry, with start, stack and end times measured against Time.time. Tick takes the player and
 * pays out any heal an entry carries. It then drops the entries whose end has passed and starts
 * their follow-ups, such as Winded after Painless or Strained after PackMule. The multiplier
 * methods and properties only check which kinds are present, so callers can scale damage, sprint
 * drain, stamina refill and felt weight from them.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace FrailtyMedical;

/// <summary>Timed states on the local player.</summary>
public static class Buffs
{
    private static readonly Dictionary<BuffKind, Buff> active = new();
    /// <summary>
    /// Reused scratch list: Tick collects finished entries here first and removes them after the
    /// loop, because removing from the dictionary while enumerating its Values would throw.
    /// </summary>
    private static readonly List<Buff> expired = new();

    public static IEnumerable<Buff> All => active.Values;

    private static MedConfig C => MedConfig.Instance;

    public static bool Has(BuffKind k) => active.ContainsKey(k);

    public static Buff Get(BuffKind k) => active.TryGetValue(k, out var b) ? b : null;

    /// <summary>Extend or start; the longer of the two remaining times wins.</summary>
    public static Buff Add(BuffKind k, float seconds)
    {
        // A duration of zero or less returns null and leaves any existing entry as it was.
        if (seconds <= 0f) return null;
        if (!active.TryGetValue(k, out var b))
        {
            b = new Buff { kind = k, end = UnityEngine.Time.time + seconds, length = seconds };
            active[k] = b;
        }
        else if (b.Left < seconds)
        {
            b.end = UnityEngine.Time.time + seconds;
            b.length = seconds;
        }
        return b;
    }

    /// <summary>Adds time on top of what remains rather than replacing it.</summary>
    public static Buff AddStacking(BuffKind k, float seconds)
    {
        if (seconds <= 0f) return null;
        if (!active.TryGetValue(k, out var b)) return Add(k, seconds);
        // With 10 s left, stacking 6 s sets end to now + 16; length is never shortened.
        var left = b.Left + seconds;
        b.end = UnityEngine.Time.time + left;
        b.length = Mathf.Max(b.length, left);
        return b;
    }

    public static void Remove(BuffKind k) => active.Remove(k);

    public static void Clear() => active.Clear();

    public static bool IsDebuff(BuffKind k) =>
        k == BuffKind.ShallowBreath || k == BuffKind.Winded
        || k == BuffKind.BorrowedTime || k == BuffKind.Strained;

    /// <summary>
    /// Whole HP granted by every buff since the last SyncHealth, shared across all entries.
    /// </summary>
    private static int healedSinceSync;

    internal static void Tick(PlayerControllerB player)
    {
        if (active.Count == 0) return;
        // Death drops every entry without running the expiry follow-ups below.
        if (player.isPlayerDead) { Clear(); return; }
        var dt = UnityEngine.Time.deltaTime;

        expired.Clear();
        foreach (var b in active.Values)
        {
            // Healing runs before the expiry check, so an entry still pays out on its final frame.
            if (b.healLeft > 0f || b.healPending > 0f) Heal(player, b, dt);
            if (UnityEngine.Time.time >= b.end) expired.Add(b);
        }
        foreach (var b in expired)
        {
            active.Remove(b.kind);
            // The follow-up is added to the dictionary, not to the list being looped over, so the
            // loop stays valid.
            if (b.kind == BuffKind.Painless && b.windedAfter > 0f) Add(BuffKind.Winded, b.windedAfter);
            if (b.kind == BuffKind.BorrowedTime) Revive.BorrowedTimeRanOut(player);
            if (b.kind == BuffKind.RacingHeart) RacingHeart.Drain();
            if (b.kind == BuffKind.PackMule)
            {
                PackMule.End(player);
                if (b.strainedAfter > 0f) Add(BuffKind.Strained, b.strainedAfter);
            }
        }
        // Reached only when some buff was active at the start of the frame, because of the early
        // return above.
        PackMule.Tick(player);
    }

    private static void Heal(PlayerControllerB player, Buff b, float dt)
    {
        var blocked = b.kind == BuffKind.Regeneration && Injuries.HealingBlocked;
        // Spreads the remaining heal over the remaining time, treating that time as at least 0.05
        // s: 20 HP over 10 s gives 2 HP/s, so 0.04 HP in a 0.02 s frame.
        var rate = b.healLeft / Mathf.Max(0.05f, b.Left);
        var spend = Mathf.Min(b.healLeft, rate * dt);
        // Within a frame of expiry, pay out everything that is left.
        if (UnityEngine.Time.time + dt >= b.end || b.healLeft - spend < 0.01f) spend = b.healLeft;
        b.healLeft -= spend;
        b.healPending += spend;

        // Fractions collect in healPending. Mid-run only whole points leave it, floored with a
        // 0.001 tolerance. The final payout rounds what is left, so 0.6 becomes 1.
        int gain;
        if (b.healLeft <= 0f)
        {
            b.healLeft = 0f;
            gain = Mathf.RoundToInt(b.healPending);
            b.healPending = 0f;
            if (gain <= 0) return;
        }
        else
        {
            gain = Mathf.FloorToInt(b.healPending + 0.001f);
            if (gain <= 0) return;
            b.healPending = Mathf.Max(0f, b.healPending - gain);
        }

        // The pending amount is already spent at this point, so HP held back by full health or
        // blocked Regeneration is lost, not deferred.
        if (player.health >= 100 || blocked) return;
        player.health = Mathf.Min(100, player.health + gain);
        if (b.kind == BuffKind.Bandaged || b.kind == BuffKind.Surge) Injuries.AcceptHealth();
        HUDManager.Instance.UpdateHealthUI(player.health, false);
        if (player.health >= 20 && player.criticallyInjured) player.MakeCriticallyInjured(false);

        healedSinceSync += gain;
        // Syncs every 5 HP, on reaching 100, or when less than 1 HP of heal remains.
        if (healedSinceSync >= 5 || player.health >= 100 || b.healLeft < 1f)
        {
            healedSinceSync = 0;
            Injuries.SyncHealth(player);
        }
    }

    /// <summary>Multiplies everything that damages you.</summary>
    public static float DamageMul()
    {
        // Reductions multiply rather than add: Numb at 50 and Painless at 50 give 0.25. Each
        // factor is clamped to 0..1.
        var m = 1f;
        if (Has(BuffKind.Numb)) m *= 1f - Mathf.Clamp01(C.NumbReduction.Value / 100f);
        if (Has(BuffKind.Painless)) m *= 1f - Mathf.Clamp01(C.PainlessReduction.Value / 100f);
        if (Has(BuffKind.BorrowedTime)) m *= 1f - Mathf.Clamp01(C.BorrowedTimeReduction.Value / 100f);
        return m;
    }

    public static float SprintDrainMul()
    {
        if (!Has(BuffKind.ShallowBreath)) return 1f;
        // Never below 1, so this can only make sprinting cost more.
        return Mathf.Max(1f, C.ShallowBreathDrain.Value);
    }

    public static float RefillMul()
    {
        if (!Has(BuffKind.Winded)) return 1f;
        return 1f - Mathf.Clamp01(C.WindedRefill.Value / 100f);
    }

    public static bool Limping => Has(BuffKind.Winded);

    public static bool SporeProof => Has(BuffKind.Immunity) || Has(BuffKind.Cleansed);

    public static float FeltWeight(float weight)
    {
        if (Has(BuffKind.PackMule)) return 1f;
        if (Has(BuffKind.Strained))
        {
            var over = Mathf.Max(0f, weight - 1f);
            // Only weight above 1 is scaled: 1.3 with StrainedWeight 50 gives 1 + 0.3 × 1.5 =
            // 1.45. PackMule overrides Strained.
            return 1f + over * (1f + Mathf.Max(0f, C.StrainedWeight.Value) / 100f);
        }
        return weight;
    }
}
