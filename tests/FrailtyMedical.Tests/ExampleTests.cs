/*
 * Runs the built example host as a separate dotnet process and feeds it scripted console input.
 * Its standard output is then searched for terminal, status and log lines. Run finds Example.dll
 * from the test's own build folder and closes input to end the session. It requires an exit within
 * a minute and an empty error stream. The tests load the configuration in this process only to
 * read the same default prices the host used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FrailtyMedical.Tests
{
    // The example host in its own process: the plug-in as a player would meet it, with no optional mod installed.
    public class ExampleTests
    {
        private static string Run(string input)
        {
            // The example is built beside the tests, under the same configuration and framework folders.
            string bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string framework = Path.GetFileName(bin), config = Path.GetFileName(Path.GetDirectoryName(bin));
            string root = bin;
            while (!File.Exists(Path.Combine(root, "example", "Example.csproj"))) root = Path.GetDirectoryName(root);
            var psi = new ProcessStartInfo("dotnet", Path.Combine(root, "example", "bin", config, framework, "Example.dll"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            // Closing input ends the script, so the host stops reading and can exit.
            p.StandardInput.Close();
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // host.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            Assert.Equal("", p.StandardError.ReadToEnd());
            return output;
        }

        [Fact]
        public void BuyingBandagesAtTheTerminalChargesTheConfiguredPriceAndTheHostLinesUseItems()
        {
            string output = Run("buy bandage\nconfirm\n/status\nbandage 3\nconfirm\n/status\n"
                + "/condition BleedingWound 30\n/hold bandage\n/press\n/wait 7\n/release\n/status\n"
                + "/turn 180\n/hold steroids\n/use\n/wait 4\n/status\n/condition Nope 5\n/status\n");
            // Loads this process's world to read the configured price the host would also use.
            World.Ensure();
            int price = MedConfig.Instance.PriceBandage.Value;
            Assert.Contains("You have requested to order Bandage. Amount: 1.", output);
            Assert.Contains("Total cost of items: $" + price + ".", output);
            // The host starts with 1000 credits, and one bandage is charged.
            Assert.Contains("Ordered 1 Bandage. Your new balance is $" + (1000 - price) + ".", output);
            Assert.Contains("Total cost of items: $" + 3 * price + ".", output);
            // One bandage and then three make four charged in all.
            Assert.Contains("credits " + (1000 - 4 * price), output);
            // The bleed bandaged into a wound; facing away from Player2, the pen goes into yourself.
            var status = output.Split('\n').Where(l => l.StartsWith("Holding") || l.StartsWith("Buffs") || l.StartsWith("Conditions")).ToList();
            Assert.Equal("Holding: Bandage (2 uses left)", status[6].TrimEnd('\r'));
            Assert.StartsWith("Conditions: Wounded", status[8]);
            Assert.StartsWith("Buffs: PackMule", status[10]);
            // The unknown condition name "Nope" makes the host print its usage line.
            Assert.Contains("Usage: /condition", output);
            // Five /status commands give five Health lines.
            Assert.Equal(5, output.Split('\n').Count(l => l.StartsWith("Health")));
        }

        [Fact]
        public void WithoutOptionalModsThePluginLoadsWithNoWarningOrError()
        {
            var log = Run("").Split('\n').Where(l => l.StartsWith("[")).Select(l => l.TrimEnd('\r')).ToList();
            // The first log line must be the load message, and no line may be a warning or error.
            Assert.Equal("[Info:FrailtyMedical] FrailtyMedical 0.10.3 loaded.", log[0]);
            Assert.All(log, l => Assert.StartsWith("[Info:FrailtyMedical]", l));
            Assert.Contains("[Info:FrailtyMedical] Store: 9 medical items added.", log);
        }
    }
}
