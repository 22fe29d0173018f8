using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    // The MEDICAL store page at the ship's terminal (buying a bandage and confirming is ExampleTests').
    public class StoreTests
    {
        public StoreTests() => World.Fresh();

        private static MedConfig C => MedConfig.Instance;

        // Each row reaches the prompt another way: "buy" with an amount, an amount past the cap, the hyphenated keyword
        // through the game's own parser. DENY then cancels without charging.
        [Theory]
        [InlineData("buy 2 morphine", "Morphine", 2)]
        [InlineData("buy 30 bandage", "Bandage", 10)]
        [InlineData("first-aid-kit", "First Aid Kit", 1)]
        public void OrderPromptTakesTheAmountAndDenyCancels(string line, string name, int amount)
        {
            var t = GameWorld.Terminal;
            int credits = t.groupCredits, orders = t.orderedItemsFromTerminal.Count;
            int price = MedDefs.All.Find(d => d.itemName == name).price();
            string prompt = t.Submit(line);
            Assert.Contains($"You have requested to order {name}. Amount: {amount}.", prompt);
            Assert.Contains($"Total cost of items: ${amount * price}.", prompt);
            Assert.Contains("Cancelled order.", t.Submit("deny"));
            Assert.Equal(credits, t.groupCredits);
            Assert.Equal(orders, t.orderedItemsFromTerminal.Count);
        }

        // Prices are read when the terminal opens.
        [Fact]
        public void PriceSettingIsWhatThePromptAndTheOrderCharge()
        {
            var t = GameWorld.Terminal;
            int old = C.PriceMorphine.Value;
            try
            {
                C.PriceMorphine.Value = 123;
                t.BeginUsingTerminal();
                int credits = t.groupCredits;
                Assert.Contains("Total cost of items: $123.", t.Submit("buy morphine"));
                Assert.Contains("Ordered 1 Morphine.", t.Submit("confirm"));
                Assert.Equal(credits - 123, t.groupCredits);
                Assert.Equal("Morphine", t.buyableItemsList[t.orderedItemsFromTerminal[^1]].itemName);
            }
            finally
            {
                C.PriceMorphine.Value = old;
                t.BeginUsingTerminal();
            }
        }

        [Fact]
        public void InfoShowsTheDescriptionAndTheGamesOwnWordsStillWin()
        {
            var t = GameWorld.Terminal;
            Assert.Contains(MedDefs.Get(MedId.Morphine).description, t.Submit("info morphine"));
            // "first" is the ship log's word before it is the First Aid Kit's.
            Assert.Contains("LOG: First entry", t.Submit("log first"));
        }

        // The page's medical section, and what turning the store off takes away (applied when the terminal opens;
        // the page's names are cached for 2 s).
        [Fact]
        public void StoreSettingDecidesTheMedicalSectionAndTheWords()
        {
            var t = GameWorld.Terminal;
            string page = t.Submit("store");
            int medical = page.IndexOf("\n\nMEDICAL:"), drinks = page.IndexOf("\n\nDRINKS:");
            Assert.True(page.IndexOf("* Shovel") < medical && medical >= 0 && medical < drinks);
            Assert.InRange(page.IndexOf("* Bandage  //  Price: $" + C.PriceBandage.Value), medical, drinks);
            try
            {
                C.StoreEnabled.Value = false;
                t.BeginUsingTerminal();
                EngineLoop.Run(2.1f);
                page = t.Submit("store");
                Assert.DoesNotContain("MEDICAL:", page);
                Assert.DoesNotContain("Bandage", page);
                Assert.Contains("* Shovel", page);
                Assert.Contains("Unknown command", t.Submit("buy bandage"));
            }
            finally
            {
                C.StoreEnabled.Value = true;
                t.BeginUsingTerminal();
                EngineLoop.Run(2.1f);
            }
        }
    }
}
