// Stand-in for the AdvancedCompany mod: its mobile terminal's store sections, chosen per item by a delegate.
using System;
using BepInEx;

namespace AdvancedCompany
{
    [BepInPlugin("com.potatoepet.AdvancedCompany", "AdvancedCompany", "1.0.0")]
    public class AdvancedCompanyPlugin : BaseUnityPlugin
    {
    }
}

namespace AdvancedCompany.Terminal
{
    public static class StoreSections
    {
        // Every item is in ITEMS unless another mod swaps the delegate.
        public static Func<Item, string> ItemSection = item => "ITEMS";
    }
}
