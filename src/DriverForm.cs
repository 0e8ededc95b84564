/*
 * A window that lists the installed printer drivers and wraps Windows printui commands to install
 * a driver from an INF file, optionally create a printer, delete a driver, connect a network
 * printer or show a driver file. Each action that changes drivers follows the same path: build a
 * printui argument string, run it through RunHelper, reload the list from
 * PrinterHelper.GetDrivers, and check the result with DriverExists or PrinterExists. If that check
 * fails, the command is retried once in a shorter form without the architecture and version
 * switches. The nested dialog collects the model name and printer name before an install.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ElreNix
{
    // 驱动安装与管理窗口：维护打印设备对应的打印机驱动（安装 / 删除 / 定位）
    internal class DriverForm : Form
    {
        /// <summary>
        /// Each row's Tag holds its DriverInfo, which Selected reads back for the delete and locate
        /// actions.
        /// </summary>
        private ListView _lv;
        private ToolStrip _tool;
        private Label _lblStatus;

        /// <summary>
        /// The controls must exist before RefreshDrivers runs, because it writes to the list and
        /// the status label.
        /// </summary>
        public DriverForm()
        {
            BuildUi();
            RefreshDrivers();
        }

        private void BuildUi()
        {
            Text = "驱动管理 - 和烽打印测试工具";
            Icon = UiHelper.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1060, 620);
            MinimumSize = new Size(860, 460);

            _tool = new ToolStrip();
            _tool.Items.Add(new ToolStripButton("刷新", null, (s, e) => RefreshDrivers()));
            _tool.Items.Add(new ToolStripSeparator());
            _tool.Items.Add(new ToolStripButton("从INF安装驱动", null, (s, e) => InstallFromInf(false)));
            _tool.Items.Add(new ToolStripButton("安装驱动并创建打印机", null, (s, e) => InstallFromInf(true)));
            _tool.Items.Add(new ToolStripButton("删除所选驱动", null, (s, e) => DeleteSelected()));
            _tool.Items.Add(new ToolStripButton("定位驱动文件", null, (s, e) => LocateSelected()));
            _tool.Items.Add(new ToolStripSeparator());
            _tool.Items.Add(new ToolStripButton("添加打印机向导", null, (s, e) => RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry /il", 30000)));
            _tool.Items.Add(new ToolStripButton("连接网络打印机", null, (s, e) => ConnectNetwork()));
            _tool.Items.Add(new ToolStripButton("设备和打印机", null, (s, e) => RunHelper.RunShell("control.exe", "printers")));

            _lv = new ListView();
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.Columns.Add("驱动名称", 280);
            _lv.Columns.Add("版本", 54);
            _lv.Columns.Add("环境", 100);
            _lv.Columns.Add("驱动文件", 300);
            _lv.Columns.Add("数据文件", 260);
            _lv.Columns.Add("打印监视器", 120);
            _lv.Columns.Add("数据类型", 90);
            _lv.Dock = DockStyle.Fill;

            _lblStatus = new Label();
            _lblStatus.Text = "就绪";
            _lblStatus.Dock = DockStyle.Bottom;
            _lblStatus.Height = 24;
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lblStatus.Padding = new Padding(6, 0, 0, 0);

            // The Fill list is added first so that, under WinForms docking order, the toolbar and
            // status label take their edges and the list fills what is left.
            Controls.Add(_lv);
            Controls.Add(_lblStatus);
            Controls.Add(_tool);
        }

        /// <summary>
        /// Items are cleared before the fetch, so if GetDrivers throws, the list stays empty and
        /// only the status label shows the error. EndUpdate is called on that path too, so the list
        /// does not stay frozen.
        /// </summary>
        private void RefreshDrivers()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            List<DriverInfo> list;
            try
            {
                list = PrinterHelper.GetDrivers();
            }
            catch (Exception ex)
            {
                _lv.EndUpdate();
                _lblStatus.Text = "读取驱动列表失败：" + ex.Message;
                return;
            }
            foreach (var d in list)
            {
                var it = new ListViewItem(d.Model);
                // A version of 3 shows as "Type3". A version of zero or less leaves the cell
                // blank.
                it.SubItems.Add(d.Version > 0 ? "Type" + d.Version : "");
                it.SubItems.Add(d.Environment);
                it.SubItems.Add(d.DriverPath);
                it.SubItems.Add(d.DataFile);
                it.SubItems.Add(d.MonitorName);
                it.SubItems.Add(d.DefaultDataType);
                it.Tag = d;
                // 驱动文件路径无效的标红，便于发现缺失驱动
                if (d.DriverPath.Length > 0 && !File.Exists(d.DriverPath)) it.ForeColor = Color.Firebrick;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            _lblStatus.Text = "共 " + list.Count + " 个驱动（红色 = 驱动文件缺失）。安装/删除需要管理员权限。";
        }

        /// <summary>
        /// Returns null when nothing is selected. If several rows are selected, only the first is
        /// used.
        /// </summary>
        private DriverInfo Selected()
        {
            if (_lv.SelectedItems.Count == 0) return null;
            return _lv.SelectedItems[0].Tag as DriverInfo;
        }

        // 去掉双引号，避免输入值改变 printui 的参数
        private static string NoQuotes(string s)
        {
            return s == null ? null : s.Replace("\"", "");
        }

        // 通过 printui 从 INF 安装驱动：
        //   rundll32 printui.dll,PrintUIEntry /ia /m "型号" /f "xxx.inf" /h x64 /v "Type 3 - User Mode"
        // createPrinter=true 时改用 /if 同时创建打印机
        private void InstallFromInf(bool createPrinter)
        {
            // The INF path comes from the file dialog, and Windows file names cannot contain
            // double quotes, so only the typed model and printer names go through NoQuotes.
            string infPath;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = createPrinter ? "选择驱动 INF（将安装驱动并创建打印机）" : "选择驱动 INF";
                dlg.Filter = "打印机驱动 INF (*.inf)|*.inf";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                infPath = dlg.FileName;
            }

            // 先解析 INF 中的型号自动检测，解析失败则只允许手动输入
            List<string> models = new List<string>();
            // On a parse failure, models stays an empty list, so the dialog opens with nothing
            // preselected and the model must be typed.
            try { models = InfHelper.ParseModels(infPath); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "解析 INF 失败：" + ex.Message + "\r\n可手动输入型号继续。", "驱动管理");
            }

            string modelName = null, printerName = null;
            using (var pick = new InfModelPickDialog(infPath, models, createPrinter))
            {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                modelName = NoQuotes(pick.ModelText);
                printerName = NoQuotes(pick.PrinterNameText);
            }
            // This check runs after trimming and quote removal, so input made only of spaces or
            // quotes is rejected here.
            if (string.IsNullOrEmpty(modelName))
            {
                MessageBox.Show(this, "型号名不能为空。", "驱动管理");
                return;
            }

            // Example: on a 64-bit OS with model ABC and file C:\d\x.inf, the plain install
            // becomes /ia /m "ABC" /f "C:\d\x.inf" /h x64 /v "Type 3 - User Mode".
            var arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            var parm = createPrinter
                ? string.Format("/if /b \"{0}\" /f \"{1}\" /m \"{2}\" /h {3} /v \"Type 3 - User Mode\"",
                                printerName, infPath, modelName, arch)
                : string.Format("/ia /m \"{0}\" /f \"{1}\" /h {2} /v \"Type 3 - User Mode\"",
                                modelName, infPath, arch);
            // 失败回退：去掉 /h /v（适配系统语言与默认路径差异）
            var parmFallback = createPrinter
                ? string.Format("/if /b \"{0}\" /f \"{1}\" /m \"{2}\"", printerName, infPath, modelName)
                : string.Format("/ia /m \"{0}\" /f \"{1}\"", modelName, infPath);

            _lblStatus.Text = "正在安装驱动，请稍候（若系统弹出确认/错误窗口请按提示操作）...";
            // Processes pending window messages so the new status text is painted before the
            // printui call holds up the UI thread.
            Application.DoEvents();
            Cursor = Cursors.WaitCursor;
            try
            {
                RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry " + parm, 300000);
                RefreshDrivers();
                // Success is judged by looking the name up again rather than by the command's own
                // result. With an empty printer name, PrinterExists returns false, so the fallback
                // runs and the install is reported as unconfirmed.
                bool ok = createPrinter ? PrinterExists(printerName) : DriverExists(modelName);
                if (!ok)
                {
                    // The fallback runs only when the first attempt could not be confirmed, and it
                    // runs at most once.
                    RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry " + parmFallback, 300000);
                    RefreshDrivers();
                    ok = createPrinter ? PrinterExists(printerName) : DriverExists(modelName);
                }
                if (ok)
                {
                    MessageBox.Show(this,
                        (createPrinter ? "已创建打印机「" + printerName + "」并安装驱动。" : "驱动「" + modelName + "」已安装。")
                        + "\r\n建议回主界面刷新后打印测试页验证。", "驱动管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _lblStatus.Text = "安装完成：" + modelName;
                }
                else
                {
                    MessageBox.Show(this,
                        "未能确认安装成功。请检查：\r\n"
                        + "  1. INF 是否与当前系统匹配（" + arch + " / Windows 版本）；\r\n"
                        + "  2. 是否以管理员身份运行本工具；\r\n"
                        + "  3. 系统是否弹出了错误提示（型号名必须与 INF 中完全一致）。\r\n"
                        + "  也可直接双击驱动包内的 setup.exe 安装。",
                        "驱动管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lblStatus.Text = "安装结果未能确认：" + modelName;
                }
            }
            finally
            {
                Cursor = Cursors.Default;
                // This refresh also runs when a RunHelper call throws, so the list matches the
                // system whatever the outcome.
                RefreshDrivers();
            }
        }

        private void DeleteSelected()
        {
            var d = Selected();
            if (d == null) { MessageBox.Show(this, "请先选择要删除的驱动。", "驱动管理"); return; }
            if (MessageBox.Show(this,
                "确定删除驱动「" + d.Model + "」吗？\r\n正在使用该驱动的打印机将无法打印。",
                "删除驱动", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // 删除前往往要先删除使用该驱动的打印机，这里只做驱动删除
            var arch = d.Environment.IndexOf("64", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       (d.Environment.Length == 0 && Environment.Is64BitOperatingSystem) ? "x64" : "x86";
            var parm = string.Format("/dd /m \"{0}\" /h {1} /v \"Type 3 - User Mode\"", d.Model, arch);
            var parmFallback = string.Format("/dd /m \"{0}\"", d.Model);
            Cursor = Cursors.WaitCursor;
            try
            {
                RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry " + parm, 120000);
                RefreshDrivers();
                // The shorter command is tried only if the driver is still listed after the first
                // delete.
                if (DriverExists(d.Model))
                {
                    RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry " + parmFallback, 120000);
                    RefreshDrivers();
                }
                // Each DriverExists call reads the driver list again. A read failure counts as
                // "not present" here, so the label would then report success.
                _lblStatus.Text = DriverExists(d.Model) ? "删除失败：驱动仍在列表中（可能正被打印机使用）。" : "已删除驱动：" + d.Model;
                if (DriverExists(d.Model))
                    MessageBox.Show(this, "删除失败：请先删除使用该驱动的打印机，再删除驱动。", "驱动管理");
            }
            finally { Cursor = Cursors.Default; }
        }

        private void LocateSelected()
        {
            var d = Selected();
            if (d == null) { MessageBox.Show(this, "请先选择一个驱动。", "驱动管理"); return; }
            // Prefers the driver file and falls back to the data file. The user is told when both
            // are empty.
            var path = d.DriverPath.Length > 0 ? d.DriverPath : d.DataFile;
            if (path.Length == 0) { MessageBox.Show(this, "该驱动没有记录文件路径。", "驱动管理"); return; }
            RunHelper.SelectFile(path);
        }

        private void ConnectNetwork()
        {
            // A cancelled or empty prompt ends the action here. Quotes are removed because the UNC
            // path is wrapped in quotes on the printui command line.
            var unc = NoQuotes(UiHelper.AskText(this, "连接网络打印机", "网络打印机 UNC 路径：", "\\\\服务器名\\打印机共享名"));
            if (string.IsNullOrEmpty(unc)) return;
            RunHelper.Run("rundll32.exe", "printui.dll,PrintUIEntry /in /n \"" + unc + "\"", 120000);
            // The status only reports that the command was started; nothing checks that the
            // connection exists afterwards.
            _lblStatus.Text = "已发起连接：" + unc;
        }

        /// <summary>
        /// Compares model names without regard to case, matching how InstallFromInf and
        /// DeleteSelected look up what they just changed. Any exception from reading the list is
        /// swallowed and treated as "not found".
        /// </summary>
        private bool DriverExists(string model)
        {
            try
            {
                foreach (var d in PrinterHelper.GetDrivers())
                    if (string.Equals(d.Model, model, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// An empty or null name returns false at once. As in DriverExists, a failure to read the
        /// printer list is treated as "not found".
        /// </summary>
        private bool PrinterExists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                foreach (var pi in PrinterHelper.GetPrinters())
                    if (string.Equals(pi.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        // INF 型号选择 / 录入对话框
        private class InfModelPickDialog : Form
        {
            /// <summary>
            /// The text boxes are fields because the caller reads their trimmed contents through
            /// ModelText and PrinterNameText after the dialog closes.
            /// </summary>
            private readonly TextBox _txtModel = new TextBox();
            private readonly TextBox _txtPrinter = new TextBox();

            public string ModelText { get { return _txtModel.Text.Trim(); } }
            public string PrinterNameText { get { return _txtPrinter.Text.Trim(); } }

            public InfModelPickDialog(string infPath, List<string> models, bool createPrinter)
            {
                Text = "选择 INF 中的打印机型号";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
                // The extra 60 pixels of height when creating a printer make room for the
                // printer-name row, and the buttons move down by 52 pixels for the same reason.
                ClientSize = new Size(520, createPrinter ? 400 : 340);
                Font = new Font("Microsoft YaHei UI", 9F);

                var lblFile = new Label();
                lblFile.Text = "INF：" + infPath;
                lblFile.AutoSize = true; lblFile.Location = new Point(12, 12);

                var lblModels = new Label();
                lblModels.Text = "检测到的型号（printui 的 /m 参数必须与型号名完全一致）：";
                lblModels.AutoSize = true; lblModels.Location = new Point(12, 40);

                var list = new ListBox();
                list.Location = new Point(12, 62); list.Size = new Size(492, 170);
                foreach (var m in models) list.Items.Add(m);
                list.SelectedIndexChanged += delegate
                {
                    if (list.SelectedItem != null)
                    {
                        _txtModel.Text = list.SelectedItem.ToString();
                        // The printer name is filled only while it is empty, so choosing another
                        // model never overwrites a name the user has typed.
                        if (_txtPrinter.Text.Length == 0) _txtPrinter.Text = list.SelectedItem.ToString();
                    }
                };
                // This index is set after the handler is attached, so the first model also fills
                // the model box and starts the printer name, which the user can change.
                if (models.Count > 0) list.SelectedIndex = 0;

                var lblM = new Label();
                lblM.Text = "型号名（/m 参数，可手动修改）："; lblM.AutoSize = true; lblM.Location = new Point(12, 244);
                _txtModel.Location = new Point(12, 266); _txtModel.Width = 492;

                var lblP = new Label();
                // Without the printer row, the buttons sit at 298, just below the model box. With
                // it, they move to 350, below the printer-name box at 318.
                int btnTop = 298;
                if (createPrinter)
                {
                    lblP.Text = "打印机名称（创建的打印机显示名）："; lblP.AutoSize = true; lblP.Location = new Point(12, 296);
                    _txtPrinter.Location = new Point(12, 318); _txtPrinter.Width = 492;
                    btnTop = 350;
                }
                else { lblP.Visible = false; _txtPrinter.Visible = false; }

                var btnOk = new Button();
                btnOk.Text = "确定"; btnOk.DialogResult = DialogResult.OK; btnOk.Location = new Point(304, btnTop); btnOk.Size = new Size(92, 28);
                var btnCancel = new Button();
                btnCancel.Text = "取消"; btnCancel.DialogResult = DialogResult.Cancel; btnCancel.Location = new Point(408, btnTop); btnCancel.Size = new Size(92, 28);

                Controls.AddRange(new Control[] { lblFile, lblModels, list, lblM, _txtModel, lblP, _txtPrinter, btnOk, btnCancel });
                // Enter triggers OK and Esc triggers Cancel. Because both buttons set
                // DialogResult, clicking either one closes the modal dialog with that result.
                AcceptButton = btnOk; CancelButton = btnCancel;
            }
        }
    }
}
