/*
 * Checks driver installation through the printui command lines DriverForm builds, with
 * PrinterHelper reading back what CUPS shows afterwards. Each test instance gets its own random
 * model name and a temporary INF naming only that model. Dispose deletes the INF and removes the
 * driver again, so no test leaves a driver behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ElreNix.Tests
{
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// Six hex characters of a new GUID keep the model name from clashing with one left over by
        /// an earlier run.
        /// </summary>
        readonly string _model = "ElreNix Test " + Guid.NewGuid().ToString("N").Substring(0, 6);
        readonly string _inf = Path.GetTempFileName();

        public DriverTests()
        {
            Host.Ready();
            // The INF maps the manufacturer to one model section whose single model takes its name
            // from the Strings section, i.e. _model; Encoding.Unicode writes it as UTF-16 with a
            // byte order mark.
            File.WriteAllText(_inf, "[Manufacturer]\r\n%Mfg% = ElreNix, NTamd64\r\n[ElreNix.NTamd64]\r\n%M% = Install, USBPRINT\\X\r\n" +
                "[Strings]\r\nMfg = \"ElreNix\"\r\nM = \"" + _model + "\"\r\n", Encoding.Unicode);
        }

        public void Dispose()
        {
            File.Delete(_inf);
            // The exit code is ignored, so this also passes in tests that never installed the
            // driver.
            PrintUi("/dd /m \"" + _model + "\"");
        }

        // The argument lines DriverForm builds for printui.
        static int PrintUi(string args) { return RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry " + args, 60000); }

        /// <summary>
        /// Reads the driver list afresh on each call, so it shows the state after the latest
        /// printui command.
        /// </summary>
        bool Listed() { return PrinterHelper.GetDrivers().Any(d => d.Model == _model); }

        [Fact]
        public void InstallFromInfAddsTheDriverWithItsFile()
        {
            // Installs for x64 as a Type 3 driver; the Version and DriverPath checked below are
            // read back from the driver list, not from the INF.
            Assert.Equal(0, PrintUi(string.Format("/ia /m \"{0}\" /f \"{1}\" /h x64 /v \"Type 3 - User Mode\"", _model, _inf)));
            DriverInfo d = PrinterHelper.GetDrivers().Single(x => x.Model == _model);
            Assert.Equal(3u, d.Version);
            Assert.True(File.Exists(d.DriverPath));
        }

        [Fact]
        public void TheFirstModelOfTheInfIsTakenWhenTheUserAcceptsIt()
        {
            // The dialog DriverForm opens on the models it parsed from the INF.
            Type pick = typeof(DriverForm).GetNestedType("InfModelPickDialog", BindingFlags.NonPublic);
            // The constructor arguments are the INF path, the models InfHelper parsed from it and
            // true; the dialog is non-public, so its properties are read by reflection.
            using (Form f = (Form)Activator.CreateInstance(pick, _inf, InfHelper.ParseModels(_inf), true))
            {
                f.Show();
                Assert.Equal(_model, pick.GetProperty("ModelText").GetValue(f));
                Assert.Equal(_model, pick.GetProperty("PrinterNameText").GetValue(f));
            }
        }

        [Fact]
        public void AModelTheInfDoesNotNameIsNotInstalled()
        {
            // The model name with " Pro" added is not in the INF, so printui must fail and no
            // driver of that name may appear.
            Assert.NotEqual(0, PrintUi(string.Format("/ia /m \"{0} Pro\" /f \"{1}\"", _model, _inf)));
            Assert.DoesNotContain(PrinterHelper.GetDrivers(), d => d.Model == _model + " Pro");
        }

        [Fact]
        public void InstallAndCreatePrinterMakesAQueueOnTheDriver()
        {
            string name = "ElreNixTest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // /if installs the driver and creates a printer named by /b on it in one call; the
                // driver name read back must be the INF's model.
                Assert.Equal(0, PrintUi(string.Format("/if /b \"{0}\" /f \"{1}\" /m \"{2}\"", name, _inf, _model)));
                Assert.Equal(_model, PrinterHelper.FindPrinter(name).DriverName);
                // A name CUPS refuses leaves no printer.
                Assert.NotEqual(0, PrintUi(string.Format("/if /b \"{0} 2\" /f \"{1}\" /m \"{2}\"", name, _inf, _model)));
                Assert.Null(PrinterHelper.FindPrinter(name + " 2"));
                // The driver stays while a printer uses it, and goes once that printer is gone.
                Assert.NotEqual(0, PrintUi("/dd /m \"" + _model + "\""));
                Assert.True(Listed());
                PrinterHelper.DeletePrinter(name);
                // Once the printer is deleted, removal for the same architecture and version
                // succeeds and the driver leaves the list.
                Assert.Equal(0, PrintUi("/dd /m \"" + _model + "\" /h x64 /v \"Type 3 - User Mode\""));
                Assert.False(Listed());
            }
            finally { PrinterHelper.DeletePrinter(name); }
        }

        [Fact]
        public void ConnectNetworkPrinterAddsANetworkQueue()
        {
            string queue = "ElreNixTest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // The .invalid top-level domain is reserved and never resolves, so the connection
                // makes only a CUPS queue and no real traffic; the queue name becomes the printer
                // name.
                Assert.Equal(0, PrintUi("/in /n \"\\\\printserver.invalid\\" + queue + "\""));
                PrinterInfo p = PrinterHelper.FindPrinter(queue);
                Assert.True(p.Network);
                Assert.Equal(@"\\printserver.invalid\" + queue, p.PortName);
            }
            finally { PrinterHelper.DeletePrinter(queue); }
        }
    }
}
