// Stand-in for the RuntimeIcons mod: its item-to-mod map that names which mod an item comes from.
using System.Collections.Generic;
using BepInEx;

namespace RuntimeIcons
{
    [BepInPlugin("RuntimeIcons", "RuntimeIcons", "1.0.0")]
    public class RuntimeIconsPlugin : BaseUnityPlugin
    {
    }
}

namespace RuntimeIcons.Utils
{
    public static class ItemCategory
    {
        public static Dictionary<Item, (string, string)> ItemModMap = new Dictionary<Item, (string, string)>();
    }
}
