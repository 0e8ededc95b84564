using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// CUPS, the default printer and the WinForms thread are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreNix.Tests
{
    /// <summary>Runs programs for the tests, and prepares the working folder and PATH as stubs/start does.</summary>
    internal static class Host
    {
        static bool _ready;

        public static void Ready()
        {
            if (_ready) return;
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            stubs = Path.Combine(stubs, "stubs");
            Run(Path.Combine(stubs, "workdir"), Environment.CurrentDirectory);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            _ready = true;
        }

        /// <summary>Runs a program with the arguments as given and returns its output; a failure throws.</summary>
        public static string Run(string file, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + psi.Arguments + ": " + err);
                return output;
            }
        }
    }

    /// <summary>A CUPS queue made for one test and removed after it.</summary>
    internal sealed class TestQueue : IDisposable
    {
        public readonly string Name;

        public TestQueue(string uri = "file:///dev/null", string model = "drv:///sample.drv/generic.ppd", string prefix = "ElreNixTest_", params string[] options)
        {
            Host.Ready();
            Name = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            Host.Run("lpadmin", new[] { "-p", Name, "-E", "-v", uri, "-m", model }.Concat(options).ToArray());
        }

        public TestQueue Stop() { Host.Run("cupsdisable", Name); return this; }

        /// <summary>Queues a small job with the given title and returns its id.</summary>
        public uint Submit(string title)
        {
            string output = Host.Run("lp", "-d", Name, "-t", title, "/etc/hostname");
            return uint.Parse(Regex.Match(output, @"-(\d+) ").Groups[1].Value);
        }

        public void Dispose()
        {
            try { Host.Run("cancel", "-a", Name); } catch (InvalidOperationException) { }
            // Through the program's own call, which keeps Mono's printer list in step with CUPS.
            PrinterHelper.DeletePrinter(Name);
        }
    }
}
