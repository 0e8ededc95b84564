/*
 * Reads printer, print job and driver data from WMI into PrinterInfo, JobInfo and DriverInfo
 * objects, and runs printer and Print Spooler operations through WMI, ServiceController, rundll32
 * printui and System.Drawing.Printing. GetPrinters merges three queries: TCP/IP ports supply each
 * printer's host:port address, print jobs supply a per-printer count, and Win32_Printer supplies
 * the rows themselves. Listing, counting and cancelling jobs all tie a job to its printer the same
 * way, by cutting the job Name at its last comma. Single-printer operations look the printer up by
 * name again on each call, so nothing is cached between calls. The AsString, AsBool and AsUint
 * helpers turn null or missing WMI values into defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ElreNix
{
    internal static class PrinterHelper
    {
        // ------------------------------------------------------------
        // 打印机枚举
        // ------------------------------------------------------------
        public static List<PrinterInfo> GetPrinters()
        {
            // The port and job lookups below are best effort. A failing query is swallowed and
            // only leaves PortAddress or JobCount at their defaults. A failure of the
            // Win32_Printer query itself is not caught and reaches the caller.
            List<PrinterInfo> list = new List<PrinterInfo>();

            // 当前默认打印机
            string defaultName = "";
            // A new PrinterSettings starts on the system default printer, so its name marks the
            // default row. If reading it throws, the name stays empty.
            try { defaultName = new PrinterSettings().PrinterName; } catch { }

            // 端口 -> 地址
            Dictionary<string, string> portMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // Keyed by port name, ignoring case, so a printer's PortName can be
                        // matched below. The value is HostAddress, a colon and PortNumber, with a
                        // missing number written as 0. A repeated port name overwrites the earlier
                        // entry.
                        portMap[AsString(o["Name"])] = AsString(o["HostAddress"]) + ":" + AsUint(o["PortNumber"]);
                    }
                }
            }
            catch { }

            // 打印队列作业数
            Dictionary<string, int> jobCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        string n = AsString(o["Name"]);
                        // Job names carry the printer name before the last comma: "Office,12"
                        // gives "Office", and "A,B,7" keeps "A,B". With no comma, or a comma only
                        // at position 0, the whole name is kept.
                        int i = n.LastIndexOf(',');
                        if (i > 0) n = n.Substring(0, i);
                        if (n.Length == 0) continue;
                        int c;
                        // TryGetValue leaves c at 0 for a printer not yet seen, so the first job
                        // stores 1 and each further job adds 1.
                        jobCount.TryGetValue(n, out c);
                        jobCount[n] = c + 1;
                    }
                }
            }
            catch { }

            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    PrinterInfo info = new PrinterInfo();
                    info.Name = AsString(o["Name"]);
                    info.DriverName = AsString(o["DriverName"]);
                    info.PortName = AsString(o["PortName"]);
                    info.ServerName = AsString(o["ServerName"]);
                    info.ShareName = AsString(o["ShareName"]);
                    info.Comment = AsString(o["Comment"]);
                    info.Location = AsString(o["Location"]);
                    info.PrintProcessor = AsString(o["PrintProcessor"]);
                    info.DataType = AsString(o["PrintJobDataType"]);
                    info.Local = AsBool(o["Local"]);
                    info.Network = AsBool(o["Network"]);
                    info.Shared = AsBool(o["Shared"]);
                    info.WorkOffline = AsBool(o["WorkOffline"]);
                    info.PrinterStatus = AsUint(o["PrinterStatus"]);
                    info.PrinterState = AsUint(o["PrinterState"]);
                    info.DetectedErrorState = AsUint(o["DetectedErrorState"]);
                    info.IsPaused = (info.PrinterState == 1); // PRINTER_STATUS_PAUSED
                    string addr;
                    // Only ports found in the TCP/IP map get an address. Other ports keep the
                    // initial PortAddress value.
                    if (info.PortName.Length > 0 && portMap.TryGetValue(info.PortName, out addr)) info.PortAddress = addr;
                    int cnt;
                    if (jobCount.TryGetValue(info.Name, out cnt)) info.JobCount = cnt;
                    info.IsDefault = string.Equals(info.Name, defaultName, StringComparison.OrdinalIgnoreCase);
                    list.Add(info);
                }
            }

            // The default printer sorts first, and the rest follow by name ignoring case. For
            // example, a default "Zeta" comes before "Alpha".
            list.Sort(delegate(PrinterInfo a, PrinterInfo b)
            {
                if (a.IsDefault != b.IsDefault) return a.IsDefault ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        /// <summary>
        /// Runs the full GetPrinters enumeration on every call and returns the first name match,
        /// ignoring case. It returns null for a null or empty name or when nothing matches. Query
        /// errors from GetPrinters propagate.
        /// </summary>
        public static PrinterInfo FindPrinter(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            List<PrinterInfo> all = GetPrinters();
            foreach (PrinterInfo p in all)
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        /// <summary>
        /// Returns the first Win32_Printer whose Name equals the given name, or null. Backslashes
        /// and single quotes are escaped for the WQL string literal, so a name like \\host\queue is
        /// sent as \\\\host\\queue. The caller disposes the returned object.
        /// </summary>
        private static ManagementObject FindPrinterObject(string name)
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT * FROM Win32_Printer WHERE Name = '" + (name ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'"))
            {
                foreach (ManagementObject o in s.Get()) return o;
            }
            return null;
        }

        // ------------------------------------------------------------
        // 作业
        // ------------------------------------------------------------
        public static List<JobInfo> GetJobs(string printerName)
        {
            // Queries every job on the machine and keeps those whose printer part, cut at the last
            // comma as in GetPrinters, matches printerName ignoring case.
            List<JobInfo> list = new List<JobInfo>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    string name = AsString(o["Name"]);
                    int i = name.LastIndexOf(',');
                    string pn = i > 0 ? name.Substring(0, i) : name;
                    if (!string.Equals(pn, printerName, StringComparison.OrdinalIgnoreCase)) continue;
                    JobInfo j = new JobInfo();
                    j.Printer = pn;
                    j.Id = AsUint(o["JobId"]);
                    j.Document = AsString(o["Document"]);
                    j.Owner = AsString(o["Owner"]);
                    j.Status = AsString(o["Status"]);
                    j.JobStatus = AsString(o["JobStatus"]);
                    j.TotalPages = (int)AsUint(o["TotalPages"]);
                    j.PagesPrinted = (int)AsUint(o["PagesPrinted"]);
                    // TimeSubmitted is a WMI DMTF datetime string. A missing or unparsable value
                    // is stored as DateTime.MinValue rather than failing the whole list.
                    try { j.Submitted = ManagementDateTimeConverter.ToDateTime(AsString(o["TimeSubmitted"])); }
                    catch { j.Submitted = DateTime.MinValue; }
                    list.Add(j);
                }
            }
            return list;
        }

        /// <summary>
        /// Deletes every job of the given printer and returns how many deletions succeeded. A job
        /// whose Delete throws is skipped and not counted.
        /// </summary>
        public static int CancelAllJobs(string printerName)
        {
            int cancelled = 0;
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    string name = AsString(o["Name"]);
                    int i = name.LastIndexOf(',');
                    string pn = i > 0 ? name.Substring(0, i) : name;
                    if (!string.Equals(pn, printerName, StringComparison.OrdinalIgnoreCase)) continue;
                    try { o.Delete(); cancelled++; } catch { }
                }
            }
            return cancelled;
        }

        public static void CancelJob(string printerName, uint jobId)
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    // Both JobId and the printer part of the job name must match. The first such
                    // job is deleted and the method returns. When nothing matches it returns
                    // without error. An exception from Delete reaches the caller.
                    if (AsUint(o["JobId"]) != jobId) continue;
                    string name = AsString(o["Name"]);
                    int i = name.LastIndexOf(',');
                    string pn = i > 0 ? name.Substring(0, i) : name;
                    if (!string.Equals(pn, printerName, StringComparison.OrdinalIgnoreCase)) continue;
                    o.Delete();
                    return;
                }
            }
        }

        // ------------------------------------------------------------
        // 操作
        // ------------------------------------------------------------
        public static bool SetDefaultPrinter(string name)
        {
            try
            {
                // A printer that is not found returns false without trying the fallback. Only an
                // exception in the WMI path leads to the catch.
                using (ManagementObject o = FindPrinterObject(name))
                {
                    if (o == null) return false;
                    // SetDefaultPrinter takes no input parameters: it acts on the printer it is
                    // invoked on.
                    o.InvokeMethod("SetDefaultPrinter", null, null);
                }
                return true;
            }
            catch
            {
                // 回退：printui
                int code = RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry /y /n " + QuoteArg(name), 60000);
                // Run returns the exit code, -1 after the 60 second timeout and -2 if the process
                // cannot start, so only a zero exit counts as success. QuoteArg strips double
                // quotes from the name and wraps it in quotes so it stays one argument.
                return code == 0;
            }
        }

        public static bool SetWorkOffline(string name, bool offline)
        {
            try
            {
                using (ManagementObject o = FindPrinterObject(name))
                {
                    if (o == null) return false;
                    // SetPropertyValue changes only the local copy, and Put writes it back to WMI.
                    // Any failure, including a refused Put, returns false.
                    o.SetPropertyValue("WorkOffline", offline);
                    o.Put();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing when no printer has that name. Errors from the query or from Delete
        /// propagate.
        /// </summary>
        public static void DeletePrinter(string name)
        {
            using (ManagementObject o = FindPrinterObject(name))
            {
                if (o == null) return;
                o.Delete();
            }
        }

        public static void PrintTestPage(string printerName)
        {
            PrintDocument doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            // IsValid checks the name before anything is queued, so a bad name fails here with
            // this exception rather than later during Print.
            if (!doc.PrinterSettings.IsValid)
                throw new Exception("打印机设置无效，驱动可能未正确安装。");

            // 取驱动名、端口信息用于打印在测试页上
            string driver = "";
            string port = "";
            PrinterInfo info = FindPrinter(printerName);
            if (info != null)
            {
                driver = info.DriverName;
                // When an address was found, it follows the port name in full-width parentheses.
                // Otherwise the port name stands alone.
                port = info.PortName + (info.PortAddress.Length > 0 ? "（" + info.PortAddress + "）" : "");
            }

            doc.DocumentName = "蓝桥打印测试工具 测试页";
            // The handler never sets HasMorePages, so exactly one page is printed. The driver and
            // port text are captured from the lookup above.
            doc.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                DrawTestPage(e.Graphics, e.MarginBounds, printerName, driver, port);
            };
            doc.Print();
        }

        /// <summary>
        /// Lays out the page relative to the margin bounds: a frame, a title, six info lines,
        /// colour and grey bars, a centre crosshair and two footer lines. The fonts are created for
        /// each page and disposed at the end.
        /// </summary>
        private static void DrawTestPage(Graphics g, RectangleF bounds, string printer, string driver, string port)
        {
            float x = bounds.X, y = bounds.Y;
            g.DrawRectangle(Pens.Black, x, y, bounds.Width, bounds.Height);
            Font titleFont = new Font("Arial", 20, FontStyle.Bold);
            Font midFont = new Font("Arial", 10);
            Font cnFont = new Font("SimSun", 11);

            g.DrawString("蓝桥打印测试工具测试页", titleFont, Brushes.Black, x + 40, y + 30);
            string[] lines = new string[]
            {
                "测试时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "计算机名：" + Environment.MachineName + "    用户：" + Environment.UserName,
                "操作系统：" + RunHelper.OsInfo(),
                "打印机名：" + printer,
                "驱动程序：" + driver,
                "打印端口：" + port
            };
            float infoY = y + 90;
            foreach (string line in lines)
            {
                g.DrawString(line, cnFont, Brushes.Black, x + 40, infoY);
                // Info lines start 90 below the top and step 24 each, so after six lines infoY
                // sits 234 below the top. The bars are placed from that running position.
                infoY += 24;
            }

            // 彩色条
            Brush[] bars = new Brush[] { Brushes.Red, Brushes.Green, Brushes.Blue, Brushes.Yellow, Brushes.Magenta, Brushes.Cyan, Brushes.Black };
            // The seven bars share the width minus 40 on each side, and each bar is 4 narrower
            // than its slot to leave a gap. For a width of 650, the slot is 570 / 7 ≈ 81.4 and
            // each bar is about 77.4 wide.
            float slotWidth = (bounds.Width - 80) / bars.Length;
            for (int i = 0; i < bars.Length; i++)
            {
                g.FillRectangle(bars[i], x + 40 + i * slotWidth, infoY + 10, slotWidth - 4, 26);
            }
            g.DrawString("彩色条（缺色说明墨盒/喷头问题）", midFont, Brushes.Black, x + 40, infoY + 40);

            // 灰度条
            for (int i = 0; i < 8; i++)
            {
                // Integer steps from black to white give 0, 36, 72, 109, 145, 182, 218, 255. The
                // patches use a fixed 60-unit spacing, so they end 476 units from the start
                // whatever the page width.
                int gray = i * 255 / 7;
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(gray, gray, gray)))
                {
                    g.FillRectangle(sb, x + 40 + i * 60, infoY + 66, 56, 18);
                }
            }

            // 十字线
            float midTX = x + bounds.Width / 2, midTY = y + bounds.Height / 2;
            // Draws a 60-unit crosshair at the centre of the margin area.
            using (Pen p = new Pen(Color.Gray, 0.5f))
            {
                g.DrawLine(p, midTX - 30, midTY, midTX + 30, midTY);
                g.DrawLine(p, midTX, midTY - 30, midTX, midTY + 30);
            }

            // 底部中文
            g.DrawString("中文打印测试：打印机检测工具 0123456789 ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz",
                cnFont, Brushes.Black, x + 40, y + bounds.Height - 100);
            // The footer lines sit 100 and 70 above the bottom margin edge, independent of the
            // content above.
            g.DrawString("若本页内容完整、清晰、无缺色，说明该打印机工作正常。", cnFont, Brushes.Black, x + 40, y + bounds.Height - 70);
            titleFont.Dispose(); midFont.Dispose(); cnFont.Dispose();
        }

        // ------------------------------------------------------------
        // 驱动
        // ------------------------------------------------------------
        public static List<DriverInfo> GetDrivers()
        {
            List<DriverInfo> list = new List<DriverInfo>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PrinterDriver"))
            {
                foreach (ManagementObject o in s.Get())
                {
                    DriverInfo d = new DriverInfo();
                    string full = AsString(o["Name"]);
                    d.Model = full;
                    int c = d.Model.IndexOf(',');
                    // Driver names are read as comma-separated fields. The model is the part
                    // before the first comma, and when Environment is empty the third field is
                    // used. For "Model X,3,Windows x64" that gives "Model X" and "Windows x64".
                    if (c > 0) d.Model = d.Model.Substring(0, c).Trim();
                    d.Environment = AsString(o["Environment"]);
                    if (d.Environment.Length == 0)
                    {
                        string[] parts = full.Split(',');
                        if (parts.Length >= 3) d.Environment = parts[2].Trim();
                    }
                    d.Version = AsUint(o["Version"]);
                    d.DriverPath = AsString(o["DriverPath"]);
                    d.ConfigFile = AsString(o["ConfigFile"]);
                    d.DataFile = AsString(o["DataFile"]);
                    d.HelpFile = AsString(o["HelpFile"]);
                    d.MonitorName = AsString(o["MonitorName"]);
                    d.DefaultDataType = AsString(o["DefaultDataType"]);
                    d.FilePath = AsString(o["FilePath"]);
                    list.Add(d);
                }
            }
            return list;
        }

        // ------------------------------------------------------------
        // 服务 / 驱动程序
        // ------------------------------------------------------------
        public static string GetSpoolerStatus()
        {
            // Returns the status name, such as Running or Stopped, or the prefixed failure message
            // if the service cannot be queried.
            try
            {
                using (ServiceController sc = new ServiceController("Spooler"))
                {
                    sc.Refresh();
                    return sc.Status.ToString();
                }
            }
            catch (Exception ex) { return "查询失败：" + ex.Message; }
        }

        /// <summary>
        /// log must be non-null, since every step reports through it directly. A stopped service
        /// with no cleanup requested is just started. Otherwise the service is stopped if needed,
        /// the spool folder is optionally emptied, and the service is started again. Each wait is
        /// limited to 30 seconds.
        /// </summary>
        public static void RestartSpooler(bool clearStuckJobs, Action<string> log)
        {
            using (ServiceController sc = new ServiceController("Spooler"))
            {
                sc.Refresh();
                // In this branch a Start failure is not caught and reaches the caller.
                if (sc.Status == ServiceControllerStatus.Stopped && !clearStuckJobs)
                {
                    log("打印服务当前已停止，正在启动...");
                    sc.Start();
                }
                else
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        log("正在停止打印服务 Print Spooler...");
                        // A stop timeout or error is logged and the method carries on, so the
                        // cleanup and start below may find the service still running.
                        try { sc.Stop(); sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                        catch (Exception ex) { log("停止服务超时/出错：" + ex.Message); }
                    }
                    if (clearStuckJobs)
                    {
                        // The spool folder under the system directory holds queued job files. It
                        // is emptied only after the stop attempt above. Files that cannot be
                        // deleted are skipped and not counted.
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool\\PRINTERS");
                        int n = 0;
                        try
                        {
                            foreach (string f in Directory.GetFiles(dir))
                            {
                                try { File.Delete(f); n++; } catch { }
                            }
                            log("已清理后台打印缓存文件 " + n + " 个" + (n == 0 ? "（无残留）" : ""));
                        }
                        catch (Exception ex) { log("清理缓存目录出错：" + ex.Message); }
                    }
                    // Status is read again because the stop may have timed out. Start is issued
                    // only when the service really is stopped.
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        log("正在启动打印服务 Print Spooler...");
                        try { sc.Start(); }
                        catch (Exception ex) { log("启动服务出错：" + ex.Message + "（请手动启动后重试）"); }
                    }
                }
                // A timeout in this wait is ignored. The status is then read again and logged
                // whatever it is.
                try { sc.Refresh(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } catch { }
                sc.Refresh();
                log("打印服务当前状态：" + sc.Status);
            }
        }

        // 打开 printui 队列/属性窗口（模态阻塞，由调用方决定是否另起线程）
        public static void OpenPrintQueue(string printer)
        {
            // These three methods each open a printui window for the printer and differ only in
            // the switch passed. Each blocks until the window closes or 30 seconds pass, after
            // which Run kills the process.
            RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry /o /n " + QuoteArg(printer), 30000);
        }
        public static void OpenPrinterProperties(string printer)
        {
            RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry /p /n " + QuoteArg(printer), 30000);
        }
        public static void OpenPrinterPreferences(string printer)
        {
            RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry /e /n " + QuoteArg(printer), 30000);
        }

        // ---------------- 工具 ----------------
        private static string QuoteArg(string v) { return "\"" + (v ?? "").Replace("\"", "") + "\""; }
        /// <summary>
        /// Null and DBNull become an empty string, so callers can use Length and string methods on
        /// any WMI property.
        /// </summary>
        private static string AsString(object v) { return v == null || Convert.IsDBNull(v) ? "" : Convert.ToString(v); }
        /// <summary>
        /// Null, DBNull or a value that cannot be converted gives false.
        /// </summary>
        private static bool AsBool(object v) { if (v == null || Convert.IsDBNull(v)) return false; try { return Convert.ToBoolean(v); } catch { return false; } }
        /// <summary>
        /// Null, DBNull or a value that cannot be converted gives 0. GetJobs casts this result to
        /// int for its page counts.
        /// </summary>
        private static uint AsUint(object v) { if (v == null || Convert.IsDBNull(v)) return 0; try { return Convert.ToUInt32(v); } catch { return 0; } }
    }
}
