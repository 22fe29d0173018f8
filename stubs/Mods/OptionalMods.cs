// Stand-in loader for the optional mods above (not part of any mod): registers their plug-ins the way the mod loader would.
using System;
using System.IO;
using BepInEx.Bootstrap;

public static class OptionalMods
{
    public static readonly Type[] Plugins =
    {
        typeof(Drinkable.DrinkablePlugin), typeof(TZPPlus.TZPPlusPlugin), typeof(CustomHUD.CustomHudPlugin),
        typeof(RuntimeIcons.RuntimeIconsPlugin), typeof(AdvancedCompany.AdvancedCompanyPlugin),
        typeof(MrovLib.MrovLibPlugin), typeof(TerminalFormatter.TerminalFormatterPlugin),
        typeof(BunkbedRevive.BunkbedRevivePlugin), typeof(UsualScrap.UsualScrapPlugin), typeof(OpenBodyCams.OpenBodyCamsPlugin),
    };

    // Call before the plug-in starts, so its soft-dependency checks find them all.
    public static void LoadAll(string folder)
    {
        foreach (Type plugin in Plugins)
            Chainloader.LoadPlugin(plugin, Path.Combine(folder, plugin.Assembly.GetName().Name + ".dll"));
        // MoreShipUpgrades is found only among the loaded assemblies.
        _ = MoreShipUpgrades.Managers.UpgradeBus.Instance;
    }
}
