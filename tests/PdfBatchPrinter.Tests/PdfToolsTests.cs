/*
 * Tests the PDF tools: merge, split, extract, delete, rotate, protect, watermark and page numbers.
 * Most go through PdfToolsForm, where cbMode indexes 0–5 pick the operation; others call PdfOps,
 * PdfNup, PdfInfo and PdfThumb directly. Make builds documents where each page has its own height,
 * so Heights can read an output back as a list that shows which source pages survived and in what
 * order. Docnet extracts text to check stamps, and PdfThumb renders pages for pixel checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfBatchPrinter.Tests
{
    public class PdfToolsTests
    {
        static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "pdftools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // n 张空白页，第 i 页高 h0+10i 点（读回时按页高认页）；rot1 是第 1 页自带的旋转
        static string Make(string dir, string name, int n, int h0, int w = 595, string pwd = null, int rot1 = 0)
        {
            // For h0 = 500 and n = 3 the heights are 510, 520, 530; a pwd becomes the user
            // password, so every read then needs it.
            PdfDocument d = new PdfDocument();
            for (int i = 1; i <= n; i++)
            {
                PdfPage p = d.AddPage();
                p.Width = XUnit.FromPoint(w);
                p.Height = XUnit.FromPoint(h0 + 10 * i);
                if (i == 1) p.Rotate = rot1;
            }
            if (pwd != null) d.SecuritySettings.UserPassword = pwd;
            string path = Path.Combine(dir, name);
            d.Save(path);
            return path;
        }

        /// <summary>
        /// Joins MediaBox heights with commas and adds "r" plus the rotation when it is non-zero,
        /// e.g. "510r270,520r180".
        /// </summary>
        static string Heights(string path, string pwd = null)
        {
            List<string> s = new List<string>();
            using (PdfDocument d = pwd == null ? PdfReader.Open(path, PdfDocumentOpenMode.Import) : PdfReader.Open(path, pwd, PdfDocumentOpenMode.Import))
                foreach (PdfPage p in d.Pages) s.Add(p.MediaBox.Height + (p.Rotate != 0 ? "r" + p.Rotate : ""));
            return string.Join(",", s.ToArray());
        }

        static T F<T>(PdfToolsForm f, string name)
        {
            return (T)typeof(PdfToolsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        // 像用户那样：加文件、选操作、填输出目录和 set 里的设置、点开始、答掉完成提示（生成 outs 个文件、无失败）
        static PdfToolsForm Run(string dir, int mode, string[] files, Action<PdfToolsForm> set, int outs)
        {
            // Each run starts with a full quota; the caller owns the returned form and disposes
            // it.
            Quota.Reset();
            PdfToolsForm f = new PdfToolsForm();
            f.Show();
            f.AddPaths(files);
            F<ComboBox>(f, "cbMode").SelectedIndex = mode;
            F<TextBox>(f, "txtOut").Text = dir;
            if (set != null) set(f);
            Pump.Answer(DialogResult.OK);
            F<Button>(f, "btnStart").PerformClick();
            // Waits for both the end of the work and the completion box, up to 60 s.
            Pump.Until(delegate { return !F<bool>(f, "busy") && Pump.Boxes.Count > 0; }, 60);
            Assert.Equal("处理完成|处理完成：生成 " + outs + " 个文件。", Pump.Boxes[0]);
            return f;
        }

        static string Log(PdfToolsForm f)
        {
            return F<TextBox>(f, "txtLog").Text;
        }

        /// <summary>
        /// Counts the pixels inside r that match hit.
        /// </summary>
        static int Count(Bitmap b, Rectangle r, Func<Color, bool> hit)
        {
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    if (hit(b.GetPixel(x, y))) n++;
            return n;
        }

        // 红色水印在页面中间，页码在右下角，顶上没有字
        static void AssertStamped(Bitmap b)
        {
            // The middle third needs over 50 reddish pixels, the bottom-right strip (right third,
            // bottom tenth) more than 5 dark ones, and the top tenth none at all.
            int w = b.Width, h = b.Height;
            Assert.True(Count(b, new Rectangle(w / 3, h / 3, w / 3, h / 3), delegate (Color c) { return c.R > 200 && c.G < 190 && c.B < 190; }) > 50);
            Assert.True(Count(b, new Rectangle(w * 2 / 3, h * 9 / 10, w / 3, h / 10), delegate (Color c) { return c.R < 220; }) > 5);
            Assert.Equal(0, Count(b, new Rectangle(0, 0, w, h / 10), delegate (Color c) { return c.R < 220; }));
        }

        [Fact]
        public void MergeTakesTheRangeOfEachFileInListOrderAndNamesUnreadableOnes()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 3, 500), b = Make(dir, "b.pdf", 2, 600), bad = Path.Combine(dir, "bad.pdf");
            File.WriteAllText(bad, "not a pdf");
            string locked = Make(dir, "locked.pdf", 1, 700, 595, "abcd");
            // The 2-3 range applies to each file in turn.
            using (PdfToolsForm f = Run(dir, 0, new[] { a, bad, b, locked }, delegate (PdfToolsForm g) { F<TextBox>(g, "txtPages").Text = "2-3"; }, 1))
            {
                string[] o = Directory.GetFiles(dir, "合并-*.pdf");
                Assert.Single(o);
                // a gives 520,530 and b has only 2 pages so it gives just 620; bad.pdf and the
                // password-locked file are skipped and named in the log.
                Assert.Equal("520,530,620", Heights(o[0]));
                Assert.Contains("已跳过 bad.pdf", Log(f));
                Assert.Contains("已跳过 locked.pdf", Log(f));
                Assert.Contains("b.pdf 超出共 2 页", Log(f));
            }
        }

        [Fact]
        public void SplitCutsRunsOfChunkPages()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 5, 500);
            // Chunks of 2 from 5 pages make 3 files, -1 to -3, with the last holding one page.
            using (Run(dir, 1, new[] { a }, delegate (PdfToolsForm g) { F<NumericUpDown>(g, "numChunk").Value = 2; }, 3)) { }
            Assert.Equal("510,520", Heights(Path.Combine(dir, "a-1.pdf")));
            Assert.Equal("530,540", Heights(Path.Combine(dir, "a-2.pdf")));
            Assert.Equal("550", Heights(Path.Combine(dir, "a-3.pdf")));
        }

        [Fact]
        public void ExtractKeepsTheWrittenOrder()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 5, 500);
            using (Run(dir, 2, new[] { a }, delegate (PdfToolsForm g) { F<TextBox>(g, "txtPages").Text = "5, 1-2"; }, 1)) { }
            // Pages come out in the order written, 5 then 1-2, and spaces in the list are allowed.
            Assert.Equal("550,510,520", Heights(Path.Combine(dir, "a-提取页.pdf")));
        }

        [Fact]
        public void DeleteKeepsEveryOtherPage()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 5, 500);
            using (Run(dir, 3, new[] { a }, delegate (PdfToolsForm g) { F<TextBox>(g, "txtPages").Text = "2,4"; }, 1)) { }
            // Deleting 2 and 4 keeps pages 1, 3 and 5.
            Assert.Equal("510,530,550", Heights(Path.Combine(dir, "a-删页.pdf")));
        }

        [Fact]
        public void RotateAddsToEachPagesOwnRotation()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 2, 500, 595, null, 90);
            // Rotate index 1 adds 180°: the first page goes from 90 to 270 and the second from 0
            // to 180.
            using (Run(dir, 4, new[] { a }, delegate (PdfToolsForm g) { F<ComboBox>(g, "cbRotate").SelectedIndex = 1; }, 1)) { }
            Assert.Equal("510r270,520r180", Heights(Path.Combine(dir, "a-旋转.pdf")));
        }

        [Fact]
        public void ProtectSetsAnOpenPassword()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 2, 500);
            // Surrounding spaces are trimmed, so the password is "abcd"; opening without it
            // throws.
            using (Run(dir, 5, new[] { a }, delegate (PdfToolsForm g) { F<TextBox>(g, "txtPwd").Text = " abcd "; }, 1)) { }
            string o = Path.Combine(dir, "a-加密.pdf");
            Assert.ThrowsAny<Exception>(delegate { Heights(o); });
            Assert.Equal("510,520", Heights(o, "abcd"));
        }

        [Fact]
        public void WatermarkAndPageNumbersShowInOutputAndPreview()
        {
            string dir = NewDir();
            // With h0 = 832 the first page is 842 pt tall, A4 height.
            string a = Make(dir, "a.pdf", 5, 832);
            using (PdfToolsForm f = Run(dir, 2, new[] { a }, delegate (PdfToolsForm g)
            {
                F<TextBox>(g, "txtPages").Text = "1-2";
                F<CheckBox>(g, "chkMark").Checked = true;
                F<ComboBox>(g, "cbColor").SelectedItem = "红";
                F<NumericUpDown>(g, "numAlpha").Value = 60;
                F<CheckBox>(g, "chkPage").Checked = true;
                F<ComboBox>(g, "cbPos").SelectedItem = "底部靠右";
                F<NumericUpDown>(g, "numNoStart").Value = 3;
            }, 1))
            {
                string o = Path.Combine(dir, "a-提取页.pdf");
                using (IDocReader d = DocLib.Instance.GetDocReader(o, new PageDimensions(1.0)))
                using (IPageReader p = d.GetPageReader(1))
                {
                    string text = p.GetText().Replace(" ", "");
                    Assert.Contains("内部资料", text);
                    // Numbering starts at 3 for two pages, so the second page reads 4 of 4: the
                    // total is the last number, not the page count.
                    Assert.Contains("第4页/共4页", text);
                }
                string err;
                using (Bitmap b = PdfThumb.Render(o, 0, 298, 421, out err)) AssertStamped(b);
                // The preview renders asynchronously, so the test waits for its image first.
                Pump.Until(delegate { return F<PreviewBox>(f, "pvBox").Image != null; }, 10);
                AssertStamped(F<PreviewBox>(f, "pvBox").Image);
            }

            // 处理中关掉窗口：后台照样把水印加完
            string big = Make(dir, "big.pdf", 2000, 400);
            Quota.Reset();
            PdfToolsForm g2 = new PdfToolsForm();
            g2.Show();
            g2.AddPaths(new[] { big });
            F<TextBox>(g2, "txtOut").Text = dir;
            F<CheckBox>(g2, "chkMark").Checked = true;
            F<Button>(g2, "btnStart").PerformClick();
            g2.Close();
            g2.Dispose();
            Pump.Until(delegate
            {
                string[] m = Directory.GetFiles(dir, "合并-*.pdf");
                // Until the output exists, m[0] is out of range, and a half-written file may fail
                // to open; both count as not done yet.
                try
                {
                    using (IDocReader d = DocLib.Instance.GetDocReader(m[0], new PageDimensions(1.0)))
                    using (IPageReader p = d.GetPageReader(0))
                        return p.GetText().Replace(" ", "").Contains("内部资料");
                }
                catch { return false; }
            }, 30);
        }

        [Fact]
        public void PageRangeRulesAndOutputNames()
        {
            string dir = NewDir();
            string a = Make(dir, "a.pdf", 5, 500), o = Path.Combine(dir, "o.pdf"), bad = Path.Combine(dir, "bad.pdf"), w;
            File.WriteAllText(bad, "not a pdf");
            // A letter, a zero, a reversed range and a semicolon are each rejected, and the
            // message quotes the bad part.
            foreach (string part in new[] { "1-x", "0", "4-2", "1;2" })
            {
                Assert.False(PdfOps.Extract(a, "1," + part, o, out w));
                Assert.Contains("「" + part + "」", w);
            }
            // A range that lies completely past page 5 fails, and so does deleting every page.
            Assert.False(PdfOps.Extract(a, "6-9", o, out w));
            Assert.False(PdfOps.DeletePages(a, "1-3, 4-5", o, out w));
            // A merge of only unreadable files fails, names the file and writes nothing.
            Assert.False(PdfOps.Merge(new List<string> { bad }, o, "", out w));
            Assert.Contains("bad.pdf", w);
            Assert.False(File.Exists(o));
            // Unique returns the path unchanged while no file has that name.
            Assert.Equal(o, PdfOps.Unique(o));
            // Spaces around numbers are allowed; 4-9 yields pages 4-5, and the missing 6-9 closes
            // the warning.
            Assert.True(PdfOps.Extract(a, " 4 - 9 ", o, out w));
            Assert.Equal("540,550", Heights(o));
            Assert.EndsWith("：6-9", w);
            // 只记没取到的：一段的后半、整段
            Assert.True(PdfOps.Extract(a, "2,4-6,7-8", o, out w));
            // On 5 pages only the missing parts are listed: 6 from 4-6 and the whole of 7-8.
            Assert.EndsWith("：6,7-8", w);
            // o.pdf exists from the extract above and o(1).pdf is taken, so the next free name is
            // o(2).pdf.
            File.WriteAllText(Path.Combine(dir, "o(1).pdf"), "");
            Assert.Equal(Path.Combine(dir, "o(2).pdf"), PdfOps.Unique(o));
        }

        [Fact]
        public void SizeHintsPageCountAndRendering()
        {
            string dir = NewDir(), bad = Path.Combine(dir, "bad.pdf"), err;
            File.WriteAllText(bad, "not a pdf");
            // letter is 792 wide with heights 612 and 622, so its pages differ; odd is 595 wide
            // with heights 410 and 420.
            string a4 = Make(dir, "a4.pdf", 1, 832), letter = Make(dir, "l.pdf", 2, 602, 792), odd = Make(dir, "odd.pdf", 2, 400);
            string locked = Make(dir, "locked.pdf", 1, 832, 595, "abcd");
            bool mixed;
            Assert.Equal("A4", PdfNup.SheetSizeHint(a4, out mixed));
            Assert.False(mixed);
            Assert.Equal("Letter", PdfNup.SheetSizeHint(letter, out mixed));
            Assert.True(mixed);
            // 595 pt is 210 mm and 410 pt is 144.6 mm, which rounds to the 210×145mm hint.
            Assert.Equal("210×145mm", PdfNup.SheetSizeHint(odd, out mixed));
            // A file that cannot be read gives an empty hint.
            Assert.Equal("", PdfNup.SheetSizeHint(bad, out mixed));
            Assert.Equal(2, PdfInfo.GetPageCount(letter));
            Assert.ThrowsAny<Exception>(delegate { PdfInfo.GetPageCount(bad); });
            // Page index 1 is 792 × 622 pt; fitted into 300 × 300 it is 300 wide and 300 × 622 /
            // 792 ≈ 235.6 tall, so 235 or 236.
            using (Bitmap b = PdfThumb.Render(letter, 1, 300, 300, out err))
            {
                Assert.Equal(300, b.Width);
                Assert.InRange(b.Height, 235, 236);
                Assert.Equal(Color.White.ToArgb(), b.GetPixel(150, 100).ToArgb());
            }
            // The one-page file has no page index 1, and the locked file cannot be opened; both
            // return null with an error.
            Assert.Null(PdfThumb.Render(a4, 1, 300, 300, out err));
            Assert.NotEqual("", err);
            Assert.Null(PdfThumb.Render(locked, 0, 300, 300, out err));
            Assert.NotEqual("", err);
        }
    }
}
