// Stand-in for the Drinkable mod: its plug-in and the set of debuffs it keeps on the player.
using System.Collections.Generic;
using BepInEx;

namespace Drinkable
{
    [BepInPlugin("Miles.Drinkable", "Drinkable", "1.0.0")]
    public class DrinkablePlugin : BaseUnityPlugin
    {
    }

    public enum BuffKind
    {
        Hyponatremia,
        Dehydration
    }

    public static class Buffs
    {
        public static readonly HashSet<BuffKind> Active = new HashSet<BuffKind>();

        public static void Add(BuffKind kind) => Active.Add(kind);

        public static void Remove(BuffKind kind) => Active.Remove(kind);
    }
}
