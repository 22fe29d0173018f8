// Stand-in for the TerminalFormatter mod: its store page, built as a MrovLib table from the terminal's buyable items.
using System.Runtime.CompilerServices;
using BepInEx;
using ConsoleTables;

namespace TerminalFormatter
{
    [BepInPlugin("TerminalFormatter", "TerminalFormatter", "1.0.0")]
    public class TerminalFormatterPlugin : BaseUnityPlugin
    {
    }
}

namespace TerminalFormatter.Nodes
{
    public class Store
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetNodeText(Terminal terminal)
        {
            var table = new ConsoleTable();
            table.AddRow("[ITEMS]", "", "");
            foreach (Item item in terminal.buyableItemsList)
                if (item != null) table.AddRow("* " + item.itemName, "$" + item.creditsWorth, "");
            return table.ToStringCustomDecoration();
        }
    }
}
