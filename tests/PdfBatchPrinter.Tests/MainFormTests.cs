/*
 * Tests MainForm against a real CUPS queue named PDF, whose cups-pdf backend writes each job as a
 * PDF under ~/PDF, so printing can be checked end to end. Sh runs the lp, cancel, cupsdisable and
 * cupsenable commands. Private controls are read by reflection, and buttons without fields are
 * found by their caption. The daily quota is three runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfBatchPrinter.Tests
{
    public class MainFormTests
    {
        static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Depth-first search that returns the first button with this caption, or null if none
        /// matches.
        /// </summary>
        static Button Btn(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) return (Button)c;
                Button b = Btn(c, text);
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>
        /// Pages keep PdfSharp's default size; only the page count matters here.
        /// </summary>
        static string MakePdf(string dir, string name, int pages)
        {
            PdfDocument d = new PdfDocument();
            for (int i = 0; i < pages; i++) d.AddPage();
            string p = Path.Combine(dir, name);
            d.Save(p);
            return p;
        }

        static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static void Sh(string exe, string args)
        {
            // Runs the command without the shell and waits for it to finish; the exit code is
            // ignored.
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        static MainForm Open()
        {
            MainForm f = new MainForm();
            f.Show();
            // Assumes a printer named PDF appears in the printer list.
            Get<ComboBox>(f, "cbPrinter").SelectedItem = "PDF";
            return f;
        }

        [Fact]
        public void PrintsEachPdfAsOneJobWithAllPagesAndLogsIt()
        {
            Quota.Reset();
            string dir = NewDir();
            string a = MakePdf(dir, "甲.pdf", 3), b = MakePdf(dir, "乙.pdf", 5);
            string outDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            Directory.CreateDirectory(outDir);
            // PDFs already in the output folder are remembered so only new ones are counted.
            List<string> before = new List<string>(Directory.GetFiles(outDir, "*.pdf"));
            string log = Path.Combine(AppLog.Dir(), "print-detail.txt");
            int logLines = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            using (MainForm f = Open())
            {
                Button start = Get<Button>(f, "btnStart");
                Label quota = Get<Label>(f, "lblQuota");
                Assert.Contains("今日剩余 3/3", quota.Text);
                Pump.Answer(DialogResult.OK);
                // The button is forced on so the empty-list guard itself is tested.
                start.Enabled = true;
                start.PerformClick();                                   // 空清单不打印
                Assert.Contains("请先添加 PDF", Pump.Boxes[0]);

                // a is added twice but listed once, so the list has 2 items.
                f.AddPaths(new string[] { a, b, a });
                Assert.Equal(2, Get<ListView>(f, "lv").Items.Count);
                Assert.Equal("5 页", Get<ListView>(f, "lv").Items[1].SubItems[2].Text);
                Pump.Answer(DialogResult.OK);
                start.PerformClick();
                Pump.Until(delegate { return Pump.Boxes.Count > 0; }, 120);
                Assert.Contains("成功 2 个", Pump.Boxes[0]);
                // One run of two files uses one unit of quota: 3/3 becomes 2/3.
                Assert.Contains("今日剩余 2/3", quota.Text);

                // 第四次：额度用完，问要不要解锁；答「否」就不打印
                Quota.Take(); Quota.Take();
                // The two Takes above use up the last 2 units, so the fourth run asks about
                // unlocking; answering No shows one box, prints nothing and re-enables Start.
                Pump.Answer(DialogResult.No);
                start.PerformClick();
                Assert.Contains("今日额度已用完", Pump.Boxes[0]);
                Assert.Single(Pump.Boxes);
                Assert.True(start.Enabled);
            }

            string[] lines = File.ReadAllLines(log);
            // The detail log gains exactly one line per file.
            Assert.Equal(logLines + 2, lines.Length);
            Assert.Contains("PDF  甲.pdf  3 页  成功", lines[lines.Length - 2]);
            Assert.Contains("PDF  乙.pdf  5 页  成功", lines[lines.Length - 1]);

            // cups-pdf 把两个任务各写成一个 PDF，页数与原文件相同
            List<int> got = new List<int>();
            DateTime end = DateTime.Now.AddSeconds(60);
            // Polls every 0.5 s for up to 60 s; a file that cannot be opened yet is skipped and
            // tried again on the next pass.
            while (got.Count < 2 && DateTime.Now < end)
            {
                System.Threading.Thread.Sleep(500);
                got.Clear();
                foreach (string p in Directory.GetFiles(outDir, "*.pdf"))
                {
                    if (before.Contains(p)) continue;
                    try { using (PdfDocument d = PdfReader.Open(p, PdfDocumentOpenMode.Import)) got.Add(d.PageCount); }
                    catch { }
                }
            }
            got.Sort();
            // Page counts 3 and 5 match the sources, so each file went out as one job with all its
            // pages.
            Assert.Equal(new int[] { 3, 5 }, got.ToArray());
        }

        [Fact]
        public void PdfToolsResultJoinsTheList()
        {
            Quota.Reset();
            string dir = NewDir();
            string src = MakePdf(dir, "源.pdf", 2);
            // An empty output setting makes the tool write next to the source file.
            AppSettings.Set("pdftoolout", "");                          // 输出到源文件目录
            using (MainForm f = Open())
            using (Timer t = new Timer())
            {
                bool started = false;
                t.Interval = 100;
                // The button opens PdfToolsForm modally, so this timer drives the dialog from
                // inside its modal loop; started makes sure it runs only once.
                t.Tick += delegate
                {
                    PdfToolsForm p = null;
                    foreach (Form o in Application.OpenForms) if (o is PdfToolsForm && o.Visible) p = (PdfToolsForm)o;
                    if (p == null || started) return;
                    started = true;
                    p.AddPaths(new string[] { src });
                    Get<CheckBox>(p, "chkToBatch").Checked = true;
                    // Yes answers the "go on to batch printing" prompt.
                    Pump.Answer(DialogResult.Yes);
                    Get<Button>(p, "btnStart").PerformClick();
                };
                t.Start();
                Btn(f, "PDF 工具").PerformClick();
                t.Stop();
                Assert.Contains("要继续进入「批量打印」窗口吗", Pump.Boxes[0]);
                ListView lv = Get<ListView>(f, "lv");
                Assert.Single(lv.Items);
                Assert.StartsWith("合并-", lv.Items[0].SubItems[1].Text);
                Assert.Equal("2 页", lv.Items[0].SubItems[2].Text);
                // The merged file lands in the source folder and joins the main list with its 2
                // pages.
                Assert.Equal(dir, Path.GetDirectoryName(lv.Items[0].SubItems[3].Text));
            }
        }

        [Fact]
        public void PrinterCardShowsAndClearsAWaitingJob()
        {
            string pdf = MakePdf(NewDir(), "q.pdf", 1);
            // Cancelling every job first makes the count start at zero, and disabling the queue
            // keeps the new job waiting.
            Sh("cancel", "-a PDF");
            Sh("cupsdisable", "PDF");
            try
            {
                Sh("lp", "-d PDF " + pdf);
                using (MainForm f = Open())
                {
                    Label st = Get<Label>(f, "lblState");
                    Btn(f, "刷新").PerformClick();
                    Assert.Contains("脱机", st.Text);
                    Assert.Contains("队列中 1 个任务", st.Text);

                    Pump.Answer(DialogResult.OK);
                    Btn(f, "清空队列").PerformClick();
                    // The confirmation reports one deleted job and the status then shows zero.
                    Assert.Contains("删除 1 个任务", Pump.Boxes[0]);
                    Assert.Contains("队列中 0 个任务", st.Text);
                }
            }
            finally { Sh("cupsenable", "PDF"); }
        }
    }
}
