/*
 * Tests conversion of images and office files to PDF. Img writes throwaway images into a fresh
 * temp folder, and the tests either drive DocToPdfForm through its private controls by reflection
 * or call ImagePdf.Build and OfficeConv directly. Pump answers the next message box with a canned
 * result, records each box as "caption|text" in Boxes, and spins the message loop until a
 * condition holds or a timeout in seconds runs out. The form test calls Quota.Reset first because
 * a conversion run uses up the daily allowance. Results are checked by reopening the PDF with
 * PdfSharp and reading page counts and sizes in points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfBatchPrinter.Tests
{
    public class DocToPdfTests
    {
        /// <summary>
        /// Every call makes a new empty folder, so tests never see each other's files; the folders
        /// are not deleted afterwards.
        /// </summary>
        static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "d2p-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // 上半红、下半蓝的图片；orient > 0 时存成 JPEG 并在 SOI 后插入只含方向（0x0112）的 EXIF 段
        // （libgdiplus 存 JPEG 时不写 PropertyItem）
        static string Img(string dir, string name, int w, int h, ImageFormat fmt, int orient)
        {
            string p = Path.Combine(dir, name);
            // The bitmap is encoded to memory first, so the extra segment can be spliced in before
            // anything reaches disk.
            MemoryStream ms = new MemoryStream();
            using (Bitmap b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.Blue);
                    // For h = 200, rows 0–99 are red and rows 100–199 stay blue; the rotation test
                    // reads this split back to see which way the picture turned.
                    g.FillRectangle(Brushes.Red, 0, 0, w, h / 2);
                }
                b.Save(ms, fmt);
            }
            byte[] j = ms.ToArray();
            // orient 0 writes the encoding untouched, which is how the PNG, BMP and GIF inputs are
            // made; any other orient assumes fmt is JPEG.
            if (orient == 0) { File.WriteAllBytes(p, j); return p; }
            // The sign of orient only picks the byte order; its absolute value is what gets
            // written into the segment.
            byte[] app = orient > 0
                ? new byte[] { 0xFF, 0xE1, 0, 34, 0x45, 0x78, 0x69, 0x66, 0, 0, 0x49, 0x49, 42, 0, 8, 0, 0, 0,
                               1, 0, 0x12, 1, 3, 0, 1, 0, 0, 0, (byte)orient, 0, 0, 0, 0, 0, 0, 0 }
                // orient < 0：同一块 EXIF 写成大端（MM），值在第二个字节
                : new byte[] { 0xFF, 0xE1, 0, 34, 0x45, 0x78, 0x69, 0x66, 0, 0, 0x4D, 0x4D, 0, 42, 0, 0, 0, 8,
                               0, 1, 1, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)-orient, 0, 0, 0, 0, 0, 0 };
            using (FileStream fs = File.Create(p))
            {
                // The first two bytes go out, then the segment, then the rest of the encoding, so
                // the segment sits right after SOI.
                fs.Write(j, 0, 2);
                fs.Write(app, 0, app.Length);
                fs.Write(j, 2, j.Length - 2);
            }
            return p;
        }

        /// <summary>
        /// Import mode is enough because the tests only read pages and never save the document
        /// back.
        /// </summary>
        static PdfDocument Open(string p)
        {
            return PdfReader.Open(p, PdfDocumentOpenMode.Import);
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field fails here with a
        /// NullReferenceException rather than a clear message.
        /// </summary>
        static object F(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void FormConvertsListedImagesIntoOnePdf()
        {
            Quota.Reset();
            string dir = NewDir(), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            string src = Path.Combine(dir, "src");
            Directory.CreateDirectory(src);
            // src holds two real images and a text file named .png; c is an EXIF‑6 JPEG kept
            // outside src, so AddPaths gets both a folder and a single file.
            Img(src, "a.png", 300, 200, ImageFormat.Png, 0);
            Img(src, "b.bmp", 200, 300, ImageFormat.Bmp, 0);
            File.WriteAllText(Path.Combine(src, "x.png"), "不是图片");
            string c = Img(dir, "c.jpg", 400, 300, ImageFormat.Jpeg, 6);
            DocToPdfForm f = new DocToPdfForm();
            f.Show();
            try
            {
                f.AddPaths(new string[] { src, c });
                List<string> files = (List<string>)F(f, "files");
                // Folder expansion lists a.png, b.bmp and the fake x.png, and c.jpg makes four;
                // the unreadable file is only caught during conversion.
                Assert.Equal(4, files.Count);
                ((ComboBox)F(f, "cbPaper")).SelectedIndex = 1;   // A4 横向
                ((ComboBox)F(f, "cbPer")).SelectedIndex = 1;     // 每页 2 张
                ((TextBox)F(f, "txtOut")).Text = outDir;
                // The answer is queued before the click because the completion box appears while
                // the run is still in progress.
                Pump.Answer(DialogResult.OK);
                ((Button)F(f, "btnStart")).PerformClick();
                // 转换中拖进来的文件不进清单，图片设置也不解锁
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(F(f, "lv"), new object[] {
                    new DragEventArgs(new DataObject(DataFormats.FileDrop, new string[] { Img(dir, "d.png", 50, 50, ImageFormat.Png, 0) }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                // The drop while busy is ignored, so the list stays at four entries and the paper
                // setting stays locked.
                Assert.Equal(4, files.Count);
                Assert.False(((ComboBox)F(f, "cbPaper")).Enabled);
                Pump.Until(delegate { return !(bool)F(f, "busy"); }, 60);
                string[] pdfs = Directory.GetFiles(outDir, "图片合成-*.pdf");
                Assert.Single(pdfs);
                PdfDocument d = Open(pdfs[0]);
                // Three readable images at two per sheet give ceil(3/2) = 2 pages.
                Assert.Equal(2, d.PageCount);
                // Paper index 1 gives A4 landscape: 842 × 595 pt.
                Assert.Equal(842, d.Pages[0].Width.Point, 0);
                Assert.Equal(595, d.Pages[0].Height.Point, 0);
                // "Success 1 item" means all images went into a single PDF rather than one PDF per
                // image.
                Assert.Contains("转换完成|转换完成：成功 1 项。", Pump.Boxes);
                foreach (ListViewItem it in ((ListView)F(f, "lv")).Items)
                    Assert.Equal("已合成进 PDF", it.SubItems[3].Text);
                // The fake x.png does not fail the run; it is only reported as a note in the log.
                Assert.Contains("提示：无法读取：x.png", ((TextBox)F(f, "txtLog")).Text);

                // 清单里有 .docx：本机没有 Office / WPS，开始前就提示
                string doc = Path.Combine(dir, "r.docx");
                // A .docx that only holds text is enough, because the missing-engine check comes
                // before any file is read.
                File.WriteAllText(doc, "x");
                f.AddPaths(new string[] { doc });
                Pump.Answer(DialogResult.OK);
                ((Button)F(f, "btnStart")).PerformClick();
                // The prompt about the missing engine comes before any work, so nothing new is
                // written to outDir.
                Assert.StartsWith("缺少转换引擎|", Pump.Boxes[0]);
                Assert.Single(Directory.GetFiles(outDir));
            }
            finally
            {
                // Close and Dispose sit in finally so the form is torn down even when an assertion
                // fails.
                f.Close();
                f.Dispose();
            }
        }

        [Fact]
        public void ImagesAreLaidOutOnSheetsOrTheirOwnSize()
        {
            string dir = NewDir(), t = Path.Combine(dir, "t.pdf");
            List<string> five = new List<string>();
            for (int i = 0; i < 5; i++) five.Add(Img(dir, i + ".png", 300, 100, ImageFormat.Png, 0));
            int pages; string err;

            // Judging by the results, the second argument makes each page the image's own size,
            // the third picks landscape, the fourth sets images per sheet, and the last bool turns
            // on EXIF rotation. Here five images at four per portrait sheet give 2 pages, and the
            // second page is A4 portrait at 595 × 842.
            Assert.True(ImagePdf.Build(five, false, false, 4, 6, 88, true, t, out pages, out err));
            Assert.Equal(2, pages);
            PdfDocument d = Open(t);
            Assert.Equal(2, d.PageCount);
            Assert.Equal(595, d.Pages[1].Width.Point, 0);
            Assert.Equal(842, d.Pages[1].Height.Point, 0);

            // Landscape with one image per sheet gives one page per image, each wider than it is
            // tall.
            Assert.True(ImagePdf.Build(five, false, true, 1, 6, 88, true, t, out pages, out err));
            Assert.Equal(5, pages);
            d = Open(t);
            Assert.True(d.Pages[0].Width.Point > d.Pages[0].Height.Point);

            // 跟随图片尺寸：每页就是图片的大小（96 dpi → 0.75 pt / px），方向、每页张数不起作用
            string tall = Img(dir, "tall.gif", 100, 400, ImageFormat.Gif, 0);
            // At 0.75 pt/px, the 300 × 100 image becomes a 225 × 75 page and the 100 × 400 GIF a
            // 75 × 300 page.
            Assert.True(ImagePdf.Build(new List<string> { five[0], tall }, true, true, 4, 0, 88, true, t, out pages, out err));
            d = Open(t);
            Assert.Equal(2, d.PageCount);
            Assert.Equal(225, d.Pages[0].Width.Point, 0);
            Assert.Equal(75, d.Pages[0].Height.Point, 0);
            Assert.Equal(75, d.Pages[1].Width.Point, 0);
            Assert.Equal(300, d.Pages[1].Height.Point, 0);
        }

        [Fact]
        public void ExifRotatedPhotoLandsUpright()
        {
            string dir = NewDir(), t = Path.Combine(dir, "t.pdf");
            // 手机横拿拍的照片：像素 400 × 200，EXIF 6 = 顺时针转 90° 才正；小端（II）、大端（MM）各一张
            string p = null;
            int pages; string err;
            PdfPage pg;
            foreach (int orient in new[] { 6, -6 })
            {
                p = Img(dir, "phone" + orient + ".jpg", 400, 200, ImageFormat.Jpeg, orient);
                // The page follows the image size with EXIF honoured, and the same check runs for
                // the little‑endian and big‑endian segments.
                Assert.True(ImagePdf.Build(new List<string> { p }, true, false, 1, 0, 90, true, t, out pages, out err));
                pg = Open(t).Pages[0];
                // A 400 × 200 photo turned 90° becomes 200 × 400, so height / width = 2.
                Assert.Equal(2, pg.Height.Point / pg.Width.Point, 2);
                // 存进 PDF 的 JPEG：原来的上半（红）转到了右边
                PdfDictionary xo = pg.Resources.Elements.GetDictionary("/XObject");
                byte[] jpg = null;
                // The page holds a single image, so the last XObject stream is the embedded JPEG.
                foreach (PdfItem it in xo.Elements.Values) jpg = ((PdfDictionary)((PdfReference)it).Value).Stream.Value;
                using (Bitmap b = new Bitmap(new MemoryStream(jpg)))
                {
                    // A stored width of 200 shows that the pixels themselves were turned, not just
                    // the page.
                    Assert.Equal(200, b.Width);
                    // At row 200, the middle of the 400‑pixel height, the right edge is red and
                    // the left edge blue: the red top half ended up on the right.
                    Assert.True(b.GetPixel(b.Width - 10, 200).R > 200);
                    Assert.True(b.GetPixel(10, 200).B > 200);
                }
            }
            // 不勾 EXIF：原样横放
            Assert.True(ImagePdf.Build(new List<string> { p }, true, false, 1, 0, 90, false, t, out pages, out err));
            pg = Open(t).Pages[0];
            Assert.Equal(2, pg.Width.Point / pg.Height.Point, 2);
        }

        [Fact]
        public void UnreadableImageIsNamedAndSkipped()
        {
            string dir = NewDir(), t = Path.Combine(dir, "t.pdf");
            string good = Img(dir, "ok.png", 100, 100, ImageFormat.Png, 0);
            string fake = Path.Combine(dir, "fake.jpg");
            File.WriteAllText(fake, "not an image");
            int pages; string err;
            // The fake file comes first and is skipped; the one good image fills a single page,
            // the build still succeeds, and err names the skipped file.
            Assert.True(ImagePdf.Build(new List<string> { fake, good }, false, false, 2, 6, 88, true, t, out pages, out err));
            Assert.Equal(1, pages);
            Assert.Contains("fake.jpg", err);
            Assert.Equal(1, Open(t).PageCount);

            // If nothing is readable the build fails and err still names the file.
            Assert.False(ImagePdf.Build(new List<string> { fake }, false, false, 1, 6, 88, true, t, out pages, out err));
            Assert.Contains("fake.jpg", err);
            // The output folder does not exist, so the write fails and err is non-empty.
            string bad = Path.Combine(dir, "no", "such", "x.pdf");
            Assert.False(ImagePdf.Build(new List<string> { good }, false, false, 1, 6, 88, true, bad, out pages, out err));
            Assert.NotEqual("", err);
        }

        [Fact]
        public void OfficeConvKnowsItsTypes()
        {
            // Extensions match regardless of case, as "a.DOCX" shows.
            Assert.True(OfficeConv.IsWord("a.DOCX") && OfficeConv.IsWord("a.rtf") && OfficeConv.IsWord("a.wps"));
            Assert.True(OfficeConv.IsExcel("b.csv") && OfficeConv.IsExcel("b.et") && !OfficeConv.IsExcel("b.docx"));
            Assert.True(OfficeConv.IsPpt("c.ppsx") && OfficeConv.IsPpt("c.dps"));
            Assert.False(OfficeConv.IsDoc("d.pdf") || OfficeConv.IsDoc("d.jpg"));
            Assert.Equal("Excel", OfficeConv.KindText("x.xlsm"));
            Assert.Equal("PPT", OfficeConv.KindText("x.ppt"));
            // Files that are not office documents get a dash as their kind text.
            Assert.Equal("—", OfficeConv.KindText("x.png"));
            string err;
            Assert.False(OfficeConv.Convert("x.pdf", "y.pdf", out err));
            Assert.Equal("不支持的文件类型", err);
            // This expectation depends on the test host having neither Word nor WPS installed.
            Assert.False(OfficeConv.Convert("x.docx", "y.pdf", out err));
            Assert.Equal("没检测到 Word / WPS Writer", err);
        }
    }
}
