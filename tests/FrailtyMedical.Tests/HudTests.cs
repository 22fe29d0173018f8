/*
 * Checks what the plug-in draws on the HUD for active buffs, stepping the game loop by hand after
 * each change. Every test starts from World.Fresh, changes shared settings or flags, and puts them
 * back in a finally block so later tests see the defaults.
 */
using System.Linq;
using CustomHUD;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FrailtyMedical.Tests
{
    // What the local player's frames put on the HUD for the buffs.
    public class HudTests
    {
        private static PlayerControllerB Me => GameWorld.Players[0];
        private static Transform Container => HUDManager.Instance.HUDContainer.transform;

        public HudTests() => World.Fresh();

        [Fact]
        public void FallbackRowShowsEachBuffWithItsTimeLeftAndHidesWhileTheEladsPanelIsThere()
        {
            // With the status API reported absent, the plug-in draws its own row under the HUD
            // container instead.
            StatusApi.Available = false;
            try
            {
                Buffs.Add(BuffKind.Winded, 8f);
                Buffs.Add(BuffKind.Numb, 30f);
                EngineLoop.Step();
                var row = Container.Find("FrailtyMedical_StatusRow");
                // Reads the Value text of each visible slot in child order, so hidden slots are
                // skipped.
                string[] Values() => Enumerable.Range(0, row.childCount).Select(row.GetChild)
                    .Where(s => s.gameObject.activeSelf).Select(s => s.Find("Value").GetComponent<TextMeshProUGUI>().text).ToArray();
                Assert.True(row.gameObject.activeSelf);
                // Buffs first, debuffs after them.
                Assert.Equal(new[] { "30s", "8s" }, Values());
                // Three seconds later 30 becomes 27 and 8 becomes 5, so the labels count down with
                // game time.
                EngineLoop.Run(3f);
                Assert.Equal(new[] { "27s", "5s" }, Values());

                StatusApi.Available = true;
                // Cleared so the next checks only pass if this step itself publishes both buffs to
                // the API again.
                StatusApi.Shown.Clear();
                EngineLoop.Step();
                Assert.False(row.gameObject.activeSelf);
                // Entries are keyed by the plug-in name and the buff kind, and carry the same text
                // the row showed.
                Assert.Equal("27s", StatusApi.Shown["FrailtyMedical.Numb"].value);
                Assert.Equal("5s", StatusApi.Shown["FrailtyMedical.Winded"].value);
            }
            finally { StatusApi.Available = true; }
        }

        [Fact]
        public void BorrowedTimeTintFollowsItsSettingsAndDeepensInTheLastFifteenSeconds()
        {
            var c = MedConfig.Instance;
            // The strength is saved first and both settings are restored in finally, since
            // MedConfig.Instance is shared by all tests.
            float strength = c.BorrowedTimeTintStrength.Value;
            // Under the safe health, or Borrowed Time ends at once.
            Me.health = 10;
            try
            {
                c.BorrowedTimeTintStrength.Value = 1f;
                Buffs.Add(BuffKind.BorrowedTime, 20f);
                EngineLoop.Step();
                var tint = Container.Find("FrailtyMedical_BorrowedTimeTint").GetComponent<Image>();
                Assert.True(tint.gameObject.activeSelf);
                Assert.Equal(new Color(1f, 0f, 0f, 0.35f), tint.color);
                // After 6 of 20 seconds, 14 remain, inside the last fifteen, so the alpha rises by
                // the factor 1.33 to about 0.4655.
                EngineLoop.Run(6f);
                Assert.Equal(0.35f * 1.33f, tint.color.a, 4);
                c.BorrowedTimeTint.Value = false;
                EngineLoop.Step();
                Assert.False(tint.gameObject.activeSelf);
            }
            finally
            {
                c.BorrowedTimeTint.Value = true;
                c.BorrowedTimeTintStrength.Value = strength;
            }
        }

        [Fact]
        public void StaminaBarTurnsRedUnderWindedAndGetsItsColourBackWithTheSettingOff()
        {
            var bar = Me.sprintMeterUI;
            // The starting colour is kept so the test can show it comes back exactly once the
            // setting is off.
            var own = bar.color;
            try
            {
                Buffs.Add(BuffKind.Winded, 30f);
                EngineLoop.Step();
                // Only the RGB turns red; the bar keeps its own alpha.
                Assert.Equal(new Color(BuffInfo.Red.r, BuffInfo.Red.g, BuffInfo.Red.b, own.a), bar.color);
                MedConfig.Instance.BarColors.Value = false;
                EngineLoop.Step();
                Assert.Equal(own, bar.color);
            }
            finally { MedConfig.Instance.BarColors.Value = true; }
        }
    }
}
