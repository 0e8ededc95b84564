// Stand-in for System.Management (WMI) on Linux: the Win32 classes that ElreNix queries are
// answered from the local CUPS server, read afresh on every Get().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that is not set gives null here, whereas System.Management throws a
            // ManagementException (not found) for a name the class lacks.
            get { object v; Properties.TryGetValue(propertyName, out v); return v; }
            set { Properties[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;

        /// <summary>
        /// Any name is accepted and stored, while the real method throws for a property the class
        /// does not have.
        /// </summary>
        public void SetPropertyValue(string propertyName, object propertyValue) { this[propertyName] = propertyValue; }

        /// <summary>
        /// Only Win32_Printer.SetDefaultPrinter is carried out, through lpadmin -d; inParameters
        /// and options are ignored and nothing is returned, whereas the real method runs any WMI
        /// method and returns its out-parameters object.
        /// </summary>
        public void InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (ClassName == "Win32_Printer" && methodName == "SetDefaultPrinter")
                Cups.Run("lpadmin", "-d", (string)this["Name"]);
            else
                throw new NotSupportedException(ClassName + "." + methodName);
        }

        /// <summary>Writes WorkOffline back: a printer used offline is a stopped CUPS queue.</summary>
        public void Put()
        {
            if (ClassName != "Win32_Printer") throw new NotSupportedException(ClassName + ".Put");
            Cups.Run(Convert.ToBoolean(this["WorkOffline"]) ? "cupsdisable" : "cupsenable", (string)this["Name"]);
        }

        public void Delete()
        {
            if (ClassName == "Win32_Printer") Cups.Run("lpadmin", "-x", (string)this["Name"]);
            else if (ClassName == "Win32_PrintJob") Cups.Run("cancel", this["JobId"].ToString());
            else throw new NotSupportedException(ClassName + ".Delete");
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Clause = new Regex(@"\G\s*(?<prop>\w+)\s*=\s*'(?<lit>(?:\\.|[^'\\])*)'\s*(?:OR\b|$)", RegexOptions.IgnoreCase);

        readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        /// <summary>
        /// Returns a plain List rather than a ManagementObjectCollection, and accepts only SELECT
        /// list FROM class with an optional WHERE of prop = 'literal' terms joined by OR; AND,
        /// other operators or unquoted values throw ArgumentException. A property that is not set
        /// compares as an empty string.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match m = Select.Match(_query);
            if (!m.Success) throw new ArgumentException("Invalid query: " + _query);
            string cls = m.Groups["cls"].Value;
            List<KeyValuePair<string, string>> where = new List<KeyValuePair<string, string>>();
            if (m.Groups["where"].Success)
            {
                string w = m.Groups["where"].Value;
                int at = 0;
                for (Match c = Clause.Match(w); c.Success && c.Length > 0; c = Clause.Match(w, at))
                {
                    where.Add(new KeyValuePair<string, string>(c.Groups["prop"].Value, Regex.Replace(c.Groups["lit"].Value, @"\\(.)", "$1")));
                    at = c.Index + c.Length;
                }
                if (at != w.Length) throw new ArgumentException("Invalid query: " + _query);
            }
            string props = m.Groups["props"].Value.Trim();
            HashSet<string> keep = new HashSet<string>(Regex.Split(props, @"\s*,\s*"), StringComparer.OrdinalIgnoreCase);

            List<ManagementObject> result = new List<ManagementObject>();
            foreach (ManagementObject o in Win32Classes.Read(cls))
            {
                if (where.Count > 0 && !where.Exists(c => string.Equals(Convert.ToString(o[c.Key]), c.Value, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (props != "*")
                    foreach (string k in new List<string>(o.Properties.Keys))
                        if (!keep.Contains(k)) o.Properties.Remove(k);
                result.Add(o);
            }
            return result;
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>DMTF time, yyyyMMddHHmmss.ffffff followed by the UTC offset in minutes (+480).</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime t = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(t.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }

        internal static string ToDmtfDateTime(DateTime local)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }
    }

    /// <summary>The WMI classes that ElreNix reads, built from CUPS.</summary>
    internal static class Win32Classes
    {
        public static List<ManagementObject> Read(string cls)
        {
            // An unknown class throws ArgumentException here, where WMI reports an invalid class
            // with a ManagementException.
            switch (cls.ToLowerInvariant())
            {
                case "win32_printer": return Printers();
                case "win32_tcpipprinterport": return TcpPorts();
                case "win32_printjob": return PrintJobs();
                case "win32_pnpentity": return UsbPrinters();
                case "win32_printerdriver": return Drivers();
                default: throw new ArgumentException("Invalid class: " + cls);
            }
        }

        static ManagementObject New(string cls) { return new ManagementObject { ClassName = cls }; }

        static List<ManagementObject> Printers()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (CupsQueue q in Cups.Queues())
            {
                ManagementObject o = New("Win32_Printer");
                string uri = q.Option("device-uri");
                bool shared = q.Option("printer-is-shared") == "true";
                int state = int.Parse("0" + q.Option("printer-state"), CultureInfo.InvariantCulture);
                o["Name"] = q.Name;
                o["DriverName"] = q.Option("printer-make-and-model");
                o["Comment"] = q.Option("printer-info");
                o["Location"] = q.Option("printer-location");
                o["Shared"] = shared;
                o["ShareName"] = shared ? q.Name : "";
                o["PortName"] = PortName(uri);
                o["Local"] = true;
                o["Network"] = false;
                string host, queue;
                if (RemoteIpp(uri, out host, out queue))
                {
                    o["Local"] = false;
                    o["Network"] = true;
                    o["ServerName"] = @"\\" + host;
                    o["ShareName"] = queue;
                    o["PortName"] = @"\\" + host + @"\" + queue;
                }
                o["WorkOffline"] = state == 5;
                // CUPS state 5 (stopped) gives PrinterStatus 7 (offline) and WorkOffline true, 4
                // (processing) gives 4 (printing) and any other state 3 (idle); the further values
                // Windows reports never appear here.
                o["PrinterStatus"] = state == 5 ? 7u : state == 4 ? 4u : 3u;
                o["DetectedErrorState"] = ErrorState(q.Option("printer-state-reasons"));
                list.Add(o);
            }
            return list;
        }

        /// <summary>Port names as Windows shows them for the CUPS device URI.</summary>
        internal static string PortName(string uri)
        {
            Match m = Regex.Match(uri, @"^parallel:/dev/lp(\d+)$");
            if (m.Success) return "LPT" + (int.Parse(m.Groups[1].Value) + 1) + ":";
            m = Regex.Match(uri, @"^serial:/dev/ttyS(\d+)");
            if (m.Success) return "COM" + (int.Parse(m.Groups[1].Value) + 1) + ":";
            if (uri.StartsWith("file:", StringComparison.Ordinal)) return "FILE:";
            return uri;
        }

        static bool RemoteIpp(string uri, out string host, out string queue)
        {
            host = queue = "";
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || (u.Scheme != "ipp" && u.Scheme != "ipps")) return false;
            host = u.Host;
            if (host == "localhost" || host == "127.0.0.1" || host == "[::1]"
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return false;
            queue = Uri.UnescapeDataString(u.AbsolutePath.TrimEnd('/'));
            queue = queue.Substring(queue.LastIndexOf('/') + 1);
            return true;
        }

        static uint ErrorState(string reasons)
        {
            string r = reasons.Split(',')[0].Trim();
            if (r.Length == 0 || r == "none") return 2;
            r = Regex.Replace(r, "-(error|warning|report)$", "");
            switch (r)
            {
                case "media-low": return 3;
                case "media-empty": return 4;
                case "toner-low": return 5;
                case "toner-empty": return 6;
                case "cover-open": case "door-open": return 7;
                case "media-jam": return 8;
                case "offline": return 9;
                case "output-area-full": return 11;
                default: return 1;
            }
        }

        static List<ManagementObject> TcpPorts()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (CupsQueue q in Cups.Queues())
            {
                Uri u;
                if (!Uri.TryCreate(q.Option("device-uri"), UriKind.Absolute, out u) || (u.Scheme != "socket" && u.Scheme != "lpd")) continue;
                bool raw = u.Scheme == "socket";
                ManagementObject o = New("Win32_TCPIPPrinterPort");
                o["Name"] = PortName(q.Option("device-uri"));
                o["HostAddress"] = u.Host;
                o["PortNumber"] = (uint)(u.Port > 0 ? u.Port : raw ? 9100 : 515);
                o["Protocol"] = raw ? 1u : 2u;
                list.Add(o);
            }
            return list;
        }

        /// <summary>The drivers that CUPS offers (lpinfo -m), with the file each comes from.</summary>
        static List<ManagementObject> Drivers()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (Match m in Regex.Matches(Cups.Run("lpinfo", "-m"), @"^(\S+) (.+)$", RegexOptions.Multiline))
            {
                string ppd = m.Groups[1].Value, file = "";
                Match drv = Regex.Match(ppd, @"^drv:///([^/]+)/");
                if (drv.Success) file = "/usr/share/cups/drv/" + drv.Groups[1].Value;
                else if (ppd.StartsWith("lsb/usr/", StringComparison.Ordinal)) file = "/usr/share/ppd/" + ppd.Substring(8);
                else if (Regex.IsMatch(ppd, @"^[^:]+\.ppd(\.gz)?$")) file = "/usr/share/cups/model/" + ppd;
                ManagementObject o = New("Win32_PrinterDriver");
                o["Name"] = m.Groups[2].Value;
                o["DriverPath"] = file;
                o["Version"] = 3u;
                list.Add(o);
            }
            return list;
        }

        /// <summary>The USB printers that CUPS's usb backend sees, as working Plug and Play devices.</summary>
        static List<ManagementObject> UsbPrinters()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (Match m in Regex.Matches(Cups.Run("lpinfo", "--include-schemes", "usb", "-v"), @"^\S+ (usb://\S+)$", RegexOptions.Multiline))
            {
                Uri u = new Uri(m.Groups[1].Value);
                ManagementObject o = New("Win32_PnPEntity");
                o["DeviceID"] = m.Groups[1].Value;
                o["Name"] = Uri.UnescapeDataString(u.Host + u.AbsolutePath).Replace('/', ' ');
                o["PNPClass"] = "Printer";
                o["Service"] = "usbprint";
                o["ConfigManagerErrorCode"] = 0u;
                o["Present"] = true;
                list.Add(o);
            }
            return list;
        }

        static List<ManagementObject> PrintJobs()
        {
            List<ManagementObject> list = new List<ManagementObject>();
            foreach (CupsJob j in Cups.Jobs())
            {
                ManagementObject o = New("Win32_PrintJob");
                string status;
                switch (j.State)
                {
                    case 3: status = "Spooled"; break;     // pending
                    case 4: status = "Paused"; break;      // held
                    case 5: status = "Printing"; break;    // processing
                    case 7: status = "Deleted"; break;     // canceled
                    default: status = "Error"; break;      // stopped, aborted
                }
                o["Name"] = j.Printer + ", " + j.Id;
                o["JobId"] = (uint)j.Id;
                o["Document"] = j.Title;
                o["Owner"] = j.User;
                o["TimeSubmitted"] = ManagementDateTimeConverter.ToDmtfDateTime(j.Created);
                o["Status"] = status;
                o["JobStatus"] = status;
                list.Add(o);
            }
            return list;
        }
    }
}
