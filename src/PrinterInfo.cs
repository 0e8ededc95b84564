/*
 * Plain data holders that PrinterHelper fills from WMI: PrinterInfo for a printer, JobInfo for a
 * print job and DriverInfo for an installed driver. String fields start initialised, so callers
 * read Length without null checks. PrinterInfo and JobInfo also turn numeric codes and status
 * words into Chinese display text and problem flags.
 */
using System;

namespace ElreNix
{
    internal class PrinterInfo
    {
        public string Name = "";
        public string DriverName = "";
        public string PortName = "";
        public string PortAddress = "";
        public string ServerName = "";
        public string ShareName = "";
        public string Comment = "";
        public string Location = "";
        public string PrintProcessor = "";
        public string DataType = "";
        public bool   Local;
        public bool   Network;
        public bool   Shared;
        public bool   WorkOffline;
        public bool   IsDefault;
        public bool   IsPaused;
        public uint   PrinterStatus;
        public uint   PrinterState;
        public uint   DetectedErrorState;
        public int    JobCount;

        /// <summary>
        /// 7 and 9 are the values that StatusText and ErrorText label as offline. A printer
        /// therefore counts as offline from either code or from the WorkOffline setting.
        /// </summary>
        public bool Offline { get { return WorkOffline || PrinterStatus == 7 || DetectedErrorState == 9; } }
        /// <summary>
        /// Error states 0 and 2, which ErrorText labels unknown and no error, are not treated as
        /// problems. Any other error state, offline or pause is.
        /// </summary>
        public bool HasProblem { get { return Offline || (DetectedErrorState != 0 && DetectedErrorState != 2) || IsPaused; } }

        public string StatusText
        {
            get
            {
                // WorkOffline takes precedence over PrinterStatus, so such a printer shows as
                // offline even when its status code reads idle.
                if (WorkOffline) return IsPaused ? "脱机（已暂停）" : "脱机（使用打印机脱机）";
                string s;
                switch (PrinterStatus)
                {
                    case 3: s = "空闲/就绪"; break;
                    case 4: s = "打印中"; break;
                    case 5: s = "预热中"; break;
                    case 6: s = "已停止"; break;
                    case 7: s = "脱机"; break;
                    case 1: s = "其他"; break;
                    case 2: s = "未知"; break;
                    // Unlisted codes show their number, for example 9 gives "未知(9)". The pause
                    // note is appended to any status.
                    default: s = "未知(" + PrinterStatus + ")"; break;
                }
                if (IsPaused) s += "（已暂停）";
                return s;
            }
        }

        public string ErrorText
        {
            get
            {
                // Maps DetectedErrorState to text. An unlisted code such as 13 gives "未知(13)".
                switch (DetectedErrorState)
                {
                    case 0: return "未知";
                    case 1: return "其他错误";
                    case 2: return "无错误";
                    case 3: return "纸张不足";
                    case 4: return "缺纸";
                    case 5: return "墨粉不足";
                    case 6: return "缺墨粉";
                    case 7: return "打印机盖未关";
                    case 8: return "卡纸";
                    case 9: return "脱机";
                    case 10: return "需要维护";
                    case 11: return "出纸槽已满";
                    case 12: return "纸张问题";
                    default: return "未知(" + DetectedErrorState + ")";
                }
            }
        }
    }

    internal class JobInfo
    {
        public uint Id;
        public string Printer = "";
        public string Document = "";
        public string Owner = "";
        public string Status = "";
        public string JobStatus = "";
        public int TotalPages;
        public int PagesPrinted;
        public DateTime Submitted;
        public string StatusText
        {
            get
            {
                // Known English status words get a Chinese label. Any other value is returned
                // unchanged.
                if (Status.Length == 0) return "";
                switch (Status)
                {
                    case "Printing": return "打印中";
                    case "Paused": return "已暂停";
                    case "Error": return "错误";
                    case "Offline": return "脱机";
                    case "Paperout": return "缺纸";
                    case "Deleting": return "正在删除";
                    case "Spooling": return "正在后台处理";
                    case "Spooled": return "已缓存待打";
                    case "Deleted": return "已删除";
                    default: return Status;
                }
            }
        }
    }

    /// <summary>
    /// Has no logic. Model and Environment hold the parsed parts of the driver name set by
    /// GetDrivers.
    /// </summary>
    internal class DriverInfo
    {
        public string Model = "";
        public string Environment = "";
        public uint   Version;
        public string DriverPath = "";
        public string ConfigFile = "";
        public string DataFile = "";
        public string HelpFile = "";
        public string MonitorName = "";
        public string DefaultDataType = "";
        public string FilePath = "";
    }
}
