using System;
using System.Linq;
using ConsoleTables;
using CustomHUD;
using MoreShipUpgrades.Misc.Upgrades;
using UnityEngine;
using UnityEngine.Rendering;
using UsualScrap.Behaviors;
using Xunit;

namespace FrailtyMedical.Tests
{
    // The optional mods' hooks, each against its mod's stand-in as the world loads them all.
    public class HookTests
    {
        public HookTests() => World.Fresh();

        private static void Use(string item)
        {
            World.Hold(item);
            GameWorld.PressUse(GameWorld.Players[0]);
            GameWorld.ReleaseUse(GameWorld.Players[0]);
            // Four seconds covers the uses these tests rely on.
            EngineLoop.Run(4f);
        }

        [Fact]
        public void TerminalFormatterStoreTableGetsAMedicalBlockUnderItems()
        {
            string text = TerminalFormatter.Nodes.Store.GetNodeText(GameWorld.Terminal);
            var lines = text.Split('\n').Select(l => l.TrimEnd()).ToList();
            int items = lines.IndexOf("[ITEMS]"), med = lines.IndexOf("[MEDICAL]");
            // Between [ITEMS] and [MEDICAL] only the game's own rows and a blank line remain, so
            // the medical items were moved out of the items block.
            Assert.Equal(new[] { "* Flashlight", "* Shovel", "" }, lines.Skip(items + 1).Take(med - items - 1).Select(Name));
            // The nine rows after [MEDICAL] list every medical item in MedDefs order.
            Assert.Equal(MedDefs.All.Select(d => "* " + d.itemName), lines.Skip(med + 1).Take(9).Select(Name));
            // The same table type rendered outside the store page is left as it is.
            string other = new ConsoleTable().AddRow("[ITEMS]", "", "").AddRow("* Bandage", "$1", "").ToStringCustomDecoration();
            Assert.DoesNotContain("[MEDICAL]", other);
        }

        /// <summary>
        /// The item name is the text before the first double space, where the table's columns are
        /// split.
        /// </summary>
        private static string Name(string line) => line.Split("  ")[0];

        [Fact]
        public void AdvancedCompanySectionIsMedicalForOurItemsAndThePreviousAnswerForOthers()
        {
            var section = AdvancedCompany.Terminal.StoreSections.ItemSection;
            Assert.Equal("MEDICAL", section(GameWorld.Item("Bandage")));
            // Items not from the plug-in get the answer the section function gave before the hook.
            Assert.Equal("ITEMS", section(GameWorld.Item("Flashlight")));
        }

        [Fact]
        public void EladsHudShowsBuffsOnItsPanelAndRacingHeartsExtraHealth()
        {
            // Cleared so entries left by earlier tests do not count.
            StatusApi.Shown.Clear();
            // Turned away from Player2, so the pen goes into the user, not the teammate.
            var me = GameWorld.Players[0].transform;
            me.rotation = Quaternion.Euler(0f, 180f, 0f);
            try
            {
                Use("Epinephrine");
                var entry = StatusApi.Shown["FrailtyMedical.RacingHeart"];
                Assert.Equal("Racing Heart", entry.title);
                Assert.Equal("2:00", entry.value);
                // The HUD is given Racing Heart's configured extra health.
                Assert.Equal(MedConfig.Instance.RacingHeartHealth.Value, StatusApi.ExtraHealth);
                // The panel taken away at runtime: the plain icon row shows the buffs instead, until it is back.
                StatusApi.Available = false;
                // A frame must pass before the plug-in notices the panel is gone.
                EngineLoop.Step();
                var row = HUDManager.Instance.HUDContainer.transform.Find("FrailtyMedical_StatusRow").gameObject;
                Assert.True(row.activeSelf);
                StatusApi.Available = true;
                EngineLoop.Step();
                Assert.False(row.activeSelf);
            }
            finally
            {
                // Restored even on failure, as later tests expect the panel to be available.
                StatusApi.Available = true;
                me.rotation = Quaternion.identity;
            }
        }

        [Fact]
        public void RuntimeIconsMapTagsOurItemsButPainkillers()
        {
            var map = RuntimeIcons.Utils.ItemCategory.ItemModMap;
            foreach (MedDef d in MedDefs.All)
                Assert.Equal(d.id != MedId.Painkillers, map.TryGetValue(MedItems.ItemFor(d), out var tag) && tag == ("FrailtyMedical", ""));
        }

        [Fact]
        public void AntibioticsClearDrinkableAndTzpPlusDebuffs()
        {
            global::Drinkable.Buffs.Add(global::Drinkable.BuffKind.Hyponatremia);
            global::Drinkable.Buffs.Add(global::Drinkable.BuffKind.Dehydration);
            TZPPlus.LethalDose.WithdrawalLeft = 30f;
            Use("Antibiotics");
            Assert.Empty(global::Drinkable.Buffs.Active);
            Assert.Equal(0f, TZPPlus.LethalDose.WithdrawalLeft);
        }

