// Stand-in for the EladsHUD+ mod: its status panel API (entries shown by id, extra health).
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CustomHUD
{
    [BepInPlugin("me.eladnlg.customhud", "EladsHUD+", "1.0.0")]
    public class CustomHudPlugin : BaseUnityPlugin
    {
    }

    public static class StatusApi
    {
        public class Entry
        {
            public string value;
            public string title;
        }

        // Whether the panel is up; settable so a test can take it away.
        public static bool Available { get; set; } = true;

        // The latest entry shown under each id.
        public static readonly Dictionary<string, Entry> Shown = new Dictionary<string, Entry>();

        public static float ExtraHealth { get; private set; }

        public static void Show(string id, Sprite icon, bool flag, Color background, string value, Color valueColor, string title, string description)
        {
            Shown[id] = new Entry { value = value, title = title };
        }

        public static void SetExtraHealth(float amount) => ExtraHealth = amount;
    }
}
