// Stand-in for the Frailty mod (Chaos.Frailty): timed injury conditions per player, its API, its health sync and its HUD row.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Frailty.Manager;
using Frailty.Patches;
using GameNetcodeStuff;
using UnityEngine;

namespace Frailty
{
    public static class FrailtyApi
    {
        // The local player's manager, added to the player on first use.
        public static ConditionManager Local
        {
            get
            {
                GameNetworkManager g = GameNetworkManager.Instance;
                return g != null ? ConditionManager.For(g.localPlayerController) : null;
            }
        }

        public static bool Has(ConditionType t)
        {
            ConditionManager m = Local;
            return m != null && m.Get(t) != null;
        }

        public static void CureAll()
        {
            ConditionManager m = Local;
            if (m != null) m.conditions.Clear();
        }

        // Heavy bleeds stop healing; healing nobody accepted is undone while they last.
        public static bool HealingBlocked
        {
            get
            {
                ConditionManager m = Local;
                return m != null && (m.Get(ConditionType.BleedingWound) != null || m.Get(ConditionType.LongWoundBleed) != null);
            }
        }

        // The local player's current health is legitimate, even if it went up.
        public static void AcceptHealth()
        {
            ConditionManager m = Local;
            if (m != null && m.player != null) m.acceptedHealth = m.player.health;
        }
    }
}

namespace Frailty.Manager
{
    public enum ConditionType
    {
        Wounded, GrazeWounded, BleedingWound, LongWoundBleed,
        Concussion, BrokenLeg, Sprained,
        Drowning, Suffocating, BurningUp
    }

    public class Condition
    {
        public ConditionType Type;
        public float TimeLeft;
    }

    public class ConditionManager : MonoBehaviour
    {
        public enum StackMode { Independant, Reset, Extend }

        public PlayerControllerB player;
        public readonly List<Condition> conditions = new List<Condition>();
        internal int acceptedHealth = -1;

        public static ConditionManager For(PlayerControllerB p)
        {
            if (p == null) return null;
            ConditionManager m = p.GetComponent<ConditionManager>();
            if (m == null)
            {
                m = p.gameObject.AddComponent<ConditionManager>();
                m.player = p;
                m.acceptedHealth = p.health;
            }
            return m;
        }

        // Reset restarts an existing one, Extend adds time to it, Independant always adds another.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Condition AddCondition(ConditionType type, float duration, StackMode stackMode = StackMode.Reset, bool forceApply = false)
        {
            if (!forceApply && player != null && player.isPlayerDead) return null;
            Condition c = Get(type);
            if (c != null && stackMode == StackMode.Reset)
            {
                c.TimeLeft = duration;
                return c;
            }
            if (c != null && stackMode == StackMode.Extend)
            {
                c.TimeLeft += duration;
                return c;
            }
            c = new Condition { Type = type, TimeLeft = duration };
            conditions.Add(c);
            return c;
        }

        // Exactly one of this type with this time left.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Condition SetCondition(ConditionType type, float duration)
        {
            conditions.RemoveAll(c => c.Type == type);
            if (duration <= 0f) return null;
            var n = new Condition { Type = type, TimeLeft = duration };
            conditions.Add(n);
            return n;
        }

        public void RemoveCondition(ConditionType type, bool all = true)
        {
            if (all) conditions.RemoveAll(c => c.Type == type);
            else
            {
                Condition c = Get(type);
                if (c != null) conditions.Remove(c);
            }
        }

        public Condition Get(ConditionType type) => conditions.Find(c => c.Type == type);

        private void Update()
        {
            // Death ends every condition.
            if (player != null && player.isPlayerDead) conditions.Clear();
            foreach (Condition c in conditions) c.TimeLeft -= Time.deltaTime;
            conditions.RemoveAll(c => c.TimeLeft <= 0f);
        }

        private void LateUpdate()
        {
            if (player == null || this != FrailtyApi.Local) return;
            if (FrailtyApi.HealingBlocked && player.health > acceptedHealth) player.health = acceptedHealth;
            acceptedHealth = player.health;
            HUDPatch.Refresh(this);
        }
    }

    // Every peer of this process shares the player objects, so there is nothing to send.
    public static class HealthSync
    {
        public static void Send(PlayerControllerB p) { }
    }
}

namespace Frailty.Patches
{
    public static class HUDPatch
    {
        // Frailty's own icon row: one active child per condition of the local player.
        public static GameObject conditionHud;

        internal static void Refresh(ConditionManager m)
        {
            if (conditionHud == null)
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null || hud.HUDContainer == null) return;
                conditionHud = new GameObject("FrailtyConditions");
                conditionHud.AddComponent<CanvasGroup>();
                conditionHud.transform.SetParent(hud.HUDContainer.transform, false);
            }
            Transform row = conditionHud.transform;
            while (row.childCount < m.conditions.Count) new GameObject("Condition").transform.SetParent(row, false);
            for (int i = 0; i < row.childCount; i++)
            {
                bool on = i < m.conditions.Count;
                GameObject icon = row.GetChild(i).gameObject;
                if (on) icon.name = m.conditions[i].Type.ToString();
                if (icon.activeSelf != on) icon.SetActive(on);
            }
        }
    }
}

namespace Frailty.Buffs
{
    // The namespace is imported by the plug-in; nothing in it is used.
    public static class _Placeholder
    {
    }
}
