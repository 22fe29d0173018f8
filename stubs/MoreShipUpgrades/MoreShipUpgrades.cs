// Stand-in for the MoreShipUpgrades mod: the Deeper Pockets upgrade's owned state, level and configured effect.
using System.Collections.Generic;

namespace MoreShipUpgrades.Misc.Upgrades
{
    public abstract class BaseUpgrade
    {
        // Upgrades the crew owns, by name, and their levels; settable so a test can buy one.
        public static readonly HashSet<string> Active = new HashSet<string>();
        public static readonly Dictionary<string, int> Levels = new Dictionary<string, int>();

        public static bool GetActiveUpgrade(string upgradeName) => Active.Contains(upgradeName);

        public static int GetUpgradeLevel(string upgradeName) => Levels.TryGetValue(upgradeName, out int level) ? level : 0;
    }
}

namespace MoreShipUpgrades.Managers
{
    using MoreShipUpgrades.Configuration;

    public class UpgradeBus
    {
        public static UpgradeBus Instance { get; } = new UpgradeBus();

        public PluginConfig PluginConfiguration { get; } = new PluginConfig();
    }
}

namespace MoreShipUpgrades.Configuration
{
    public class PluginConfig
    {
        public DeeperPocketsConfig DeeperPocketsConfiguration { get; } = new DeeperPocketsConfig();
    }

    // Extra hand slots: InitialEffect when bought, plus IncrementalEffect per level.
    public class DeeperPocketsConfig
    {
        public Setting<int> InitialEffect { get; } = new Setting<int> { Value = 1 };
        public Setting<int> IncrementalEffect { get; } = new Setting<int> { Value = 1 };
    }

    public class Setting<T>
    {
        public T Value { get; set; }
    }
}
