/*
 * Lists the machine's printers, shows the selected printer's properties and queued jobs, and runs
 * repair actions against it, writing each outcome to a timestamped log tab. Most actions follow
 * the same path: take the selected row's PrinterInfo from its Tag, call a helper, log the result,
 * then call RefreshPrinters so the list shows the new state. RefreshPrinters is the only place
 * printer rows are built. It restores the previous selection, and that selection change refills
 * the detail tab and, when the jobs tab is open, the job list. Startup, F5, the toolbar and the
 * optional five-second timer all go through RefreshPrinters, guarded by _refreshing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ElreNix
{
    /// <summary>
    /// 和烽打印测试工具 - 主窗口。
    /// 顶部：工具栏（刷新 / 诊断 / 测试页 / 端口测试 / 驱动 / 重启服务 ...）
    /// 上方：打印机列表（端口 + 状态）
    /// 下方：详细信息 / 打印任务 / 日志 三个标签页
    /// </summary>
    internal class MainForm : Form
    {
        private ToolStrip _tool;
        private ListView _lvPrinters;
        private TabControl _tabs;
        private ListView _lvDetail;
        private ListView _lvJobs;
        private TextBox _txtLog;
        private ToolStripButton _btnAutoRefresh;
        /// <summary>
        /// Ticks only while the auto-refresh button is checked; ToggleAutoRefresh starts and stops
        /// it.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Set while RefreshPrinters runs; a call that finds it set returns at once, so a refresh
        /// reached from inside another is skipped rather than rebuilding the list mid-rebuild.
        /// </summary>
        private bool _refreshing;

        public MainForm()
        {
            // BuildUi has to run first: Log ignores calls until the log text box exists, so the
            // two startup lines would otherwise be lost.
            BuildUi();
            Log("和烽打印测试工具已启动（系统：" + RunHelper.OsInfo() + "）。");
            Log("管理员权限：" + (RunHelper.IsAdmin() ? "已获取（清理队列、装卸驱动可用）" : "未获取（清理队列、装卸驱动等需要管理员，请右键以管理员身份运行）"));
            // Quiet refresh, so startup adds no "list refreshed" line; it also selects the first
            // printer, which fills the detail tab.
            RefreshPrinters(false);
        }

        #region 界面构建

        private void BuildUi()
        {
            Text = "和烽打印测试工具";
            Icon = UiHelper.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1180, 740);
            MinimumSize = new Size(960, 580);

            // ---------- 工具栏 ----------
            _tool = new ToolStrip();
            // Manual refresh is the verbose one and logs the printer count, unlike timer and
            // post-action refreshes.
            AddToolBtn("刷新(F5)", delegate { RefreshPrinters(true); });
            // CheckOnClick flips Checked before the click handler runs, so ToggleAutoRefresh reads
            // the new state.
            _btnAutoRefresh = new ToolStripButton("自动刷新", null, delegate { ToggleAutoRefresh(); });
            _btnAutoRefresh.CheckOnClick = true;
            _tool.Items.Add(_btnAutoRefresh);
            _tool.Items.Add(new ToolStripSeparator());
            AddToolBtn("一键诊断", delegate { RunDiag(); });
            AddToolBtn("打印测试页", delegate { PrintTest(); });
            AddToolBtn("测试端口", delegate { TestPort(); });
            _tool.Items.Add(new ToolStripSeparator());
            AddToolBtn("驱动管理", delegate {
                using (DriverForm f = new DriverForm()) { f.ShowDialog(this); }
            });
            AddToolBtn("驱动下载", delegate {
                // The download dialog is seeded with the selected printer's driver name, its
                // printer name if the driver is empty, or an empty string when nothing is
                // selected.
                using (DownloadForm f = new DownloadForm(SelectedModelText())) { f.ShowDialog(this); }
            });
            _tool.Items.Add(new ToolStripSeparator());
            AddToolBtn("重启打印服务", delegate { RestartSpooler(false); });
            AddToolBtn("清理队列并重启服务", delegate { RestartSpooler(true); });
            _tool.Items.Add(new ToolStripSeparator());
            // Opens the shell printers folder through control.exe; this action needs no selection.
            AddToolBtn("打开设备和打印机", delegate { RunHelper.RunShell("control.exe", "printers"); });
            AddToolBtn("删除打印机", delegate { DeleteSelected(); });

            // ---------- 主体区（上：打印机列表  下：详情/任务/日志） ----------
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterWidth = 6;

            _lvPrinters = new ListView();
            _lvPrinters.Dock = DockStyle.Fill;
            _lvPrinters.View = View.Details;
            _lvPrinters.FullRowSelect = true;
            _lvPrinters.GridLines = true;
            _lvPrinters.HideSelection = false;
            // Column order must match the order of SubItems added in RefreshPrinters, because
            // sub-items are matched to columns by position.
            _lvPrinters.Columns.Add("打印机名称", 270);
            _lvPrinters.Columns.Add("状态", 130);
            _lvPrinters.Columns.Add("默认", 46);
            _lvPrinters.Columns.Add("驱动", 220);
            _lvPrinters.Columns.Add("端口", 120);
            _lvPrinters.Columns.Add("端口地址", 140);
            _lvPrinters.Columns.Add("任务", 46);
            _lvPrinters.Columns.Add("类型", 70);
            // Any selection change, including the one RefreshPrinters makes when it restores the
            // previous row, refills the detail tab.
            _lvPrinters.SelectedIndexChanged += delegate { OnPrinterSelected(); };
            _lvPrinters.DoubleClick += delegate {
                PrinterInfo p = Selected();
                if (p != null) PrinterHelper.OpenPrintQueue(p.Name);
            };
            BuildContextMenu();

            split.Panel1.Controls.Add(_lvPrinters);

            _tabs = new TabControl();
            _tabs.Dock = DockStyle.Fill;

            // 详细信息
            TabPage tpDetail = new TabPage("详细信息");
            _lvDetail = new ListView();
            _lvDetail.Dock = DockStyle.Fill;
            _lvDetail.View = View.Details;
            _lvDetail.FullRowSelect = true;
            _lvDetail.GridLines = true;
            _lvDetail.Columns.Add("属性", 150);
            _lvDetail.Columns.Add("值", 760);
            tpDetail.Controls.Add(_lvDetail);

            // 打印任务
            TabPage tpJobs = new TabPage("打印任务");
            ToolStrip jobsTool = new ToolStrip();
            jobsTool.Items.Add(new ToolStripButton("刷新任务", null, delegate { RefreshJobs(); }));
            jobsTool.Items.Add(new ToolStripButton("取消所选任务", null, delegate { CancelSelectedJob(); }));
            jobsTool.Items.Add(new ToolStripButton("清空该打印机所有任务", null, delegate { ClearJobs(); }));
            _lvJobs = new ListView();
            _lvJobs.View = View.Details;
            _lvJobs.FullRowSelect = true;
            _lvJobs.GridLines = true;
            _lvJobs.Columns.Add("任务ID", 60);
            _lvJobs.Columns.Add("文档", 300);
            _lvJobs.Columns.Add("用户", 130);
            _lvJobs.Columns.Add("状态", 110);
            _lvJobs.Columns.Add("已打印/总页", 100);
            _lvJobs.Columns.Add("提交时间", 150);
            _lvJobs.Dock = DockStyle.Fill;
            jobsTool.Dock = DockStyle.Top;
            // The Fill list is added before the Top strip; WinForms docks from the back of the
            // z-order, so the strip claims its edge first and the list fills what is left.
            // Swapping the two adds would put the list under the strip.
            tpJobs.Controls.Add(_lvJobs);
            tpJobs.Controls.Add(jobsTool);

            // 操作日志
            TabPage tpLog = new TabPage("操作日志");
            ToolStrip logTool = new ToolStrip();
            logTool.Items.Add(new ToolStripButton("保存日志", null, delegate { SaveLog(); }));
            logTool.Items.Add(new ToolStripButton("清空日志", null, delegate { _txtLog.Clear(); }));
            _txtLog = new TextBox();
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.WordWrap = false;
            _txtLog.Dock = DockStyle.Fill;
            logTool.Dock = DockStyle.Top;
            tpLog.Controls.Add(_txtLog);
            tpLog.Controls.Add(logTool);

            _tabs.TabPages.Add(tpDetail);
            _tabs.TabPages.Add(tpJobs);
            _tabs.TabPages.Add(tpLog);
            // Jobs load lazily when their page opens. Index 1 is the jobs page because it is added
            // second above, so reordering the pages means changing this index and the one in
            // OnPrinterSelected.
            _tabs.SelectedIndexChanged += delegate { if (_tabs.SelectedIndex == 1) RefreshJobs(); };

            split.Panel2.Controls.Add(_tabs);

            // Same docking rule as the jobs tab: the Fill split goes in first and the toolbar
            // last, so the toolbar keeps the top edge.
            Controls.Add(split);
            Controls.Add(_tool);

            // 自动刷新计时器
            _timer = new Timer();
            // 5000 ms is the five-second period named in the log message; ticks refresh quietly so
            // the log does not gain a line every five seconds.
            _timer.Interval = 5000;
            _timer.Tick += delegate { RefreshPrinters(false); };
        }

        private void BuildContextMenu()
        {
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("设为默认打印机", null, delegate { SetDefault(); });
            cm.Items.Add("打印测试页", null, delegate { PrintTest(); });
            cm.Items.Add("测试端口连通性", null, delegate { TestPort(); });
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("查看打印队列", null, delegate { PrinterInfo p = Selected(); if (p != null) PrinterHelper.OpenPrintQueue(p.Name); });
            cm.Items.Add("打印机属性", null, delegate { PrinterInfo p = Selected(); if (p != null) PrinterHelper.OpenPrinterProperties(p.Name); });
            cm.Items.Add("打印首选项", null, delegate { PrinterInfo p = Selected(); if (p != null) PrinterHelper.OpenPrinterPreferences(p.Name); });
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("取消“脱机使用打印机”（恢复联机）", null, delegate { ResumeOnline(); });
            cm.Items.Add("取消该打印机所有任务", null, delegate { ClearJobs(); });
            cm.Items.Add(new ToolStripSeparator());
            // Clipboard errors, such as another process holding the clipboard, are swallowed so
            // copying a name cannot raise an error dialog.
            cm.Items.Add("复制打印机名称", null, delegate { PrinterInfo p = Selected(); if (p != null) { try { Clipboard.SetText(p.Name); } catch { } } });
            cm.Items.Add("删除打印机", null, delegate { DeleteSelected(); });
            _lvPrinters.ContextMenuStrip = cm;
        }

        private void AddToolBtn(string text, EventHandler handler)
        {
            _tool.Items.Add(new ToolStripButton(text, null, handler));
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled at form level so F5 works whichever control has focus; returning true keeps
            // the key from reaching that control.
            if (keyData == Keys.F5) { RefreshPrinters(true); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        #endregion

        #region 打印机列表

        private void RefreshPrinters(bool verbose)
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                // The selection is remembered by name, because the rows are rebuilt from new
                // PrinterInfo objects and the old ListViewItem does not survive Items.Clear.
                string prevName = null;
                if (_lvPrinters.SelectedItems.Count > 0)
                    prevName = ((PrinterInfo)_lvPrinters.SelectedItems[0].Tag).Name;

                List<PrinterInfo> list;
                try
                {
                    list = PrinterHelper.GetPrinters();
                }
                catch (Exception ex)
                {
                    // On failure the existing rows are left as they were and only the error is
                    // logged; the finally block still clears _refreshing.
                    Log("获取打印机列表失败：" + ex.Message);
                    return;
                }

                _lvPrinters.BeginUpdate();
                _lvPrinters.Items.Clear();
                foreach (PrinterInfo p in list)
                {
                    ListViewItem it = new ListViewItem(p.Name);
                    it.SubItems.Add(p.StatusText);
                    it.SubItems.Add(p.IsDefault ? "是" : "");
                    it.SubItems.Add(p.DriverName);
                    it.SubItems.Add(p.PortName);
                    it.SubItems.Add(p.PortAddress);
                    it.SubItems.Add(p.JobCount.ToString());
                    // Local wins over Network, so a printer flagged as both shows 本地; with neither
                    // flag it shows 其他.
                    it.SubItems.Add(p.Local ? "本地" : (p.Network ? "网络" : "其他"));
                    it.Tag = p;
                    // The problem colour takes priority, so a default printer with a problem shows
                    // red, not green.
                    if (p.HasProblem) it.ForeColor = Color.Firebrick;
                    else if (p.IsDefault) it.ForeColor = Color.DarkGreen;
                    _lvPrinters.Items.Add(it);
                }
                _lvPrinters.EndUpdate();

                // 恢复选中
                ListViewItem restore = null;
                if (prevName != null)
                {
                    // Names are compared ignoring case, so a printer whose name changed only in
                    // case is still reselected.
                    foreach (ListViewItem it in _lvPrinters.Items)
                        if (string.Equals(((PrinterInfo)it.Tag).Name, prevName, StringComparison.OrdinalIgnoreCase))
                        { restore = it; break; }
                }
                // With no match, for example after the printer was deleted, the first row is
                // picked; an empty list leaves nothing selected.
                if (restore == null && _lvPrinters.Items.Count > 0) restore = _lvPrinters.Items[0];
                // Setting Selected raises SelectedIndexChanged, which refills the details and, on
                // the jobs tab, the job list.
                if (restore != null) restore.Selected = true;

                if (verbose) Log("已刷新打印机列表（共 " + list.Count + " 台）。");
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void ToggleAutoRefresh()
        {
            if (_btnAutoRefresh.Checked) { _timer.Start(); Log("已开启自动刷新（每 5 秒）。"); }
            else { _timer.Stop(); Log("已关闭自动刷新。"); }
        }

        private void OnPrinterSelected()
        {
            PrinterInfo p = Selected();
            // With no selection only the detail list is cleared; the job list keeps its rows until
            // RefreshJobs runs next.
            if (p == null) { _lvDetail.Items.Clear(); return; }
            ShowDetail(p);
            // The null check covers a selection event arriving before BuildUi has created the tab
            // control.
            if (_tabs != null && _tabs.SelectedIndex == 1) RefreshJobs();
        }

        private void ShowDetail(PrinterInfo p)
        {
            _lvDetail.BeginUpdate();
            _lvDetail.Items.Clear();
            AddDetail("打印机名称", p.Name);
            AddDetail("默认打印机", p.IsDefault ? "是" : "否");
            AddDetail("状态", p.StatusText);
            AddDetail("错误信息", p.ErrorText);
            AddDetail("使用打印机脱机", p.WorkOffline ? "是（!）" : "否");
            AddDetail("驱动程序", p.DriverName);
            AddDetail("打印端口", p.PortName);
            AddDetail("端口地址", p.PortAddress);
            AddDetail("本地/网络", p.Local ? "本地打印机" : (p.Network ? "网络打印机" : "其他"));
            // A shared printer with share name X shows 是（X）; shared without a name it shows just
            // 是.
            AddDetail("共享", p.Shared ? (string.IsNullOrEmpty(p.ShareName) ? "是" : ("是（" + p.ShareName + "）")) : "否");
            AddDetail("服务器", p.ServerName);
            AddDetail("位置", p.Location);
            AddDetail("注释", p.Comment);
            AddDetail("打印处理器", p.PrintProcessor);
            AddDetail("数据类型", p.DataType);
            AddDetail("队列任务数", p.JobCount.ToString());
            // Spooler status is queried live on each selection rather than taken from the
            // PrinterInfo snapshot.
            AddDetail("打印服务(Spooler)", PrinterHelper.GetSpoolerStatus());
            _lvDetail.EndUpdate();
        }

        private void AddDetail(string k, string v)
        {
            ListViewItem it = new ListViewItem(k);
            // Null or empty values show as （空）, so every detail row has a visible value.
            it.SubItems.Add(string.IsNullOrEmpty(v) ? "（空）" : v);
            _lvDetail.Items.Add(it);
        }

        private void RefreshJobs()
        {
            PrinterInfo p = Selected();
            _lvJobs.BeginUpdate();
            // The list is cleared before the null check, so with nothing selected the jobs tab
            // ends up empty rather than showing the previous printer's jobs.
            _lvJobs.Items.Clear();
            if (p != null)
            {
                try
                {
                    foreach (JobInfo j in PrinterHelper.GetJobs(p.Name))
                    {
                        ListViewItem it = new ListViewItem(j.Id.ToString());
                        it.SubItems.Add(j.Document);
                        it.SubItems.Add(j.Owner);
                        // StatusText is preferred and JobStatus used when it is empty; reading
                        // Length assumes StatusText is not null.
                        it.SubItems.Add(j.StatusText.Length > 0 ? j.StatusText : j.JobStatus);
                        // A job that has printed 3 of 10 pages shows "3/10".
                        it.SubItems.Add(j.PagesPrinted + "/" + j.TotalPages);
                        // DateTime.MinValue marks an unknown submit time and is shown blank.
                        it.SubItems.Add(j.Submitted == DateTime.MinValue ? "" : j.Submitted.ToString("MM-dd HH:mm:ss"));
                        it.Tag = j;
                        _lvJobs.Items.Add(it);
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is logged and keeps only the rows added before it failed.
                    Log("读取打印任务失败：" + ex.Message);
                }
            }
            _lvJobs.EndUpdate();
        }

        private void CancelSelectedJob()
        {
            if (_lvJobs.SelectedItems.Count == 0) { MessageBox.Show(this, "请先选择一个打印任务。", "打印任务"); return; }
            PrinterInfo p = Selected();
            // The job's identity comes from the row's Tag, the JobInfo captured at the last
            // RefreshJobs.
            JobInfo j = (JobInfo)_lvJobs.SelectedItems[0].Tag;
            if (p == null) return;
            try
            {
                PrinterHelper.CancelJob(p.Name, j.Id);
                Log("已取消任务 [" + j.Id + "] " + j.Document);
            }
            catch (Exception ex)
            {
                Log("取消任务失败：" + ex.Message);
            }
            // Reloads whether or not the cancel succeeded, so the list reflects the queue either
            // way.
            RefreshJobs();
        }

        private void ClearJobs()
        {
            PrinterInfo p = Selected();
            if (p == null) { MessageBox.Show(this, "请先选择打印机。", "打印任务"); return; }
            // There is no try/catch here, so an exception from the helper reaches the
            // Application.ThreadException handler set in Program; n is the count the helper
            // returns.
            int n = PrinterHelper.CancelAllJobs(p.Name);
            Log("已取消「" + p.Name + "」的全部任务（" + n + " 个）。");
            // The printer list is refreshed too so its 任务 column updates; RefreshJobs then reloads
            // the job list even if the jobs tab is hidden.
            RefreshPrinters(false);
            RefreshJobs();
        }

        private PrinterInfo Selected()
        {
            if (_lvPrinters.SelectedItems.Count == 0) return null;
            // The as cast gives null if the Tag is not a PrinterInfo, which callers treat like no
            // selection.
            return _lvPrinters.SelectedItems[0].Tag as PrinterInfo;
        }

        /// <summary>
        /// Used by actions that need a target: it shows a hint and returns null, and callers stop
        /// on null.
        /// </summary>
        private PrinterInfo SelectedOrWarn()
        {
            PrinterInfo p = Selected();
            if (p == null)
                MessageBox.Show(this, "请先在列表中选择一台打印机。", "和烽打印测试工具",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return p;
        }

        private string SelectedModelText()
        {
            PrinterInfo p = Selected();
            if (p == null) return "";
            string text = p.DriverName;
            if (string.IsNullOrEmpty(text)) text = p.Name;
            return text;
        }
        #endregion

        #region 操作

        private void PrintTest()
        {
            PrinterInfo p = SelectedOrWarn();
            if (p == null) return;
            try
            {
                // The wait cursor is reset in finally so an exception cannot leave it stuck.
                Cursor = Cursors.WaitCursor;
                PrinterHelper.PrintTestPage(p.Name);
                Log("测试页已发送到「" + p.Name + "」，请确认打印机是否正常出纸。");
                MessageBox.Show(this,
                    "测试页已发送到「" + p.Name + "」。\r\n\r\n请确认打印机是否出纸：\r\n· 出纸且内容正常 → 打印机与驱动工作正常\r\n· 未出纸/内容异常 → 建议使用「一键诊断」逐步排查",
                    "打印测试页", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("打印测试页失败（" + p.Name + "）：" + ex.Message);
                MessageBox.Show(this, "打印测试页失败：\r\n" + ex.Message + "\r\n\r\n建议：使用「一键诊断」逐步排查。",
                    "打印测试页", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Runs after success and failure alike, so any status change caused by the test page
            // shows in the list.
            RefreshPrinters(false);
        }

        private void TestPort()
        {
            PrinterInfo p = SelectedOrWarn();
            if (p == null) return;
            Cursor = Cursors.WaitCursor;
            PortTestResult r;
            try
            {
                r = PortTester.Test(p);
            }
            catch (Exception ex)
            {
                Log("测试端口出错（" + p.Name + "）：" + ex.Message);
                MessageBox.Show(this, "测试端口出错：\r\n" + ex.Message, "测试端口", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // This return still runs the finally block and restores the cursor; r is only read
                // after the try, where it is assigned.
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            Log("【端口测试】" + p.Name + "（" + p.PortName + "）→ " + r.Conclusion);
            foreach (string d in r.Details) Log("【端口测试】  " + d);
            Log("【端口测试】" + r.Summary);

            StringBuilder sb = new StringBuilder();
            sb.Append("打印机：").Append(p.Name);
            sb.Append("\r\n端口：").Append(p.PortName);
            // Kind is appended in full-width brackets after the port name only when it is
            // non-empty.
            if (r.Kind.Length > 0) sb.Append("（").Append(r.Kind).Append("）");
            sb.Append("\r\n\r\n").Append(r.Summary);
            if (r.Details.Count > 0)
            {
                sb.Append("\r\n\r\n—— 测试过程 ——");
                foreach (string d in r.Details) sb.Append("\r\n· ").Append(d);
            }
            // Ok gives Information, otherwise Warn gives Warning, otherwise Error; Ok wins if both
            // flags are set.
            MessageBox.Show(this, sb.ToString(), "测试端口 - " + r.Conclusion,
                MessageBoxButtons.OK, r.Ok ? MessageBoxIcon.Information : (r.Warn ? MessageBoxIcon.Warning : MessageBoxIcon.Error));
        }

        private void SetDefault()
        {
            PrinterInfo p = SelectedOrWarn();
            if (p == null) return;
            // Failure comes back as false rather than an exception, so it is only logged and no
            // dialog is shown.
            bool ok = PrinterHelper.SetDefaultPrinter(p.Name);
            Log(ok ? "已将「" + p.Name + "」设为默认打印机。" : "设置默认打印机失败（" + p.Name + "）。");
            RefreshPrinters(false);
        }

        private void ResumeOnline()
        {
            PrinterInfo p = SelectedOrWarn();
            if (p == null) return;
            // WorkOffline comes from the snapshot taken at the last refresh, so a change made
            // outside this window is seen only after a refresh.
            if (!p.WorkOffline) { MessageBox.Show(this, "该打印机没有勾选“脱机使用打印机”。", "恢复联机"); return; }
            bool ok = PrinterHelper.SetWorkOffline(p.Name, false);
            Log(ok ? "已取消「" + p.Name + "」的脱机标记。" : "取消脱机标记失败（" + p.Name + "）。");
            RefreshPrinters(false);
        }

        private void RestartSpooler(bool clearJobs)
        {
            // clearJobs chooses both the confirmation text and whether the helper clears queues;
            // any answer but Yes, including closing the box, cancels.
            if (clearJobs)
            {
                if (MessageBox.Show(this, "将停止打印服务、清空所有打印机的打印任务与残留缓存文件，然后重启服务。\r\n\r\n确定继续吗？",
                        "清理队列并重启服务", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            else
            {
                if (MessageBox.Show(this, "确定重启打印服务 Print Spooler 吗？", "重启打印服务",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                // Log is passed as a delegate, so any messages the helper sends through it land in
                // the log tab with timestamps.
                PrinterHelper.RestartSpooler(clearJobs, Log);
            }
            catch (Exception ex)
            {
                // Errors are only logged, with no dialog; the list refreshes afterwards either
                // way.
                Log("重启打印服务出错：" + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            RefreshPrinters(false);
        }

        private void DeleteSelected()
        {
            PrinterInfo p = SelectedOrWarn();
            if (p == null) return;
            if (MessageBox.Show(this, "确定从系统中删除打印机「" + p.Name + "」吗？\r\n（只是删除打印机对象，不动驱动）",
                    "删除打印机", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            try
            {
                PrinterHelper.DeletePrinter(p.Name);
                Log("已删除打印机「" + p.Name + "」。");
            }
            catch (Exception ex)
            {
                Log("删除打印机失败：" + ex.Message);
                MessageBox.Show(this, "删除打印机失败：\r\n" + ex.Message, "删除打印机", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // After a successful delete the remembered name no longer matches, so the refresh
            // selects the first row.
            RefreshPrinters(false);
        }

        private void RunDiag()
        {
            string name = null;
            PrinterInfo p = Selected();
            if (p != null) name = p.Name;
            // name stays null when nothing is selected, and the dialog is opened with null.
            using (DiagForm f = new DiagForm(name)) { f.ShowDialog(this); }
            // Refreshes after the dialog closes so any change made while it was open shows in the
            // list.
            RefreshPrinters(false);
        }

        #endregion

        #region 日志

        private void Log(string msg)
        {
            // Calls made before BuildUi creates the text box are dropped.
            if (_txtLog == null) return;
            _txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n");
            // Trims once the text passes 200,000 characters, keeping the last 100,000: at 200,040
            // the first 100,040 are cut. Halving leaves room, so it does not trim on every append,
            // though the cut can fall mid-line.
            if (_txtLog.TextLength > 200000)
                _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 100000);
        }

        private void SaveLog()
        {
            if (_txtLog.Text.Length == 0) { MessageBox.Show(this, "日志为空。", "保存日志"); return; }
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "文本文件 (*.txt)|*.txt";
                sfd.FileName = "和烽打印测试工具操作日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    // Encoding.UTF8 writes a byte order mark ahead of the text.
                    File.WriteAllText(sfd.FileName, _txtLog.Text, Encoding.UTF8);
                    // The save notice is logged after writing, so it is not in the saved file.
                    Log("日志已保存：" + sfd.FileName);
                }
            }
        }
        #endregion
    }
}
