// Stand-in support: reads the local CUPS server (libcups and its command-line tools) for the
// System.Management and System.ServiceProcess stand-ins of this folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace WindowsHost
{
    internal class CupsQueue
    {
        public string Name;
        public Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Option(string name) { string v; return Options.TryGetValue(name, out v) ? v : ""; }
    }

    internal class CupsJob
    {
        public int Id;
        public string Printer, Title, User;
        public int State;
        public DateTime Created;
    }

    internal static class Cups
    {
        [StructLayout(LayoutKind.Sequential)]
        struct cups_dest_t { public IntPtr name, instance; public int is_default, num_options; public IntPtr options; }
        [StructLayout(LayoutKind.Sequential)]
        struct cups_option_t { public IntPtr name, value; }
        [StructLayout(LayoutKind.Sequential)]
        struct cups_job_t
        {
            public int id;
            public IntPtr dest, title, user, format;
            public int state, size, priority;
            public long completed_time, creation_time, processing_time;
        }

        [DllImport("libcups.so.2")] static extern int cupsGetDests(out IntPtr dests);
        [DllImport("libcups.so.2")] static extern void cupsFreeDests(int count, IntPtr dests);
        [DllImport("libcups.so.2")] static extern int cupsGetJobs(out IntPtr jobs, string name, int myjobs, int whichjobs);
        [DllImport("libcups.so.2")] static extern void cupsFreeJobs(int count, IntPtr jobs);

        const int CUPS_WHICHJOBS_ACTIVE = 0;

        /// <summary>Every queue (instances left out) with its attributes, read afresh.</summary>
        public static List<CupsQueue> Queues()
        {
            List<CupsQueue> list = new List<CupsQueue>();
            IntPtr dests;
            int n = cupsGetDests(out dests);
            try
            {
                for (int i = 0; i < n; i++)
                {
                    cups_dest_t d = Marshal.PtrToStructure<cups_dest_t>(dests + i * Marshal.SizeOf<cups_dest_t>());
                    if (d.instance != IntPtr.Zero) continue;
                    CupsQueue q = new CupsQueue { Name = Utf8(d.name) };
                    for (int k = 0; k < d.num_options; k++)
                    {
                        cups_option_t o = Marshal.PtrToStructure<cups_option_t>(d.options + k * Marshal.SizeOf<cups_option_t>());
                        q.Options[Utf8(o.name)] = Utf8(o.value);
                    }
                    list.Add(q);
                }
            }
            finally { if (n > 0) cupsFreeDests(n, dests); }
            ReloadMonoPrinters();
            return n > 0 || new ServiceController("Spooler").Status == ServiceControllerStatus.Running ? list : ConfiguredQueues();
        }

        static readonly Dictionary<string, string> ConfKeys = new Dictionary<string, string>
        {
            { "Info", "printer-info" }, { "Location", "printer-location" }, { "MakeModel", "printer-make-and-model" },
            { "DeviceURI", "device-uri" }, { "State", "printer-state" }, { "Shared", "printer-is-shared" }, { "Reason", "printer-state-reasons" },
        };

        /// <summary>While cupsd is stopped, the queues are read from its configuration file.</summary>
        static List<CupsQueue> ConfiguredQueues()
        {
            List<CupsQueue> list = new List<CupsQueue>();
            if (!File.Exists("/etc/cups/printers.conf")) return list;
            CupsQueue q = null;
            foreach (string line in File.ReadAllLines("/etc/cups/printers.conf"))
            {
                Match m = Regex.Match(line, @"^<(?:Default)?Printer (.+)>$");
                if (m.Success) list.Add(q = new CupsQueue { Name = m.Groups[1].Value });
                int sp = line.IndexOf(' ');
                string key;
                if (q == null || sp < 0 || !ConfKeys.TryGetValue(line.Substring(0, sp), out key)) continue;
                string value = line.Substring(sp + 1);
                if (key == "printer-state") value = value == "Stopped" ? "5" : "3";
                if (key == "printer-is-shared") value = value == "Yes" ? "true" : "false";
                q.Options[key] = value;
            }
            return list;
        }

        /// <summary>Every job that is not completed, on all queues.</summary>
        public static List<CupsJob> Jobs()
        {
            List<CupsJob> list = new List<CupsJob>();
            IntPtr jobs;
            int n = cupsGetJobs(out jobs, null, 0, CUPS_WHICHJOBS_ACTIVE);
            try
            {
                for (int i = 0; i < n; i++)
                {
                    cups_job_t j = Marshal.PtrToStructure<cups_job_t>(jobs + i * Marshal.SizeOf<cups_job_t>());
                    list.Add(new CupsJob
                    {
                        Id = j.id, Printer = Utf8(j.dest), Title = Utf8(j.title), User = Utf8(j.user), State = j.state,
                        Created = DateTimeOffset.FromUnixTimeSeconds(j.creation_time).LocalDateTime
                    });
                }
            }
            finally { if (n > 0) cupsFreeJobs(n, jobs); }
            return list;
        }

        static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            byte[] b = new byte[len];
            Marshal.Copy(p, b, 0, len);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Mono's System.Drawing reads the CUPS queues and the default once per process, and keeps a
        /// default that is gone; reading them again here keeps PrinterSettings in step with CUPS.
        /// </summary>
        static void ReloadMonoPrinters()
        {
            Type t = typeof(System.Drawing.Printing.PrinterSettings).Assembly.GetType("System.Drawing.Printing.PrintingServicesUnix");
            if (t == null) return;
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            t.GetField("default_printer", flags).SetValue(null, "");
            t.GetMethod("LoadPrinters", flags).Invoke(null, null);
        }

        /// <summary>
        /// Runs a CUPS tool and returns its output; a non-zero exit throws with its message. Mono's
        /// printer list is read again afterwards, as the tool may have changed the queues.
        /// </summary>
        public static string Run(string file, params string[] args)
        {
            StringBuilder line = new StringBuilder();
            // The arguments are queue names and job ids, which hold no quotes or backslashes.
            foreach (string a in args) line.Append(line.Length > 0 ? " \"" : "\"").Append(a).Append('"');
            ProcessStartInfo psi = new ProcessStartInfo(file, line.ToString());
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(file + ": " + err.Result.Trim());
                ReloadMonoPrinters();
                return output;
            }
        }
    }
}
