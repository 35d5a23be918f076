/*
 * Turns an ordered list of image files into one PDF. Each image is flattened onto white,
 * optionally turned upright by its EXIF orientation, re-encoded as JPEG at the given quality, and
 * placed in the next grid cell of the current page. A new page starts whenever the slot counter
 * wraps back to 0. Unreadable files are skipped and named in err, and the result is false only
 * when no page was made or saving fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfBatchPrinter
{
    /// <summary>
    /// 图片合成 PDF：按清单顺序把图片排到 A4（或跟随图片尺寸）的页面上，图片一律转 JPEG 存入。
    /// </summary>
    public static class ImagePdf
    {
        public static bool Build(List<string> imgs, bool follow, bool landscape, int perPage, double marginMm, int quality, bool exif, string target, out int pages, out string err)
        {
            pages = 0;
            err = "";
            // Converts millimetres to points at 72 per inch: a 10 mm margin is 10 × 72 / 25.4 ≈
            // 28.35 pt. 595 × 842 pt is A4, swapped for landscape.
            double m = marginMm * 72 / 25.4;
            double pw = landscape ? 842 : 595, ph = landscape ? 595 : 842;
            if (follow) perPage = 1;
            // 每页 2 张：沿长边一分为二（纵向上下、横向左右）；4 张：2 × 2
            int cols = perPage == 4 || (perPage == 2 && landscape) ? 2 : 1;
            // perPage 4 gives a 2 × 2 grid; 2 gives 2 columns × 1 row in landscape or 1 × 2 in
            // portrait; any other value gives one column of perPage rows.
            int rows = perPage / cols;
            List<string> bad = new List<string>();
            PdfDocument doc = new PdfDocument();
            XGraphics g = null;
            int slot = 0;
            foreach (string f in imgs)
            {
                MemoryStream ms = new MemoryStream();
                double wPt, hPt;
                try
                {
                    using (Image img = Image.FromFile(f))
                    using (Bitmap b = new Bitmap(img.Width, img.Height))
                    {
                        // 先铺白底再画，透明 PNG / 调色板 GIF 都能存成 JPEG
                        using (Graphics gr = Graphics.FromImage(b))
                        {
                            gr.Clear(Color.White);
                            gr.DrawImage(img, 0, 0, img.Width, img.Height);
                        }
                        if (exif && Array.IndexOf(img.PropertyIdList, 0x0112) >= 0)
                        {
                            // GDI+ 给小端（06 00），Mono 按文件的字节序（MM 时 00 06）：1–8 只在其中一个字节
                            byte[] o = img.GetPropertyItem(0x0112).Value;
                            // Example: the tag bytes 06 00 and 00 06 both OR to 6, which maps to
                            // Rotate90FlipNone.
                            b.RotateFlip(Orient(o[0] | o[1]));
                        }
                        // 没有分辨率的图片按 96 dpi 计
                        double dpi = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96;
                        // Size is measured after RotateFlip, so a 90° turn swaps width and height.
                        // Example: 800 × 600 px at 96 dpi becomes 600 × 450 pt.
                        wPt = b.Width * 72 / dpi;
                        hPt = b.Height * 72 / dpi;
                        EncoderParameters ep = new EncoderParameters(1);
                        ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
                        b.Save(ms, Jpeg(), ep);
                    }
                }
                catch
                {
                    bad.Add(Path.GetFileName(f));
                    // A failed image uses up no slot, so the next good image takes its place on
                    // the page.
                    continue;
                }
                if (slot == 0)
                {
                    if (g != null) g.Dispose();
                    PdfPage page = doc.AddPage();
                    page.Width = XUnit.FromPoint(follow ? wPt + 2 * m : pw);
                    page.Height = XUnit.FromPoint(follow ? hPt + 2 * m : ph);
                    g = XGraphics.FromPdfPage(page);
                    pages++;
                }
                double cw = follow ? wPt + 2 * m : pw / cols, ch = follow ? hPt + 2 * m : ph / rows;
                // Slot s sits in column s % cols and row s / cols: slot 3 of a 2 × 2 page is
                // placed at (cw + m, ch + m).
                double cx = (slot % cols) * cw + m, cy = (slot / cols) * ch + m;
                double bw = Math.Max(cw - 2 * m, 1), bh = Math.Max(ch - 2 * m, 1);
                // 等比缩放到格子里，居中
                double k = Math.Min(bw / wPt, bh / hPt);
                ms.Position = 0;
                XImage xi = XImage.FromStream(ms);
                g.DrawImage(xi, cx + (bw - wPt * k) / 2, cy + (bh - hPt * k) / 2, wPt * k, hPt * k);
                slot = (slot + 1) % perPage;
            }
            if (g != null) g.Dispose();
            if (bad.Count > 0) err = "无法读取：" + string.Join("、", bad.ToArray());
            if (pages == 0)
            {
                err = "没有可以合成的图片" + (err == "" ? "" : "（" + err + "）");
                return false;
            }
            try
            {
                doc.Save(target);
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
            return true;
        }

        // EXIF 方向 1–8 → 摆正所需的旋转 / 翻转
        private static RotateFlipType Orient(int o)
        {
            switch (o)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
            }
            return RotateFlipType.RotateNoneFlipNone;
        }

        private static ImageCodecInfo Jpeg()
        {
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) return c;
            return null;
        }
    }
}
