using System;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace FrailtyMedical
{
    /// <summary>
    /// Extra health from an item, shown in the Custom HUD mod's health bar when that
    /// mod is installed.
    ///
    /// The extra holds while the buff lasts and then drains away over a couple of
    /// seconds. Hits use it up before they reach the health bar.
    /// </summary>
    internal static class RacingHeart
    {
        private const float DrainTime = 2f;
        private static float extra;
        /// <summary>
        /// -10 keeps Extra at 0 until Drain runs, since more than DrainTime has passed.
        /// </summary>
        private static float drainStart = -10f;
        private static float drainFrom;
        private static bool looked;
        private static Action<float> setExtra;
        private static float lastSent = -1f;

        /// <summary>
        /// The amount shown right now: it holds until the buff ends and then falls away
        /// over a couple of seconds, rather than going the instant the buff ends.
        /// </summary>
        internal static float Extra
        {
            get
            {
                if (Buffs.Has(BuffKind.RacingHeart)) return extra;
                float ago = Time.time - drainStart;
                // Example: drainFrom 30, 0.5 s after Drain, gives 30 × (1 - 0.25) = 22.5.
                return ago >= DrainTime ? 0f : drainFrom * (1f - ago / DrainTime);
            }
        }

        /// <summary>
        /// Starting over replaces what is there rather than adding to it, and the
        /// extra ends with the buff.
        /// </summary>
        internal static void Start(int amount, float seconds)
        {
            // A zero or negative amount or time is ignored, and any current buff stays.
            if (amount <= 0 || seconds <= 0f) return;
            Buffs.Remove(BuffKind.RacingHeart);
            Buffs.Add(BuffKind.RacingHeart, seconds);
            extra = amount;
            // Resetting the drain keeps a drain still running from an earlier buff from showing
            // again.
            drainStart = -10f;
        }

        internal static void Drain()
        {
            // extra is zeroed, so nothing shows while the buff is still listed. The drain only
            // shows once the buff is gone.
            drainFrom = extra;
            drainStart = Time.time;
            extra = 0f;
        }

        internal static void Clear()
        {
            Buffs.Remove(BuffKind.RacingHeart);
            extra = 0f;
            drainStart = -10f;
        }

        /// <summary>
        /// Damage before it is done to the bar. The spare is used first, for the whole
        /// of the hit or what it holds; anything left goes to the bar like any other hit.
        /// </summary>
        internal static int Soak(int damage)
        {
            if (Buffs.Has(BuffKind.RacingHeart))
            {
                // Example: extra 10, hit 25. Takes 10 and returns 15. Under 0.5 left, the extra
                // and the buff both end.
                float took = Mathf.Min(extra, damage);
                extra -= took;
                if (extra < 0.5f) { extra = 0f; Buffs.Remove(BuffKind.RacingHeart); }
                return damage - Mathf.RoundToInt(took);
            }
            // During the drain a hit lowers drainFrom. Example: 22.5 showing from drainFrom 30,
            // hit 10, so nothing reaches the bar and drainFrom becomes 20.
            float have = Extra;
            if (have <= 0f) return damage;
            float soaked = Mathf.Min(have, damage);
            drainFrom = Mathf.Max(0f, drainFrom - soaked);
            return damage - Mathf.RoundToInt(soaked);
        }

        internal static void Update(bool dead)
        {
            if (dead)
            {
                if (extra > 0f || Extra > 0f) Clear();
            }
            float e = Mathf.Max(0f, Extra);
            // Sent only on a change of at least 0.01. lastSent starting at -1 makes the first
            // value always go out.
            if (Mathf.Abs(e - lastSent) < 0.01f) return;
            lastSent = e;
            EnsureApi();
            // After the call throws, the delegate is dropped. With looked still set, it is never
            // looked up again.
            try { if (setExtra != null) setExtra(e); } catch { setExtra = null; }
        }

        private static void EnsureApi()
        {
            if (looked) return;
            looked = true;
            try
            {
                PluginInfo info;
                // Casting to object checks for a plain null reference, bypassing Unity's own == on
                // the plugin.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos
                        .TryGetValue("me.eladnlg.customhud", out info) || (object)info.Instance == null)
                    return;
                Type api = info.Instance.GetType().Assembly.GetType("CustomHUD.StatusApi");
                MethodInfo m = api == null ? null : api.GetMethod(
                    "SetExtraHealth", BindingFlags.Public | BindingFlags.Static);
                if (m != null)
                    setExtra = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), m);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("EladsHUD+ extra health: " + ex.Message);
            }
        }
    }
}
