/*
 * Tests RestartSpooler and GetSpoolerStatus through the log lines the restart passes to its
 * callback, which Restart collects in order. Some tests change process-wide state, such as
 * stopping the service, PATH and the current directory. They restore it so that later tests find
 * the service running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ElreNix.Tests
{
    public class SpoolerTests
    {
        static List<string> Restart(bool clear)
        {
            List<string> log = new List<string>();
            // log.Add is the callback, so the list keeps the exact order of the reported steps.
            PrinterHelper.RestartSpooler(clear, log.Add);
            return log;
        }

        [Fact]
        public void SpoolerStatusIsRunningWhileCupsdRuns()
        {
            Host.Ready();
            Assert.Equal("Running", PrinterHelper.GetSpoolerStatus());
        }

        [Fact]
        public void RestartStopsAndStartsCupsd()
        {
            Host.Ready();
            List<string> log = Restart(false);
            // When the service runs, the log has exactly three lines: stop, start, status.
            Assert.Equal(new[] { "正在停止打印服务 Print Spooler...", "正在启动打印服务 Print Spooler...", "打印服务当前状态：Running" }, log);
        }

        [Fact]
        public void RestartOfAStoppedSpoolerOnlyStartsIt()
        {
            Host.Ready();
            // A plain restart first, then the process named in cupsd.pid is killed. The loop waits
            // until the pid file is gone so the status reads Stopped before the next restart.
            PrinterHelper.RestartSpooler(false, s => { });
            Host.Run("sh", "-c", "kill $(cat /run/cups/cupsd.pid); while [ -e /run/cups/cupsd.pid ]; do sleep 0.1; done");
            Assert.Equal("Stopped", PrinterHelper.GetSpoolerStatus());
            // From the stopped state the restart skips the stop step and logs only start and
            // status.
            Assert.Equal(new[] { "打印服务当前已停止，正在启动...", "打印服务当前状态：Running" }, Restart(false));
        }

        [Fact]
        public void ClearAndRestartRemovesQueuedJobs()
        {
            using (TestQueue q = new TestQueue().Stop())
            {
                q.Submit("stuck");
                List<string> log = Restart(true);
                // The stuck job leaves spool files, so the clear line reports files removed rather
                // than the no-leftovers wording.
                Assert.Contains(log, l => l.StartsWith("已清理后台打印缓存文件 ") && !l.Contains("无残留"));
                Assert.Equal("打印服务当前状态：Running", log[log.Count - 1]);
                Assert.Empty(PrinterHelper.GetJobs(q.Name));
                // After clearing, both the job list and JobCount are back to zero.
                Assert.Equal(0, PrinterHelper.FindPrinter(q.Name).JobCount);
            }
        }

        [Fact]
        public void ClearAndStartErrorsAreLoggedAndTheRestartCarriesOn()
        {
            Host.Ready();
            string path = Environment.GetEnvironmentVariable("PATH");
            string dir = Environment.CurrentDirectory;
            try
            {
                // No spool folder link here, and no cupsd on the PATH.
                Environment.CurrentDirectory = Path.GetTempPath();
                Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
                // Expected order: 0 stop, 1 clear error, 2 starting, 3 start error, 4 status
                // Stopped. Each error is logged and the remaining steps still run.
                List<string> log = Restart(true);
                Assert.StartsWith("清理缓存目录出错：", log[1]);
                Assert.StartsWith("启动服务出错：", log[3]);
                Assert.Equal("打印服务当前状态：Stopped", log[4]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.CurrentDirectory = dir;
                // PATH and the directory are restored first, then a restart without clearing
                // brings the service back for other tests.
                PrinterHelper.RestartSpooler(false, s => { });
            }
        }
    }
}
