/*
 * Process and environment helpers: an admin check and an OS description for the test page. Run is
 * a blocking command runner that reports timeout and start failure as negative codes. RunShell,
 * OpenUrl and SelectFile launch URLs and files through the shell without waiting.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace ElreNix
{
    internal static class RunHelper
    {
        /// <summary>
        /// Any failure to read the current identity is treated as not an administrator.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        public static string OsInfo()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? "  64位" : "  32位");
        }

        // 运行命令，阻塞等待，返回退出码；超时返回 -1，出错返回 -2
        public static int Run(string fileName, string arguments, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments);
                // With no shell and no window, the command runs hidden. Process.Start returning
                // null is reported as -2, the same as an exception.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -2;
                    bool exited = p.WaitForExit(timeoutMs);
                    // On timeout the process is killed, ignoring any kill failure, and -1 is
                    // returned.
                    if (!exited) { try { p.Kill(); } catch { } return -1; }
                    return p.ExitCode;
                }
            }
            catch { return -2; }
        }

        // 异步启动，不等待
        public static bool RunShell(string fileName, string arguments)
        {
            try
            {
                // Shell execution lets a URL or folder path open in its associated program. The
                // process is not awaited.
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        // 打开网址：走默认浏览器，失败则提示
        public static void OpenUrl(string url)
        {
            if (!RunShell(url, ""))
                MessageBox.Show("无法打开浏览器，请手动访问：\r\n" + url, "蓝桥打印测试工具",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // 在资源管理器中定位文件
        public static void SelectFile(string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            // Opens Explorer with the file selected. If that launch throws, the containing folder
            // is opened instead.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); }
            catch
            {
                try { RunShell(System.IO.Path.GetDirectoryName(file), ""); } catch { }
            }
        }
    }
}
