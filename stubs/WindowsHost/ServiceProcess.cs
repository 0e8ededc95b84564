// Stand-in for System.ServiceProcess on Linux: the print spooler ("Spooler") is cupsd, running while
// the pid in its pid file is alive.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WindowsHost;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only these two states exist here; the real enumeration's pending and paused states never
    /// occur.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        const string PidFile = "/run/cups/cupsd.pid";

        [DllImport("libc", SetLastError = true)] static extern int kill(int pid, int sig);

        ServiceControllerStatus? _status;

        public ServiceController(string name)
        {
            // Any name but Spooler throws here at construction, whereas the real ServiceController
            // throws only when a missing service is first used.
            if (!string.Equals(name, "Spooler", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
        }

        /// <summary>As on Windows, the status is read once and kept until Refresh().</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null) _status = Pid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                return _status.Value;
            }
        }

        public void Refresh() { _status = null; }

        public void Start() { Cups.Run("cupsd"); }

        public void Stop()
        {
            int pid = Pid();
            if (pid <= 0 || kill(pid, 15) != 0)
                throw new InvalidOperationException("Cannot stop Spooler service on computer '.'.");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.UtcNow >= end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }

        /// <summary>The pid of the running cupsd, or 0.</summary>
        static int Pid()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(PidFile).Trim());
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat.Contains("(cupsd) ") && !stat.Contains("(cupsd) Z") ? pid : 0;
            }
            catch (IOException) { return 0; }
            catch (FormatException) { return 0; }
        }
    }
}
