/*
 * Checks whether a printer's port is reachable without sending any print data. Test selects a
 * probe from the port: a standard TCP/IP port found through WMI, then the USB, LPT or COM name
 * prefixes, and finally shared or virtual ports. A TCP port gets a ping plus a timed TCP connect.
 * A USB port is traced from the USB Monitor registry key to a Plug and Play device and its
 * configuration error code. LPT is opened through CreateFile and COM through SerialPort. A share
 * is checked by looking for the server's print$ folder. Every probe fills one PortTestResult with
 * Kind, Details, a Summary line, and the Ok/Warn flags that Conclusion is derived from.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ElreNix
{
    /// <summary>
    /// The result has three states. Ok means connected, Warn with Ok false means undetermined, and
    /// both false means not connected. Details gathers diagnostic lines in the order the probes
    /// ran.
    /// </summary>
    internal class PortTestResult
    {
        public bool Ok;        // 端口连通
        public bool Warn;      // 无法确定（如端口被占用）
        public string Kind = "";
        public List<string> Details = new List<string>();
        public string Summary = "";
        /// <summary>
        /// Ok takes precedence, so a result with both flags set still reads as connected.
        /// </summary>
        public string Conclusion { get { return Ok ? "√ 端口连通" : (Warn ? "！无法确定" : "× 端口不通"); } }
    }

    // 打印机「端口」连通性检测：按端口类型分别只读探测，绝不向打印机发送数据（不会出纸）
    internal static class PortTester
    {
        const int TcpTimeoutMs = 4000;      // 建立 TCP 连接最长等待
        const int PingTimeoutMs = 1500;     // Ping 超时
        /// <summary>
        /// Win32 CreateFile constants: write access, and open only a device that already exists.
        /// </summary>
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3;

        /// <summary>
        /// SetLastError = true lets TestLpt read the failure code through Marshal.GetLastWin32Error
        /// right after the call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        public static PortTestResult Test(PrinterInfo p)
        {
            PortTestResult r = new PortTestResult();
            // A null port name becomes "", so it reaches the empty-port branch below instead of
            // throwing.
            string port = (p.PortName ?? "").Trim();
            r.Details.Add("打印机「" + p.Name + "」使用端口：" + port + (p.PortAddress.Length > 0 ? "（" + p.PortAddress + "）" : ""));

            if (port.Length == 0)
            {
                r.Summary = "× 打印机没有配置端口，请在「打印机属性 → 端口」中指定。";
                return r;
            }

            string host, protocol;
            int tcpPort;
            // The WMI lookup runs before the prefix checks, so a TCP/IP port is recognised
            // whatever its name looks like.
            if (FindTcpPort(port, out host, out tcpPort, out protocol))
                return TestTcp(r, host, tcpPort, protocol);
            if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                return TestUsb(r, port);
            if (port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                return TestLpt(r, port);
            if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                return TestCom(r, port);
            return TestOther(r, p, port);
        }

        // ---------------- 标准 TCP/IP 端口 ----------------
        static PortTestResult TestTcp(PortTestResult r, string host, int port, string protocol)
        {
            r.Kind = "标准 TCP/IP 端口（" + protocol + "）";
            r.Details.Add("目标地址：" + host + ":" + port + "，协议 " + protocol + "（RAW 常用 9100，LPR 用 515）。");

            // Both probes always run. The ping result only shapes the wording and the timeout
            // case, while the connect result decides Ok.
            bool pingOk = PingHost(host, r.Details);
            int conn = TryConnect(host, port, r.Details);

            // Outcomes: connect success is Ok even without a ping reply. A refusal or other error
            // is a failure. A timeout is undetermined when the host answered ping, and a failure
            // when it did not.
            if (conn == 1)
            {
                r.Ok = true;
                r.Summary = "√ 端口连通：已成功连接 " + host + ":" + port + "（只建立连接未发数据，不会出纸）。打印机网络侧正常，若打不出来再看驱动和队列。";
                if (!pingOk) r.Details.Add("注：对方不响应 Ping，但不影响打印端口连通。");
            }
            else if (conn == 0)
            {
                r.Summary = "× 端口不通：" + (pingOk
                    ? "主机 " + host + " 在线，但打印端口 " + port + " 未开放——多为打印机网络打印服务未启用、IP/端口配置不符或防火墙拦截。建议在打印机面板或管理页核对打印服务与端口（RAW 9100）。"
                    : "主机 " + host + " 的打印端口 " + port + " 无法连接，且 Ping 也不通——请核对打印机 IP 是否正确、设备是否开机联网。");
            }
            else
            {
                r.Warn = pingOk;
                r.Summary = pingOk
                    ? "！无法确定：主机 " + host + " 在线，但连接打印端口 " + port + " 超时——可能是防火墙丢包，也可能端口确实未开放。建议核对打印机 IP/端口后重测。"
                    : "× 端口不通：主机 " + host + " 不可达（连接与 Ping 均超时）——IP 配错、打印机未开机、网线未插或不与电脑同网段都会这样。";
            }
            return r;
        }

        // 查 Win32_TCPIPPrinterPort：端口名 → IP、端口号、协议
        static bool FindTcpPort(string portName, out string host, out int port, out string protocol)
        {
            // The out values are set before the try block, so every return path leaves them
            // defined.
            host = ""; port = 0; protocol = "";
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // Only the first WMI port whose name matches is used.
                        if (!string.Equals(AsString(o["Name"]), portName, StringComparison.OrdinalIgnoreCase)) continue;
                        host = AsString(o["HostAddress"]);
                        port = (int)AsUint(o["PortNumber"]);
                        // Protocol value 2 is LPR, and any other value, including a missing one
                        // read as 0, is treated as RAW.
                        protocol = AsUint(o["Protocol"]) == 2 ? "LPR" : "RAW";
                        // A matching port with an empty host address returns false, so Test falls
                        // through to the prefix checks.
                        return host.Length > 0;
                    }
                }
            }
            catch { }
            // A WMI query failure is swallowed and treated as "not a TCP/IP port".
            return false;
        }

        // 连接 TCP 端口后立即断开（返回：1 成功 / 0 被拒绝或不可达 / -1 超时）
        static int TryConnect(string host, int port, List<string> details)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                IAsyncResult ar = client.BeginConnect(host, port, null, null);
                // Waits at most TcpTimeoutMs (4000 ms) for the connect to finish. Past that, the
                // attempt counts as a timeout, not a refusal.
                if (!ar.AsyncWaitHandle.WaitOne(TcpTimeoutMs, false))
                {
                    // Integer division, so 4000 ms is reported as 4 seconds.
                    details.Add("连接 " + host + ":" + port + " 超时（" + (TcpTimeoutMs / 1000) + " 秒无响应）。");
                    return -1;
                }
                // EndConnect throws if the connection failed, for example when it is refused. That
                // lands in the SocketException handler and returns 0.
                client.EndConnect(ar);
                details.Add("已成功建立 TCP 连接 " + host + ":" + port + "，并立即断开。");
                return 1;
            }
            catch (SocketException se)
            {
                details.Add("连接 " + host + ":" + port + " 被拒绝（" + se.SocketErrorCode.ToString() + "）——主机应答了，但该端口没开。");
                return 0;
            }
            catch (Exception ex)
            {
                details.Add("连接 " + host + ":" + port + " 失败：" + ex.Message);
                return 0;
            }
            finally
            {
                // Closing the client ends the connection, or a still-pending attempt after a
                // timeout. Errors while closing are ignored.
                if (client != null) try { client.Close(); } catch { }
            }
        }

        static bool PingHost(string host, List<string> details)
        {
            // An empty host is reported as unreachable without adding a detail line.
            if (string.IsNullOrEmpty(host)) return false;
            try
            {
                using (Ping pg = new Ping())
                {
                    PingReply reply = pg.Send(host, PingTimeoutMs);
                    // Only IPStatus.Success counts. Any other status or exception adds a detail
                    // line and returns false.
                    if (reply.Status == IPStatus.Success)
                    { details.Add("Ping " + host + "（" + reply.Address + "）正常，往返 " + reply.RoundtripTime + "ms。"); return true; }
                    details.Add("Ping " + host + " 失败：" + reply.Status.ToString() + "（部分打印机禁 Ping，仅供参考）。");
                }
            }
            catch (Exception ex)
            {
                details.Add("Ping " + host + " 出错：" + ex.Message);
            }
            return false;
        }

        // ---------------- USB 虚拟端口（USB001 等） ----------------
        static PortTestResult TestUsb(PortTestResult r, string portName)
        {
            r.Kind = "USB 虚拟打印端口";
            r.Details.Add("USB 端口无网络地址，测试方式：检查系统是否通过 " + portName + " 识别到打印设备。");

            // 读 USB Monitor 注册表：端口 → 设备实例路径
            string devicePath = FindUsbDevicePath(portName);
            // No registry record means the port was never bound to a USB printer. The probe fails
            // and lists the USB printers that are currently present.
            if (devicePath == null)
            {
                r.Details.Add("注册表（Print\\Monitors\\USB Monitor\\Ports）中没有端口 " + portName + " 的设备记录——该端口从未被任何 USB 打印机使用过。");
                r.Summary = "× 端口不通：端口 " + portName + " 没有对应的 USB 打印设备，打印机当前没有通过它连到电脑。";
                ListUsbPrinters(r, portName);
                return r;
            }
            r.Details.Add("端口 " + portName + " 绑定的设备：" + devicePath);

            int code;
            string devName;
            bool found = FindPnpDevice(devicePath, out code, out devName);
            // A device missing from WMI and one that is not present (code 45) get the same "not
            // connected" verdict and device listing.
            if (!found || code == 45)
            {
                r.Details.Add(found ? "设备当前状态：未连接（错误码 45）。" : "在系统设备列表（Win32_PnPEntity）中查不到该设备。");
                r.Summary = "× 端口不通：打印机没有插在这条 USB 链路上——打印机没开、USB 线/接口不良，或打印机被插到了别的 USB 口（换口后 Windows 会生成新端口如 USB002，打印机仍指向旧端口就会打不出来）。";
                ListUsbPrinters(r, portName);
                return r;
            }
            // ConfigManagerErrorCode 0 means the device is working.
            if (code == 0)
            {
                r.Ok = true;
                r.Summary = "√ 端口连通：USB 打印设备已识别且工作正常" + (devName.Length > 0 ? "（" + devName + "）" : "") + "。USB 链路没问题，若仍打不出来再看驱动和打印队列。";
                return r;
            }
            // Any other code fails without the device listing. Code -1, meaning WMI returned no
            // error code for a present device, shows up here as an unknown error.
            r.Summary = "× 端口异常：USB 打印设备存在但状态不正常（错误码 " + code + "：" + CmErrorText(code) + "），建议拔下重插打印机（可换个 USB 口），或重装驱动。";
            return r;
        }

        const string UsbPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports";

        // 找出绑定到指定端口名的 USB 设备实例路径
        static string FindUsbDevicePath(string portName)
        {
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(UsbPortsKey))
                {
                    if (root == null) return null;
                    // A subkey matches when its own name or its "Port" value equals the port name.
                    // The first match with a non-empty PrinterPath wins.
                    foreach (string sub in root.GetSubKeyNames())
                    {
                        using (RegistryKey k = root.OpenSubKey(sub))
                        {
                            if (k == null) continue;
                            if (!string.Equals(sub, portName, StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(AsString(k.GetValue("Port")), portName, StringComparison.OrdinalIgnoreCase)) continue;
                            string path = AsString(k.GetValue("PrinterPath"));
                            if (path.Length > 0) return path;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // 以 DeviceID（设备实例路径）精确查即插即用设备与运行状态
        static bool FindPnpDevice(string deviceInstanceId, out int code, out string devName)
        {
            code = -1; devName = "";
            try
            {
                // WQL string literals treat backslash as an escape, so the backslashes in the
                // instance path are doubled and single quotes are doubled as well.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Name, ConfigManagerErrorCode, Present FROM Win32_PnPEntity WHERE DeviceID = '" + deviceInstanceId.Replace("\\", "\\\\").Replace("'", "''") + "'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        devName = AsString(o["Name"]);
                        object ec = o["ConfigManagerErrorCode"];
                        // A null or DBNull error code leaves code at -1.
                        if (ec != null && !Convert.IsDBNull(ec)) code = Convert.ToInt32(ec);
                        object pr = o["Present"];
                        // Present = false overrides any error code with 45, so a device that is
                        // not present goes down the not-connected path.
                        if (pr != null && !Convert.IsDBNull(pr) && !AsBool(pr)) code = 45;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // 列出当前系统里所有识别到的打印相关 USB 设备，帮助判断打印机到底接在哪个端口
        static void ListUsbPrinters(PortTestResult r, string portName)
        {
            try
            {
                List<string> found = new List<string>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Printer' OR Service = 'usbprint'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // A missing error code reads as 0 here and is shown as working normally.
                        int code = (int)AsUint(o["ConfigManagerErrorCode"]);
                        found.Add("  · " + AsString(o["Name"]) + "　" + (code == 0 ? "[在线，工作正常]" : "[异常，错误码 " + code + "：" + CmErrorText(code) + "]"));
                    }
                }
                if (found.Count > 0)
                {
                    r.Details.Add("系统当前识别到的 USB 打印设备：");
                    foreach (string x in found) r.Details.Add(x);
                    r.Details.Add("提示：若上面的设备[在线]而端口 " + portName + " 不通，多半是打印机换过 USB 口——请到「打印机属性 → 端口」改选新端口（如 USB002），或拔回原来那个 USB 口。");
                }
                else r.Details.Add("系统当前没有识别到任何 USB 打印设备——打印机没通电、USB 线/接口不良或线缆不支持数据传输（纯充电线）都会有此现象。");
            }
            catch (Exception ex) { r.Details.Add("枚举 USB 打印设备失败：" + ex.Message); }
        }

        // ---------------- LPT 并行端口 ----------------
        static PortTestResult TestLpt(PortTestResult r, string portName)
        {
            r.Kind = "并行端口（LPT）";
            // Share mode 0 asks for exclusive access. No data is written, and a valid handle is
            // closed at once.
            SafeFileHandle h = CreateFile(portName, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (!h.IsInvalid)
            {
                h.Close();
                r.Ok = true;
                r.Summary = "√ 端口连通：已成功打开 " + portName + "（只打开未写数据，不会出纸）。";
                return r;
            }
            // Read immediately after CreateFile, so no other API call can overwrite the error
            // code.
            int err = Marshal.GetLastWin32Error();
            r.Details.Add("打开 " + portName + " 失败，系统错误码 " + err + "。");
            // Win32 error 5 (access denied) usually means another process holds the port, so the
            // result is undetermined, not a failure. Error 2 means the port does not exist.
            if (err == 5) { r.Warn = true; r.Summary = "！端口存在但当前被占用（可能有正在打印的任务），并口本身应当是通的，稍后重测。"; return r; }
            r.Summary = "× 端口不通：无法打开 " + portName + (err == 2 ? "（端口不存在）" : "") + "。并口打印机请检查并口线两端、并在 BIOS 里确认 LPT 端口已启用。";
            return r;
        }

        // ---------------- COM 串行端口 ----------------
        static PortTestResult TestCom(PortTestResult r, string portName)
        {
            r.Kind = "串行端口（COM）";
            SerialPort sp = null;
            try
            {
                // Opened with SerialPort's default settings and nothing is written.
                // UnauthorizedAccessException is treated as "in use", and any other exception as
                // "not connected". The finally block always closes and disposes the port.
                sp = new SerialPort(portName);
                sp.Open();
                r.Ok = true;
                r.Summary = "√ 端口连通：已成功打开 " + portName + "（只打开未写数据，不会出纸）。";
            }
            catch (UnauthorizedAccessException)
            { r.Warn = true; r.Summary = "！端口存在但被其他程序占用（" + portName + "）——关闭占用串口的软件（如 POS/称重程序）后重测。"; }
            catch (Exception ex)
            { r.Details.Add("打开 " + portName + " 失败：" + ex.Message); r.Summary = "× 端口不通：无法打开 " + portName + "。请检查串口线连接，以及 COM 号、波特率是否与打印机设置一致。"; }
            finally { if (sp != null) { try { if (sp.IsOpen) sp.Close(); } catch { } sp.Dispose(); } }
            return r;
        }

        // ---------------- 其他 / 虚拟端口 ----------------
        static PortTestResult TestOther(PortTestResult r, PrinterInfo p, string portName)
        {
            // UNC 共享打印机（\\服务器\打印机）：端口在对方机器，本机无物理端口可测
            string share = p.ServerName;
            // A UNC port name overrides ServerName. Example: "\\SRV1\Q" finds '\\' at index 6, so
            // the server is Substring(2, 4) = "SRV1". Without a second backslash, everything after
            // "\\" is taken.
            if (portName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                int idx = portName.IndexOf('\\', 2);
                share = idx > 2 ? portName.Substring(2, idx - 2) : portName.Substring(2);
            }
            // An empty server name, or one equal to this machine's name, means there is no remote
            // server to test, so the port is treated as virtual.
            if (share.Length > 0 && !string.Equals(share, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                r.Kind = "共享打印机（服务器 " + share + "）";
                r.Details.Add("共享打印机的端口在对方机器上，本机无物理端口可测，改为测试与共享服务器的连通。");
                // The ping result is informational only. Whether the server's print$ share (its
                // driver folder, shared with its printers) is reachable alone decides Ok.
                PingHost(share, r.Details);
                bool reachable = false;
                // Any exception while probing the share counts as unreachable.
                try { reachable = System.IO.Directory.Exists(@"\\" + share + @"\print$"); } catch { }
                if (reachable) { r.Details.Add("可访问共享服务器 \\\\" + share + "。"); r.Ok = true; r.Summary = "√ 与共享服务器 " + share + " 连通正常。若仍打不出来，问题多半在服务器侧——请在服务器上检查那台打印机的端口与队列。"; }
                else { r.Details.Add("无法访问共享服务器 \\\\" + share + "。"); r.Summary = "× 不通：无法访问共享服务器 " + share + "——服务器关机、网络不通或没有共享权限都会这样。请先确认能打开 \\\\" + share + " 再测打印。"; }
                return r;
            }
            r.Kind = "虚拟/软件端口";
            // Virtual ports are always reported as undetermined (Warn), never as Ok or failed.
            r.Warn = true;
            r.Summary = "端口 " + portName + " 是软件虚拟端口（FILE:、PORTPROMPT:、PDF 之类），输出目标是文件/对话框，无物理连通性可测。若想测试物理打印机，请在「打印机属性 → 端口」改选 USB/TCP/IP 端口。";
            return r;
        }

        /// <summary>
        /// Maps Device Manager configuration error codes to short text. Codes not listed here,
        /// including -1, map to unknown error.
        /// </summary>
        static string CmErrorText(int code)
        {
            switch (code)
            {
                case 0: return "工作正常";
                case 1: return "未正确配置";
                case 10: return "设备无法启动";
                case 18: return "需要重新安装驱动";
                case 22: return "设备已被禁用";
                case 28: return "驱动未安装";
                case 31: return "设备工作不正常";
                case 45: return "设备未连接";
                default: return "未知错误";
            }
        }

        /// <summary>
        /// Null or DBNull WMI and registry values become "", so callers can use Length without a
        /// null check.
        /// </summary>
        static string AsString(object v) { return (v == null || Convert.IsDBNull(v)) ? "" : Convert.ToString(v); }
        /// <summary>
        /// A missing or unconvertible value becomes false rather than throwing.
        /// </summary>
        static bool AsBool(object v) { if (v == null || Convert.IsDBNull(v)) return false; try { return Convert.ToBoolean(v); } catch { return false; } }
        /// <summary>
        /// A missing, negative or unconvertible value becomes 0, which callers such as
        /// ListUsbPrinters read as "no error".
        /// </summary>
        static uint AsUint(object v) { if (v == null || Convert.IsDBNull(v)) return 0; try { return Convert.ToUInt32(v); } catch { return 0; } }
    }
}
