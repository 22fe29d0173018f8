/*
 * Each test points the game's save name at a per-process file in the constructor; Dispose restores
 * the earlier name, clears the challenge and hangar flags the tests set, and deletes the file so
 * no run sees another's data.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FrailtyMedical.Tests
{
    // The game's own ship save and load, with the plug-in's used counts written beside them, in a save file of the test's own.
    public class SaveTests : IDisposable
    {
        private const string UsedKey = Plugin.GUID + ".UsedItems";
        /// <summary>
        /// The process id in the name keeps test runs in separate processes from writing the same
        /// file.
        /// </summary>
        private static readonly string File = "FrailtyMedicalTests" + Environment.ProcessId;
        private readonly string was;

        public SaveTests()
        {
            World.Fresh();
            was = GameNetworkManager.Instance.currentSaveFileName;
            GameNetworkManager.Instance.currentSaveFileName = File;
        }

        public void Dispose()
        {
            StartOfRound.Instance.isChallengeFile = false;
            GameWorld.Players[0].isInHangarShipRoom = false;
            GameNetworkManager.Instance.currentSaveFileName = was;
            ES3.DeleteFile(File);
        }

        [Fact]
        public void AUsedItemDroppedOnTheShipIsSavedAndMatchedBackOnLoad()
        {
            var p = GameWorld.Players[0];
            // After one use the bandage is dropped inside the ship, so the save counts it as a
            // ship item.
            var item = World.Use("Bandage");
            p.isInHangarShipRoom = true;
            GameWorld.Drop(p);
            GameNetworkManager.Instance.SaveItemsInShip();
            Object.Destroy(item.gameObject);
            // Objects present before loading are noted so only the ones the load creates are
            // checked and destroyed.
            var before = Object.FindObjectsOfType<GrabbableObject>();
            StartOfRound.Instance.LoadShipGrabbableItems();
            var loaded = Object.FindObjectsOfType<GrabbableObject>().Except(before).ToArray();
            try
            {
                var bandage = Assert.Single(loaded, g => g.itemProperties.itemName == "Bandage");
                Assert.Equal(1, MedItem.For(bandage).used);
                // One use taken of three leaves two, shown in the scan header.
                Assert.Equal("Bandage (2 uses left)", bandage.GetComponentInChildren<ScanNodeProperties>().headerText);
            }
            finally { foreach (var g in loaded) Object.Destroy(g.gameObject); }
        }

        [Fact]
        public void AChallengeFileIsNeverWritten()
        {
            StartOfRound.Instance.isChallengeFile = true;
            GameNetworkManager.Instance.SaveItemsInShip();
            Assert.False(ES3.KeyExists(UsedKey, File));
            StartOfRound.Instance.isChallengeFile = false;
            // The same file gets the key as soon as the flag is off, so the challenge flag alone
            // stops the write.
            GameNetworkManager.Instance.SaveItemsInShip();
            Assert.True(ES3.KeyExists(UsedKey, File));
        }
    }
}
