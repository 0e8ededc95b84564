/*
 * Runs PortTester.Test on queues with different device URIs and checks Kind, Ok or Warn,
 * Conclusion, Summary and the Details lines. The cases are raw TCP with a listener, LPR with none,
 * USB with and without a USB Monitor record, LPT and COM, a shared server, a file port and a
 * printer with no port.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace ElreNix.Tests
{
    public class PortTesterTests
    {
        // As the main window does: the printer comes from the list, then its port is tested.
        static PortTestResult Test(string uri)
        {
            // The queue is disposed once Test returns, so every assertion works only on the
            // returned PortTestResult.
            using (TestQueue q = new TestQueue(uri, "raw"))
                return PortTester.Test(PrinterHelper.FindPrinter(q.Name));
        }

        [Fact]
        public void TcpPortWithAListenerIsConnected()
        {
            // Port 0 lets the system pick a free port, which is read back at the next step. This
            // way the test never depends on a fixed port being free.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                PortTestResult r = Test("socket://127.0.0.1:" + port);
                Assert.True(r.Ok);
                Assert.Equal("√ 端口连通", r.Conclusion);
                Assert.Equal("标准 TCP/IP 端口（RAW）", r.Kind);
                Assert.Contains(r.Details, d => d.StartsWith("Ping 127.0.0.1"));
                // Details holds both the ping line and a line saying the connection was opened and
                // closed at once.
                Assert.Contains("已成功建立 TCP 连接 127.0.0.1:" + port + "，并立即断开。", r.Details);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void LprPortWithoutAListenerIsRefused()
        {
            // The lpd URI has no port, so the tester targets 515 (shown in Details[1]). Nothing
            // listens there on loopback, so the host answers but the port is reported closed.
            PortTestResult r = Test("lpd://127.0.0.1/q");
            Assert.Equal("标准 TCP/IP 端口（LPR）", r.Kind);
            Assert.Contains("目标地址：127.0.0.1:515", r.Details[1]);
            Assert.Equal("× 端口不通", r.Conclusion);
            Assert.StartsWith("× 端口不通：主机 127.0.0.1 在线，但打印端口 515 未开放", r.Summary);
        }

        [Fact]
        public void UsbPortIsCheckedAgainstTheUsbMonitorRecordAndTheDevices()
        {
            const string uri = "usb://Acme/Laser%20100?serial=E2E";
            // With no USB Monitor record for this URI, the summary says no USB printing device
            // backs the port.
            PortTestResult r = Test(uri);
            Assert.Equal("USB 虚拟打印端口", r.Kind);
            Assert.StartsWith("× 端口不通：端口 " + uri + " 没有对应的 USB 打印设备", r.Summary);
            Assert.Contains(r.Details, d => d.StartsWith("系统当前没有识别到任何 USB 打印设备"));

            // Writes a USB Monitor port record whose Port equals the URI and whose PrinterPath
            // names a device. This needs write access to HKLM, and the key tree is removed in
            // finally.
            const string key = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports\USB009";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue("Port", uri);
                k.SetValue("PrinterPath", @"USB\VID_1234&PID_5678\E2E");
            }
            try
            {
                // Now that the record exists, the details name the bound device and report that
                // Win32_PnPEntity does not list it.
                r = Test(uri);
                Assert.Contains(@"端口 " + uri + @" 绑定的设备：USB\VID_1234&PID_5678\E2E", r.Details);
                Assert.Contains("在系统设备列表（Win32_PnPEntity）中查不到该设备。", r.Details);
                Assert.StartsWith("× 端口不通：打印机没有插在这条 USB 链路上", r.Summary);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
        }

        [Fact]
        public void LocalPortsAreOpenedByName()
        {
            // A parallel URI maps to LPT1:, and opening it fails with system error 2. A serial URI
            // maps to COM1:, which opens; the summary says nothing is written.
            PortTestResult lpt = Test("parallel:/dev/lp0");
            Assert.Equal("并行端口（LPT）", lpt.Kind);
            Assert.Contains("打开 LPT1: 失败，系统错误码 2。", lpt.Details);
            Assert.StartsWith("× 端口不通：无法打开 LPT1:（端口不存在）", lpt.Summary);

            PortTestResult com = Test("serial:/dev/ttyS0");
            Assert.Equal("串行端口（COM）", com.Kind);
            Assert.Equal("√ 端口连通：已成功打开 COM1:（只打开未写数据，不会出纸）。", com.Summary);
        }

        [Fact]
        public void SharedPrinterIsTestedThroughItsServer()
        {
            // The .invalid top-level domain is reserved and never resolves, so the server cannot
            // be reached. Kind carries the server name.
            PortTestResult r = Test("ipp://printserver.invalid/printers/front");
            Assert.Equal("共享打印机（服务器 printserver.invalid）", r.Kind);
            Assert.Contains(@"无法访问共享服务器 \\printserver.invalid。", r.Details);
            Assert.StartsWith("× 不通：无法访问共享服务器 printserver.invalid", r.Summary);
        }

        [Fact]
        public void VirtualAndMissingPortsCannotBeTested()
        {
            // A file URI reports port FILE:. It is flagged Warn rather than tested.
            PortTestResult file = Test("file:///dev/null");
            Assert.Equal("虚拟/软件端口", file.Kind);
            Assert.True(file.Warn);
            Assert.StartsWith("端口 FILE: 是软件虚拟端口", file.Summary);

            // A PrinterInfo with only a Name has no port, so the failure comes without any queue
            // lookup.
            PortTestResult none = PortTester.Test(new PrinterInfo { Name = "x" });
            Assert.Equal("× 端口不通", none.Conclusion);
            Assert.StartsWith("× 打印机没有配置端口", none.Summary);
        }
    }
}
