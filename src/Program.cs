/*
 * Program entry: sets DPI awareness, allows a single running instance through a named mutex, shows
 * unhandled UI-thread exceptions in a message box, then runs MainForm until it closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ElreNix
{
    /// <summary>
    /// 和烽打印测试工具 - 程序入口。
    /// </summary>
    internal static class Program
    {
        private const string MutexName = "ElreNix_SingleInstance_Mutex";

        [DllImport("user32.dll")]
        private static extern int SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            // 让文字按系统缩放比例显示得清晰，而不是被放大后模糊。
            // Windows 10/11 及更新：Per-Monitor V2；失败或更老的系统：退回旧版 DPI 感知。
            try
            {
                // A zero return means failure and falls back to the legacy call; the catch covers
                // systems where the function cannot be found.
                if (SetProcessDpiAwarenessContext(new IntPtr(-4)) == 0) // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
                    SetProcessDPIAware();
            }
            catch
            {
                try { SetProcessDPIAware(); } catch { }
            }

            bool createdNew;
            // The mutex is created already owned. createdNew is false when another process holds
            // the name, and the using block keeps the mutex alive until Application.Run returns.
            using (Mutex mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("和烽打印测试工具已在运行，请使用已有窗口。", "和烽打印测试工具",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
                {
                    MessageBox.Show(e.Exception.Message, "和烽打印测试工具 - 错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                Application.Run(new MainForm());
            }
        }
    }
}
