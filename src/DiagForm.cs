/*
 * A step-by-step printer diagnosis dialog: it checks the spooler and printer details, sends a test
 * page, then checks offline state, the queue, the driver, and finally builds a report. Each step
 * writes through Log, which fills both the text box and _report. Each step then calls SetActions
 * to replace the bottom buttons, so the flow only moves on when the user clicks a button whose
 * handler is the next step. StartDiag must run first, because it resolves the chosen printer into
 * _target, which the steps dereference. Fresh re-queries the printer whenever live status is
 * needed, and a 2-second timer drives the wait for a reconnected printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ElreNix
{
    /// <summary>
    /// 一键诊断向导：按顺序逐步检查，确定是不是真打不了印。
    /// 只做安全操作：查询、重启服务、取消队列任务、打开驱动下载页、生成报告。
    /// 绝不删除驱动/端口/打印机。
    /// </summary>
    internal class DiagForm : Form
    {
        /// <summary>
        /// Pairs a button caption with the step to run; SetActions turns each one into a real
        /// Button.
        /// </summary>
        private class ActionButton
        {
            public string Text;
            public Action Handler;
            public ActionButton(string text, Action handler) { Text = text; Handler = handler; }
        }

        private ComboBox _cbPrinters;
        private Label _lblStep;
        private TextBox _txt;
        private FlowLayoutPanel _pnlActions;
        private Timer _timer;
        /// <summary>
        /// Snapshot taken once in StartDiag and not refreshed; steps 1, 4 and 5 and the report read
        /// names and driver data from it.
        /// </summary>
        private PrinterInfo _target;
        /// <summary>
        /// Counts timer ticks since the latest WaitReplug; each tick is 2 seconds.
        /// </summary>
        private int _waitTicks;
        /// <summary>
        /// Holds every timestamped line logged since the last StartDiag, which is exactly what
        /// SaveReport writes.
        /// </summary>
        private readonly List<string> _report = new List<string>();

        public DiagForm(string presetPrinter)
        {
            // BuildUi has to come first, because LoadPrinters fills _cbPrinters and may call Log,
            // which writes into _txt.
            BuildUi();
            LoadPrinters(presetPrinter);
        }

        private void BuildUi()
        {
            Text = "一键诊断 - 和烽打印测试工具";
            Icon = UiHelper.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(800, 680);
            MinimumSize = new Size(700, 560);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 66;

            Label lblP = new Label();
            lblP.Text = "选择要诊断的打印机：";
            lblP.AutoSize = true;
            lblP.Location = new Point(12, 12);

            _cbPrinters = new ComboBox();
            _cbPrinters.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbPrinters.Location = new Point(150, 9);
            _cbPrinters.Width = 470;

            Button btnRun = new Button();
            btnRun.Text = "开始诊断";
            btnRun.Location = new Point(634, 7);
            btnRun.Width = 96;
            btnRun.Click += delegate { StartDiag(); };

            _lblStep = new Label();
            _lblStep.Text = "准备就绪，点击「开始诊断」。";
            _lblStep.AutoSize = true;
            _lblStep.Location = new Point(12, 40);
            _lblStep.ForeColor = Color.DarkBlue;

            top.Controls.AddRange(new Control[] { lblP, _cbPrinters, btnRun, _lblStep });

            _txt = new TextBox();
            _txt.Multiline = true;
            _txt.ReadOnly = true;
            _txt.ScrollBars = ScrollBars.Vertical;
            _txt.WordWrap = true;
            _txt.Dock = DockStyle.Fill;

            _pnlActions = new FlowLayoutPanel();
            _pnlActions.Dock = DockStyle.Bottom;
            _pnlActions.Height = 84;
            _pnlActions.Padding = new Padding(8, 10, 8, 4);
            _pnlActions.FlowDirection = FlowDirection.LeftToRight;

            // Created stopped; only WaitReplug starts it, and StartDiag, the tick handler and
            // FormClosed stop it.
            _timer = new Timer();
            _timer.Interval = 2000; // 每2秒检测一次上线状态
            _timer.Tick += OnWaitTick;
            FormClosed += delegate
            {
                _timer.Stop(); // 关闭窗口时停止定时器，防止关闭后仍在后台监测
            };

            // The Fill text box is added before the Top and Bottom panels so the docked panels
            // claim their edges and the text box takes what is left.
            Controls.Add(_txt);
            Controls.Add(_pnlActions);
            Controls.Add(top);
        }

        // ---------- 打印机 ----------
        private void LoadPrinters(string preset)
        {
            _cbPrinters.Items.Clear();
            try
            {
                List<PrinterInfo> list = PrinterHelper.GetPrinters();
                // A preset match wins over the default printer because it is checked after it. For
                // example, with [A (default), B] and preset "b", sel becomes 0 and then 1. Without
                // a match, the last default printer is used, or index 0 if there is none.
                int sel = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    _cbPrinters.Items.Add(list[i].Name);
                    if (list[i].IsDefault) sel = i;
                    if (!string.IsNullOrEmpty(preset) && string.Equals(list[i].Name, preset, StringComparison.OrdinalIgnoreCase))
                        sel = i;
                }
                // If the list is empty nothing is selected, so StartDiag refuses to run until
                // printers exist.
                if (_cbPrinters.Items.Count > 0) _cbPrinters.SelectedIndex = sel;
                else Log("本机未检测到任何打印机（可能未安装或打印服务未启动）。");
            }
            catch (Exception ex)
            {
                Log("获取打印机列表失败：" + ex.Message);
            }
        }

        // ---------- 开始 ----------
        private void StartDiag()
        {
            if (_cbPrinters.SelectedItem == null)
            {
                MessageBox.Show(this, "请先选择打印机。", "一键诊断");
                return;
            }
            // Stops a replug wait left over from an earlier run; otherwise its ticks would keep
            // logging and replacing buttons during the new run.
            _timer.Stop();
            _txt.Clear();
            _report.Clear();

            // Any lookup error or a null result ends the run here, before any step can touch
            // _target.
            try { _target = PrinterHelper.FindPrinter(_cbPrinters.SelectedItem.ToString()); }
            catch (Exception ex) { _target = null; Log("查询打印机出错：" + ex.Message); }
            if (_target == null)
            {
                MessageBox.Show(this, "未找到所选打印机，请关闭后重试。", "一键诊断");
                return;
            }
            Log("诊断开始：" + _target.Name);
            Step1();
        }

        // ---------- 第1步 服务 + 基本信息 ----------
        private void Step1()
        {
            _lblStep.Text = "第 1/6 步：检查打印机与打印服务";
            Log("");
            Log("========== 第 1/6 步：检查打印机与打印服务 ==========");

            string spool = PrinterHelper.GetSpoolerStatus();
            Log("打印服务(Print Spooler)状态：" + spool);
            // Any value other than "Running" (compared case-insensitively) leads to the start
            // prompt.
            if (!string.Equals(spool, "Running", StringComparison.OrdinalIgnoreCase))
            {
                Log("！打印服务未运行，打印必然失败。");
                // Passing Log as the callback puts the restart's progress lines into the same
                // on-screen log and report.
                if (Ask("打印服务未运行，是否立即启动？（需要管理员）"))
                    PrinterHelper.RestartSpooler(false, Log);
                else
                    Log("已跳过启动打印服务。");
            }

            Log("打印机：" + _target.Name);
            Log("  驱动：" + _target.DriverName);
            // The port address is shown in full-width parentheses only when it is non-empty.
            Log("  端口：" + _target.PortName + (_target.PortAddress.Length > 0 ? "（" + _target.PortAddress + "）" : ""));
            Log("  状态：" + _target.StatusText + "；错误信息：" + _target.ErrorText);
            Log("  队列任务数：" + _target.JobCount);

            // The port test leaves the buttons in place, so it can be repeated before moving on.
            SetActions(
                new ActionButton("测试端口连通性", TestPortInDiag),
                new ActionButton("下一步：打印测试页", Step2));
        }

        // ---------- 第2步 测试打印 ----------
        private void Step2()
        {
            _lblStep.Text = "第 2/6 步：打印测试页";
            Log("");
            Log("========== 第 2/6 步：打印测试页 ==========");
            // Separates "could not queue the job" from "queued but did not print". A send failure
            // skips the offline and queue steps and goes straight to the driver check.
            bool sent = false;
            try
            {
                PrinterHelper.PrintTestPage(_target.Name);
                sent = true;
            }
            catch (Exception ex) { Log("！测试页发送失败：" + ex.Message); }

            if (sent)
            {
                Log("测试页已发送到打印队列，请到打印机旁确认是否出纸、内容是否正常。");
                SetActions(
                    new ActionButton("测试页正常出纸（打印正常）", DoneNormal),
                    new ActionButton("未出纸 / 打印异常", Step3));
            }
            else
            {
                Log("发送失败通常为驱动或打印服务问题，直接检查驱动。");
                SetActions(
                    new ActionButton("下一步：检查驱动", Step5),
                    new ActionButton("重新发送一次", Step2));
            }
        }

        /// <summary>
        /// Uses Fresh so the port data reflects the printer as it is now. It does not change the
        /// action buttons, so the user stays on the current step.
        /// </summary>
        private void TestPortInDiag()
        {
            PrinterInfo p = Fresh();
            if (p == null) { Log("！打印机已从系统中消失，无法测试端口。"); return; }
            Log("正在测试端口连通性（只探测，不发送打印数据）...");
            try
            {
                PortTestResult r = PortTester.Test(p);
                Log(r.Conclusion + "（端口 " + p.PortName + "）");
                foreach (string d in r.Details) Log("  " + d);
                Log(r.Summary);
            }
            catch (Exception ex) { Log("！测试端口出错：" + ex.Message); }
        }

        /// <summary>
        /// A good test page ends the diagnosis here and skips steps 3 to 5.
        /// </summary>
        private void DoneNormal()
        {
            _lblStep.Text = "结论：打印正常";
            Log("");
            Log("========== 诊断结论 ==========");
            Log("√ 测试页正常打印：打印机与驱动工作正常，客户反馈的问题未复现。");
            Log("建议：与客户确认具体打印场景（哪个软件、哪份文档、哪台打印机），必要时可再复测一次。");
            FinishReport();
        }

        // ---------- 第3步 脱机 ----------
        private void Step3()
        {
            _lblStep.Text = "第 3/6 步：检查打印机是否脱机";
            Log("");
            Log("========== 第 3/6 步：检查打印机是否脱机 ==========");
            // Re-queried instead of using _target because offline state can change after the
            // diagnosis starts.
            PrinterInfo p = Fresh();
            if (p == null)
            {
                Log("！打印机已从系统中消失（可能被拔出或被卸载）。");
                SetActions(new ActionButton("重新检测", Step3));
                return;
            }
            if (p.Offline)
            {
                Log("！打印机处于脱机状态（" + p.StatusText + "）。");
                Log("请指导客户重新连接设备：");
                Log("  1. 拔掉打印机 USB 线（网络打印机则拔掉网线）；");
                Log("  2. 等待约 10 秒；");
                Log("  3. 重新插回（建议换一个 USB 接口）；");
                Log("  4. 等待系统重新识别设备。");
                SetActions(
                    new ActionButton("已重新插好，开始检测", WaitReplug),
                    new ActionButton("跳过，直接检查驱动", Step5));
            }
            else
            {
                Log("打印机未脱机（当前状态：" + p.StatusText + "），继续检查打印队列。");
                SetActions(new ActionButton("下一步：检查打印队列", Step4));
            }
        }

        /// <summary>
        /// Removes every button while the timer runs so no other step can start; only OnWaitTick
        /// puts buttons back. Choosing "continue waiting" after a timeout calls this again and
        /// starts a fresh 60-second window.
        /// </summary>
        private void WaitReplug()
        {
            _lblStep.Text = "第 3/6 步：等待打印机重新上线（最多 60 秒）";
            Log("开始监测打印机上线状态（每 2 秒检测一次，最多 60 秒）...");
            _waitTicks = 0;
            ClearActions();
            _timer.Start();
        }

        private void OnWaitTick(object sender, EventArgs e)
        {
            _waitTicks++;
            PrinterInfo p = Fresh();
            // A null result (printer not found) counts as still offline and keeps the wait going.
            if (p != null && !p.Offline)
            {
                _timer.Stop();
                Log("√ 打印机已重新上线（状态：" + p.StatusText + "）。");
                SetActions(
                    new ActionButton("再打印一次测试页", Step2),
                    new ActionButton("仍未恢复，检查驱动", Step5));
                return;
            }
            // The timeout check comes before the progress message, so tick 30 reports the timeout
            // rather than "waited 60 seconds".
            if (_waitTicks >= 30) // 30 × 2秒 = 60 秒
            {
                _timer.Stop();
                Log("！等待超过 60 秒打印机仍未上线。");
                Log("建议：更换 USB 线或 USB 接口；网络打印机检查电源、网线与 IP；仍不行则重装驱动。");
                SetActions(
                    new ActionButton("继续等待并检测", WaitReplug),
                    new ActionButton("去检查 / 重装驱动", Step5));
                return;
            }
            // Logs progress at ticks 5, 10, 15, 20 and 25, that is 10, 20, 30, 40 and 50 seconds.
            if (_waitTicks % 5 == 0)
                Log("仍在脱机，继续等待...（已等待 " + (_waitTicks * 2) + " 秒）");
        }

        // ---------- 第4步 队列 ----------
        private void Step4()
        {
            _lblStep.Text = "第 4/6 步：检查打印队列";
            Log("");
            Log("========== 第 4/6 步：检查打印队列 ==========");
            List<JobInfo> jobs = PrinterHelper.GetJobs(_target.Name);
            if (jobs.Count == 0)
            {
                Log("打印队列为空，无卡死任务。");
                SetActions(
                    new ActionButton("下一步：检查驱动", Step5),
                    new ActionButton("重新打印测试页", Step2));
                return;
            }
            Log("发现 " + jobs.Count + " 个任务：");
            // Only the first 10 jobs are listed. For example, 13 jobs give 10 lines plus "3 others
            // omitted".
            for (int i = 0; i < jobs.Count && i < 10; i++)
            {
                JobInfo j = jobs[i];
                // Falls back from the status text to the raw job status, and then to a fixed
                // "queued" label when both are empty.
                string st = j.StatusText.Length > 0 ? j.StatusText : (j.JobStatus.Length > 0 ? j.JobStatus : "排队中");
                Log("  [" + j.Id + "] " + j.Document + " － " + st + "（" + j.Owner + "）");
            }
            if (jobs.Count > 10) Log("  ... 其余 " + (jobs.Count - 10) + " 个任务省略");
            Log("队列中存在未完成任务，可能卡死导致后续无法打印。");
            SetActions(
                new ActionButton("清空该打印机任务并重启服务", ClearQueueThenRetest),
                new ActionButton("跳过，检查驱动", Step5));
        }

        private void ClearQueueThenRetest()
        {
            Log("正在清空打印队列...");
            try
            {
                // Logs the count returned by CancelAllJobs.
                int c = PrinterHelper.CancelAllJobs(_target.Name);
                Log("已取消 " + c + " 个任务。");
            }
            catch (Exception ex) { Log("取消任务出错：" + ex.Message); }

            // A failed cancellation is only logged; the restart offer and the follow-up buttons
            // appear either way.
            if (Ask("是否继续重启打印服务并清空残留缓存？（更彻底，需要管理员）"))
                PrinterHelper.RestartSpooler(true, Log);

            SetActions(
                new ActionButton("重新打印测试页", Step2),
                new ActionButton("下一步：检查驱动", Step5));
        }

        // ---------- 第5步 驱动 ----------
        private void Step5()
        {
            _lblStep.Text = "第 5/6 步：检查驱动";
            Log("");
            Log("========== 第 5/6 步：检查驱动 ==========");
            // Stays null both when no driver matches and when reading the list throws, so both
            // cases produce the same "not found" message.
            DriverInfo drv = null;
            try
            {
                List<DriverInfo> drvs = PrinterHelper.GetDrivers();
                foreach (DriverInfo d in drvs)
                {
                    // The first driver whose Model equals the printer's driver name
                    // (case-insensitive) is used.
                    if (string.Equals(d.Model, _target.DriverName, StringComparison.OrdinalIgnoreCase))
                    { drv = d; break; }
                }
            }
            catch (Exception ex) { Log("读取驱动列表失败：" + ex.Message); }

            if (drv == null)
            {
                Log("！未在系统驱动列表中找到「" + _target.DriverName + "」，驱动可能未安装或已损坏。");
            }
            else
            {
                Log("驱动已安装：" + drv.Model + "（Type" + drv.Version + "，" + drv.Environment + "）");
                // Only DriverPath is checked on disk; the data file path is printed without a
                // check.
                Log("  驱动文件：" + drv.DriverPath + (File.Exists(drv.DriverPath) ? " [存在]" : " [!文件缺失]"));
                Log("  数据文件：" + drv.DataFile);
                if (!File.Exists(drv.DriverPath)) Log("！驱动文件缺失，建议重新安装驱动。");
            }
            Log("若驱动异常：用「驱动下载」获取官方驱动，再用「驱动管理」安装。");

            // Falls back to the printer name when no driver name is recorded. The value is
            // captured by the download button's delegate.
            string modelText = _target.DriverName;
            if (string.IsNullOrEmpty(modelText)) modelText = _target.Name;
            SetActions(
                new ActionButton("打开驱动下载", delegate
                {
                    // Opened modal with this form as owner; using disposes it on close, and step
                    // 5's buttons stay so the user can return to them.
                    using (DownloadForm f = new DownloadForm(modelText)) f.ShowDialog(this);
                }),
                new ActionButton("打开驱动管理", delegate
                {
                    using (DriverForm f = new DriverForm()) f.ShowDialog(this);
                }),
                new ActionButton("生成诊断报告", FinishReport),
                new ActionButton("重新诊断", StartDiag));
        }

        // ---------- 报告 ----------
        private void FinishReport()
        {
            // The summary is logged like any other step, so it becomes part of _report. It is
            // reached from DoneNormal or from step 5.
            _lblStep.Text = "第 6/6 步：诊断报告";
            Log("");
            Log("========== 诊断报告 ==========");
            Log("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Log("计算机：" + Environment.MachineName + "\u3000用户：" + Environment.UserName);
            Log("系统：" + RunHelper.OsInfo());
            // An empty printer field appears only when _target is null.
            Log("打印机：" + (_target != null ? _target.Name + "（" + _target.DriverName + "）" : ""));
            Log("说明：以上为和烽打印测试工具一键诊断记录，可保存存档。");
            SetActions(
                new ActionButton("保存报告", SaveReport),
                new ActionButton("重新诊断", StartDiag));
        }

        private void SaveReport()
        {
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "文本文件 (*.txt)|*.txt";
                d.FileName = "打印机诊断报告_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    // Writes the lines logged up to now; the "saved" line below is logged
                    // afterwards, so it only appears in later saves. Encoding.UTF8 writes a byte
                    // order mark first.
                    File.WriteAllLines(d.FileName, _report.ToArray(), Encoding.UTF8);
                    Log("报告已保存：" + d.FileName);
                }
            }
        }

        // ---------- 辅助 ----------
        private PrinterInfo Fresh()
        {
            try
            {
                // Looks up whatever the combo box shows now, not _target's name, so changing the
                // selection mid-run points Fresh at a different printer. Any error returns null,
                // which callers treat as the printer being gone.
                if (_cbPrinters.SelectedItem != null)
                    return PrinterHelper.FindPrinter(_cbPrinters.SelectedItem.ToString());
            }
            catch { }
            return null;
        }

        private bool Ask(string question)
        {
            // Returns true only for Yes; closing the box counts as No.
            return MessageBox.Show(this, question, "一键诊断",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void Log(string msg)
        {
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
            _txt.AppendText(line + "\r\n");
            // Moves the caret to the end and scrolls, so the newest line stays visible.
            _txt.SelectionStart = _txt.TextLength;
            _txt.ScrollToCaret();
            _report.Add(line);
        }

        /// <summary>
        /// Replaces the whole button row, so each step's set fully removes the previous step's
        /// choices.
        /// </summary>
        private void SetActions(params ActionButton[] buttons)
        {
            ClearActions();
            foreach (ActionButton ab in buttons)
            {
                Button b = new Button();
                b.Text = ab.Text;
                b.AutoSize = true;
                b.Padding = new Padding(8, 2, 8, 2);
                b.Margin = new Padding(4, 4, 4, 6);
                b.Click += delegate { ab.Handler(); };
                _pnlActions.Controls.Add(b);
            }
        }

        /// <summary>
        /// Always disposes index 0 because every disposal shrinks the collection, and a forward
        /// index would skip buttons.
        /// </summary>
        private void ClearActions()
        {
            // Disposing a button also takes it off the panel and frees its window handle.
            while (_pnlActions.Controls.Count > 0) _pnlActions.Controls[0].Dispose();
        }
    }
}
