// Stand-in for the MrovLib mod: its plug-in and its ConsoleTable, rows rendered as a plain text table.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;

namespace MrovLib
{
    [BepInPlugin("MrovLib", "MrovLib", "1.0.0")]
    public class MrovLibPlugin : BaseUnityPlugin
    {
    }
}

namespace ConsoleTables
{
    public class ConsoleTable
    {
        public IList<object[]> Rows { get; } = new List<object[]>();

        public ConsoleTable AddRow(params object[] values)
        {
            Rows.Add(values);
            return this;
        }

        // One line per row, each column padded to its widest cell.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ToStringCustomDecoration()
        {
            int columns = Rows.Count == 0 ? 0 : Rows.Max(r => r.Length);
            var widths = new int[columns];
            foreach (object[] row in Rows)
                for (int i = 0; i < row.Length; i++)
                    widths[i] = System.Math.Max(widths[i], (row[i]?.ToString() ?? "").Length);
            var text = new StringBuilder();
            foreach (object[] row in Rows)
            {
                var cells = new string[columns];
                for (int i = 0; i < columns; i++)
                    cells[i] = (i < row.Length ? row[i]?.ToString() ?? "" : "").PadRight(widths[i]);
                text.AppendLine(string.Join("  ", cells).TrimEnd());
            }
            return text.ToString();
        }
    }
}