        [Fact]
        public void BunkbedAndDefibrillatorRefuseAPlayerGoneForTheDay()
        {
            var me = GameWorld.Players[0];
            // Player2 dies the ordinary way, so both kinds of death can be compared.
            GameWorld.Players[1].KillPlayer(Vector3.zero);
            // Borrowed Time runs out before Player1 is healed back up.
            me.health = 10;
            Buffs.Add(BuffKind.BorrowedTime, 0.05f);
            EngineLoop.Run(0.1f);
            Assert.True(me.isPlayerDead);
            // The player killed by Borrowed Time is refused, while the ordinarily dead Player2 can
            // still be revived.
            Assert.False(BunkbedRevive.BunkbedController.CanRevive(0, false));
            Assert.True(BunkbedRevive.BunkbedController.CanRevive(1, false));
            var defib = new GameObject("Defibrillator").AddComponent<DefibrillatorScript>();
            try
            {
                // Player1's body lies under the defibrillator, Player2's 1.5 m away: only Player2's is found.
                Assert.Equal(1, defib.FindBody().playerObjectId);
                // Every collider of Player1's body must sit on the PlayerRagdoll layer.
                Assert.All(me.deadBody.GetComponentsInChildren<Collider>(), c => Assert.Equal(LayerMask.NameToLayer("PlayerRagdoll"), c.gameObject.layer));
                defib.RevivePlayer(0, Vector3.zero);
                // Asking the defibrillator to revive player 0 directly still leaves that player
                // dead.
                Assert.True(me.isPlayerDead);
            }
            finally { UnityEngine.Object.Destroy(defib.gameObject); }
        }

        [Fact]
        public void PackMuleCapacityFollowsDeeperPocketsLevel()
        {
            var p = GameWorld.Players[0];
            BaseUpgrade.Active.Add("Deeper Pockets");
            // Level 1 of Deeper Pockets, read by Pack Mule for its capacity.
            BaseUpgrade.Levels["Deeper Pockets"] = 1;
            var axles = new System.Collections.Generic.List<GrabbableObject>();
            try
            {
                Buffs.Add(BuffKind.PackMule, 60f);
                // Past a read an earlier test may have cached.
                EngineLoop.Run(1.1f);
                // 2 + 1 + 1 × 1: three big items still leave a hand free.
                for (int i = 0; i < 3; i++) axles.Add(World.Hold("Large axle"));
                Assert.False(p.twoHanded);
                BaseUpgrade.Levels["Deeper Pockets"] = 0;
                EngineLoop.Run(1.1f);
                // At level 0 the capacity is 2 + 1 = 3, so the three large axles now take both
                // hands.
                Assert.True(p.twoHanded);
            }
            finally
            {
                BaseUpgrade.Active.Clear();
                BaseUpgrade.Levels.Clear();
                Buffs.Clear();
                // Each slot is selected and dropped so the player's inventory is empty for later
                // tests.
                for (int i = 0; i < 3; i++) { GameWorld.Pocket(p, i); GameWorld.Drop(p); }
                axles.ForEach(a => UnityEngine.Object.Destroy(a.gameObject));
                // Past the once-a-second cache, so the next Pack Mule reads the upgrade afresh.
                EngineLoop.Run(1.1f);
            }
        }

        [Fact]
        public void OpenBodyCamsOtherCamerasRenderWithoutTheKitProps()
        {
            var me = GameWorld.Players[0];
            World.Hold("First Aid Kit");
            // Pressed without a release, so the kit's use and its props stay active during the
            // test.
            GameWorld.PressUse(me);
            GameObject pen = null;
            bool seen = false;
            // Runs after the plug-in's own handler: what the camera would draw.
            Action<ScriptableRenderContext, Camera> look = (ctx, cam) => seen = pen.activeSelf;
            RenderPipelineManager.beginCameraRendering += look;
            try
            {
                // Steps up to 600 frames until the active object named FrailtyMedical_ETGc
                // appears.
                for (int i = 0; i < 600 && pen == null; i++)
                {
                    EngineLoop.Step();
                    pen = UnityEngine.Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == "FrailtyMedical_ETGc" && t.gameObject.activeSelf)?.gameObject;
                }
                Assert.NotNull(pen);
                GameWorld.Players[1].gameplayCamera.Render();
                // Player2's camera must not draw the prop, and it is active again after that
                // render, so it is hidden only while that camera draws.
                Assert.False(seen);
                Assert.True(pen.activeSelf);
                me.gameplayCamera.Render();
                // The user's own camera still draws it.
                Assert.True(seen);
            }
            finally
            {
                RenderPipelineManager.beginCameraRendering -= look;
                // Letting go stops the kit and its props.
                GameWorld.ReleaseUse(me);
                EngineLoop.Run(1f);
            }
        }
    }
}
