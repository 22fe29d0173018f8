using Frailty;
using Frailty.Manager;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using UnityEngine;
namespace FrailtyMedical
{
	// What the medicines do to Frailty's conditions.
	[HarmonyPatch]
	internal static class Injuries
	{
		private static ConditionManager M => FrailtyApi.Local;

		// Which Frailty conditions count as bleeds
		internal static bool IsBleed(ConditionType t) =>
			t == ConditionType.Wounded || t == ConditionType.GrazeWounded || t == ConditionType.BleedingWound;
		internal static bool IsGameState(ConditionType t) =>
			t == ConditionType.Drowning || t == ConditionType.Suffocating || t == ConditionType.BurningUp;

		// Frailty's anti-healing penalty; false when Frailty can't be reached
		internal static bool HealingBlocked
		{
			// Any exception reads as not blocked, so healing goes ahead when the API can't be
			// reached.
			get { try { return FrailtyApi.HealingBlocked; } catch { return false; } }
		}

		internal static void AcceptHealth() { try { FrailtyApi.AcceptHealth(); } catch { } }

		internal static bool Bleeding() =>
			FrailtyApi.Has(ConditionType.Wounded) ||
			FrailtyApi.Has(ConditionType.GrazeWounded) ||
			FrailtyApi.Has(ConditionType.BleedingWound);

		// A bleeding wound becomes a plain wound lasting what it had left, kept
		// between 10 and 45 seconds; without one, the lighter wounds are removed
		internal static void Bandage()
		{
			var m = M;
			if (m == null) return;
			var bleed = m.Get(ConditionType.BleedingWound);
			if (bleed != null)
			{
				// A bleed with 3s left becomes a 10s wound, and one with 60s left becomes 45s.
				float left = Mathf.Clamp(bleed.TimeLeft, 10f, 45f);
				m.RemoveCondition(ConditionType.BleedingWound, true);
				// Wounded counts as a bleed, so Block lets this through even while immune.
				m.AddCondition(ConditionType.Wounded, left, ConditionManager.StackMode.Independant, false);
				return;
			}
			// Reached only without a bleeding wound. One bandage downgrades a heavy bleed or
			// clears light ones, never both.
			m.RemoveCondition(ConditionType.Wounded, true);
			m.RemoveCondition(ConditionType.GrazeWounded, true);
		}

		// Every condition, through Frailty's own cure
		internal static void ClearAll() =>
			FrailtyApi.CureAll();

		// Everything except bleeds and game states
		internal static void ClearAllButBleeding()
		{
			var m = M;
			if (m == null) return;
			// Every enum value is tried, including ones the player doesn't have.
			foreach (ConditionType t in Enum.GetValues(typeof(ConditionType)))
				if (!IsBleed(t) && !IsGameState(t)) m.RemoveCondition(t, true);
		}

		// Concussion through Frailty for the given seconds
		internal static void Concuss(float seconds)
		{
			if (seconds <= 0f) return;
			M?.AddCondition(ConditionType.Concussion, seconds, ConditionManager.StackMode.Independant, forceApply: true);
		}

		// Push the player's health over through Frailty's health sync
		internal static void SyncHealth(PlayerControllerB p)
		{
			try { HealthSync.Send(p); } catch { }
		}

		// While immune, the local player only gets bleeds and game states
		[HarmonyPatch(typeof(ConditionManager), "AddCondition")]
		[HarmonyPrefix]
		private static bool Block(PlayerControllerB ___player, ConditionType type, ref Condition __result)
		{
			// Only the local player's manager is blocked. Other players' conditions still apply.
			if (!Buffs.Has(BuffKind.Immunity) || IsBleed(type) || IsGameState(type) || !Local.Is(___player)) return true;
			// Callers of a blocked AddCondition receive null.
			__result = null;
			return false;
		}

		// The same for SetCondition
		[HarmonyPatch(typeof(ConditionManager), "SetCondition")]
		[HarmonyPrefix]
		private static bool BlockSet(PlayerControllerB ___player, ConditionType type) =>
			!Buffs.Has(BuffKind.Immunity) || IsBleed(type) || IsGameState(type) || !Local.Is(___player);
	}
}
