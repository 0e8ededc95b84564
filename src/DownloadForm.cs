/*
 * A driver-finding dialog: the user picks a brand (from BrandCatalog) and types a model. Buttons
 * then open the brand's official page, a Bing or Baidu search built from brand and model, or
 * Windows tools launched through RunHelper. A model passed in, as DiagForm does with the printer's
 * driver name, fills in the model and lets BrandCatalog guess the brand. The form downloads
 * nothing itself; it only opens URLs and starts system programs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElreNix
{
    /// <summary>
    /// 驱动下载引导：选品牌 + 型号，一键打开官网或搜索引擎。
    /// </summary>
    internal class DownloadForm : Form
    {
        private ComboBox _cbBrand;
        private TextBox _txtModel;
        private Label _lblOs;

        public DownloadForm(string presetModel)
        {
            BuildUi();
            if (!string.IsNullOrEmpty(presetModel))
            {
                _txtModel.Text = presetModel;
                // If the guess does not select an item, the index stays below zero and the check
                // below picks the first brand.
                _cbBrand.SelectedItem = BrandCatalog.GuessBrand(presetModel);
            }
            if (_cbBrand.SelectedIndex < 0) _cbBrand.SelectedIndex = 0;
        }

        private void BuildUi()
        {
            Text = "驱动下载 - 和烽打印测试工具";
            Icon = UiHelper.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(620, 560);
            // The font is set before the child controls are created, so they inherit it.
            Font = new Font("Microsoft YaHei UI", 9f);

            // ---- 第1步 ----
            GroupBox g1 = new GroupBox();
            g1.Text = "第 1 步：选择品牌并输入打印机型号";
            g1.SetBounds(12, 10, 596, 120);

            Label lb = new Label(); lb.Text = "品牌："; lb.AutoSize = true; lb.Location = new Point(16, 32);
            _cbBrand = new ComboBox();
            _cbBrand.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbBrand.Location = new Point(64, 28);
            _cbBrand.Width = 200;
            // The combo holds brand names only; OpenOfficial and Search map the displayed text
            // back to a DriverBrand with ByName.
            foreach (DriverBrand b in BrandCatalog.Brands)
                _cbBrand.Items.Add(b.Name);

            Label lm = new Label(); lm.Text = "型号："; lm.AutoSize = true; lm.Location = new Point(290, 32);
            _txtModel = new TextBox();
            _txtModel.Location = new Point(334, 28);
            _txtModel.Width = 240;

            _lblOs = new Label();
            _lblOs.Text = "当前系统：" + RunHelper.OsInfo() + "（下载驱动时请选择匹配的系统与位数）";
            _lblOs.AutoSize = true;
            _lblOs.Location = new Point(16, 68);
            _lblOs.ForeColor = Color.DimGray;

            g1.Controls.AddRange(new Control[] { lb, _cbBrand, lm, _txtModel, _lblOs });

            // ---- 第2步 ----
            GroupBox g2 = new GroupBox();
            g2.Text = "第 2 步：下载渠道（推荐官网）";
            g2.SetBounds(12, 140, 596, 130);

            Button b1 = new Button(); b1.Text = "打开官网驱动页（推荐）";
            b1.SetBounds(20, 32, 180, 34);
            b1.Click += delegate { OpenOfficial(); };

            Button b2 = new Button(); b2.Text = "必应搜索该型号驱动";
            b2.SetBounds(212, 32, 180, 34);
            // Each engine prefix ends with its query parameter, and Search appends the escaped
            // keywords to it.
            b2.Click += delegate { Search("https://www.bing.com/search?q="); };

            Button b3 = new Button(); b3.Text = "百度搜索该型号驱动";
            b3.SetBounds(404, 32, 172, 34);
            b3.Click += delegate { Search("https://www.baidu.com/s?wd="); };

            Label tip1 = new Label();
            tip1.Text = "提示：下载的一般是压缩包，解压后优先运行包内 setup.exe 安装；\r\n也可用「驱动管理 → 从INF安装驱动」选择解压出的 INF 安装。";
            tip1.SetBounds(20, 78, 560, 40);
            tip1.ForeColor = Color.DimGray;

            g2.Controls.AddRange(new Control[] { b1, b2, b3, tip1 });

            // ---- 第3步 系统自带 ----
            GroupBox g3 = new GroupBox();
            g3.Text = "系统自带渠道";
            g3.SetBounds(12, 280, 596, 200);

            Button b4 = new Button(); b4.Text = "Windows 更新扫描设备";
            b4.SetBounds(20, 32, 180, 34);
            b4.Click += delegate
            {
                RunHelper.Run("pnputil.exe", "/scan-devices", 60000);
                // The message appears once Run returns, whatever the outcome of the scan.
                MessageBox.Show(this, "已触发 Windows 扫描新设备（Windows 10 及以上有效），\r\n系统会自动为识别到的打印机安装内置驱动。", "驱动下载");
            };

            Button b5 = new Button(); b5.Text = "打开设备管理器";
            b5.SetBounds(212, 32, 180, 34);
            b5.Click += delegate { RunHelper.RunShell("devmgmt.msc", ""); };

            Button b6 = new Button(); b6.Text = "打开设备和打印机";
            b6.SetBounds(404, 32, 172, 34);
            b6.Click += delegate { RunHelper.RunShell("control.exe", "printers"); };

            Button b7 = new Button(); b7.Text = "运行打印机疑难解答";
            b7.SetBounds(20, 80, 180, 34);
            b7.Click += delegate
            {
                // Windows 10 及以下有打印机疑难解答包；Windows 11 已移除，改打开打印设置
                if (!RunHelper.RunShell("msdt.exe", "/id PrinterDiagnostic"))
                {
                    // Each fallback is tried only when the previous RunShell returns false:
                    // troubleshooter, then the Settings printers page, then the Control Panel
                    // printers folder.
                    if (!RunHelper.RunShell("ms-settings:printers", ""))
                        RunHelper.RunShell("control.exe", "printers");
                }
            };

            Label tip2 = new Label();
            tip2.Text = "打印机疑难解答（msdt）仅 Windows 7~10 提供；Windows 11 会改为打开\r\n系统打印设置。设备管理器中带感叹号的设备 = 驱动未装好，可右键更新驱动。";
            tip2.SetBounds(20, 126, 560, 50);
            tip2.ForeColor = Color.DimGray;

            g3.Controls.AddRange(new Control[] { b4, b5, b6, b7, tip2 });

            Button bClose = new Button();
            bClose.Text = "关闭";
            bClose.DialogResult = DialogResult.Cancel;
            bClose.SetBounds(508, 492, 100, 32);

            Controls.AddRange(new Control[] { g1, g2, g3, bClose });
            // With CancelButton set, Esc acts like the Close button; its Cancel result closes the
            // dialog when it is shown modally.
            CancelButton = bClose;
        }

        private void OpenOfficial()
        {
            DriverBrand b = BrandCatalog.ByName(_cbBrand.Text);
            // Covers both a brand missing from the catalog and a catalog entry with an empty URL.
            if (b == null || b.Url.Length == 0)
            {
                MessageBox.Show(this, "该品牌没有收录官网地址，请用搜索引擎搜索。", "驱动下载");
                return;
            }
            RunHelper.OpenUrl(b.Url);
        }

        private void Search(string engine)
        {
            string model = _txtModel.Text.Trim();
            if (model.Length == 0)
            {
                MessageBox.Show(this, "请先输入打印机型号（例如 HP LaserJet 1020）。", "驱动下载");
                return;
            }
            DriverBrand b = BrandCatalog.ByName(_cbBrand.Text);
            // The catch-all "other/unknown" entry adds no brand word to the query.
            string brand = (b != null && b.Name != "其他/未知") ? b.Name : "";
            // For example, brand HP and model "LaserJet 1020" give "HP LaserJet 1020 驱动下载";
            // without a brand the query starts with the model. EscapeDataString then
            // percent-encodes the spaces and the UTF-8 bytes of the Chinese words.
            string kw = ((brand.Length > 0 ? brand + " " : "") + model + " 驱动下载").Trim();
            RunHelper.OpenUrl(engine + Uri.EscapeDataString(kw));
        }
    }
}
