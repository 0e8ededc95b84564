/*
 * Drives the diagnosis wizard (DiagForm) on a throwaway CUPS queue by clicking its buttons by
 * caption, one step at a time, and then reads the form's private report list to check what each
 * step logged. The captions must match the form's button texts exactly. Each click only finds
 * buttons the wizard shows at that moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElreNix.Tests
{
    public class DiagFormTests
    {
        /// <summary>
        /// Walks the control tree depth first, so buttons nested in panels or group boxes are found
        /// too, in the order their containers hold them.
        /// </summary>
        static IEnumerable<Button> Buttons(Control c)
        {
            foreach (Control child in c.Controls)
            {
                if (child is Button) yield return (Button)child;
                foreach (Button b in Buttons(child)) yield return b;
            }
        }

        // Clicks the first of the named buttons that the wizard shows now.
        static void Click(Form f, params string[] texts)
        {
            // First throws InvalidOperationException when none of the given captions is on the
            // form, which fails the test at the step that went wrong; giving two captions accepts
            // whichever one the wizard shows.
            Buttons(f).First(b => texts.Contains(b.Text)).PerformClick();
        }

        static List<string> Report(Form f)
        {
            // Reads the private _report list by reflection and drops the first 11 characters of
            // every line, so the asserts compare only what follows them; a line shorter than 11
            // characters would throw here.
            return MainFormTests.Field<List<string>>(f, "_report").Select(l => l.Substring(11)).ToList();
        }

        [Fact]
        public void WizardWalksFromTheSpoolerToTheReport()
        {
            using (TestQueue q = new TestQueue())
            using (DiagForm f = new DiagForm(q.Name))
            {
                f.Show();
                Click(f, "开始诊断");
                Click(f, "下一步：打印测试页");
                Click(f, "未出纸 / 打印异常");
                Click(f, "下一步：检查打印队列");
                Click(f, "下一步：检查驱动", "跳过，检查驱动");
                Click(f, "生成诊断报告");
                List<string> report = Report(f);
                Assert.Equal("诊断开始：" + q.Name, report[0]);
                Assert.Contains("打印服务(Print Spooler)状态：Running", report);
                Assert.Contains("测试页已发送到打印队列，请到打印机旁确认是否出纸、内容是否正常。", report);
                Assert.Contains("打印机未脱机（当前状态：空闲/就绪），继续检查打印队列。", report);
                Assert.Contains("驱动已安装：Generic PostScript Printer（Type3，）", report);
                Assert.Contains("  驱动文件：/usr/share/cups/drv/sample.drv [存在]", report);
                Assert.Equal("说明：以上为和烽打印测试工具一键诊断记录，可保存存档。", report.Last());
                Assert.Contains("打印机：" + q.Name + "（Generic PostScript Printer）", report);
            }
        }

        [Fact]
        public void WizardWaitsForAnOfflinePrinterToComeBack()
        {
            // Stop() disables the fresh queue with cupsdisable, so the wizard finds the printer
            // offline at its status check.
            using (TestQueue q = new TestQueue().Stop())
            using (DiagForm f = new DiagForm(q.Name))
            {
                f.Show();
                Click(f, "开始诊断");
                Click(f, "下一步：打印测试页");
                Click(f, "未出纸 / 打印异常");
                Assert.Contains("！打印机处于脱机状态（脱机（使用打印机脱机））。", Report(f));
                Click(f, "已重新插好，开始检测");
                // The queue is re-enabled from outside the form, after the wizard has started
                // waiting, so the test checks that the wizard notices the change by itself.
                Host.Run("cupsenable", q.Name);
                Stopwatch wait = Stopwatch.StartNew();
                // Pumps WinForms messages in 50 ms steps, for at most 10 seconds, so the form can
                // run on this thread while it waits; the assert below then reports the last line
                // seen if the wait ran out.
                while (!Report(f).Last().StartsWith("√") && wait.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                Assert.Equal("√ 打印机已重新上线（状态：空闲/就绪）。", Report(f).Last());
            }
        }
    }
}
