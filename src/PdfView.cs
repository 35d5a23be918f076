/*
 * Reads PDFs for the interface. PDFsharp supplies page counts and a named sheet size, Docnet's
 * PDFium renders thumbnails, and PreviewUtil draws the watermark and page number onto a rendered
 * image. NoAt and MarkColorOf are shared with PdfOps.Stamp, so the preview and the stamped file
 * place and colour marks alike: Stamp passes points with k = 1, and the preview passes pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfBatchPrinter
{
    public static class PdfInfo
    {
        /// <summary>页数；读不了的文件抛异常。</summary>
        public static int GetPageCount(string path)
        {
            // Unlike PdfOps.Open, nothing is caught here, so an unreadable file surfaces as an
            // exception.
            using (PdfDocument d = PdfReader.Open(path, PdfDocumentOpenMode.Import)) return d.PageCount;
        }
    }

    public static class PdfNup
    {
        /// <summary>首页尺寸的简称（A3 / A4 / A5 / Letter，横竖都算，差 2 mm 以内），否则「210×99mm」；读不了给 ""。</summary>
        public static string SheetSizeHint(string path, out bool mixed)
        {
            mixed = false;
            try
            {
                using (PdfDocument d = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                {
                    // Converts points to millimetres (1 pt = 1/72 inch): an A4 page of 595×842 pt
                    // gives about 209.9×297.0 mm.
                    double w = d.Pages[0].Width.Point * 25.4 / 72, h = d.Pages[0].Height.Point * 25.4 / 72;
                    // mixed is set when any page differs from the first by more than 2 mm on a
                    // side, ignoring orientation.
                    foreach (PdfPage p in d.Pages)
                        if (!Same(w, h, p.Width.Point * 25.4 / 72, p.Height.Point * 25.4 / 72)) mixed = true;
                    string[] names = { "A3", "A4", "A5", "Letter" };
                    double[] mm = { 297, 420, 210, 297, 148, 210, 215.9, 279.4 };
                    for (int i = 0; i < names.Length; i++)
                        if (Same(w, h, mm[2 * i], mm[2 * i + 1])) return names[i];
                    return Math.Round(w) + "×" + Math.Round(h) + "mm";
                }
            }
            catch
            {
                mixed = false;
                return "";
            }
        }

        private static bool Same(double w, double h, double a, double b)
        {
            // True when the size matches a×b in either orientation, within 2 mm on each side.
            return (Math.Abs(w - a) <= 2 && Math.Abs(h - b) <= 2) || (Math.Abs(w - b) <= 2 && Math.Abs(h - a) <= 2);
        }
    }

    public static class PdfThumb
    {
        // PDFium 不是线程安全的，DocLib.Instance 又是全局一份：一次只画一页
        private static readonly object gate = new object();

        /// <summary>第 page 页（0 起）画在白底上，缩放到 maxW×maxH 以内；读不了返回 null 并给出 err。</summary>
        public static Bitmap Render(string path, int page, int maxW, int maxH, out string err)
        {
            err = "";
            try
            {
                int w, h;
                byte[] raw;
                // Only the PDFium calls sit inside the lock; the Bitmap is built after the lock is
                // released.
                lock (gate)
                {
                    double k;
                    // The first pass at scale 1 only measures the page. k is the smaller ratio so
                    // both limits hold: 595×842 into 200×200 gives k ≈ 0.2375 and about 141×200
                    // pixels.
                    using (IDocReader d = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0)))
                    {
                        if (page < 0 || page >= d.GetPageCount()) { err = "没有第 " + (page + 1) + " 页"; return null; }
                        using (IPageReader p = d.GetPageReader(page))
                            k = Math.Min((double)maxW / p.GetPageWidth(), (double)maxH / p.GetPageHeight());
                    }
                    using (IDocReader d = DocLib.Instance.GetDocReader(path, new PageDimensions(k)))
                    using (IPageReader p = d.GetPageReader(page))
                    {
                        w = p.GetPageWidth();
                        h = p.GetPageHeight();
                        raw = p.GetImage();
                    }
                }
                // PDFium 给的是透明底的 BGRA，正好是 Format32bppArgb 的字节顺序
                using (Bitmap bgra = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    BitmapData bd = bgra.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    // Copies no more than the bitmap holds, so a raw buffer longer than Stride×h
                    // cannot overrun it.
                    Marshal.Copy(raw, 0, bd.Scan0, Math.Min(raw.Length, bd.Stride * h));
                    bgra.UnlockBits(bd);
                    Bitmap o = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(o))
                    {
                        // Drawing the transparent render over white turns empty page areas white.
                        // The caller owns the returned bitmap.
                        g.Clear(Color.White);
                        g.DrawImage(bgra, 0, 0, w, h);
                    }
                    return o;
                }
            }
            catch (Exception ex)
            {
                err = "读不出这一页：" + ex.Message;
                return null;
            }
        }
    }

    public static class PreviewUtil
    {
        public static Color MarkColorOf(string name)
        {
            switch (name)
            {
                case "红": return Color.Red;
                case "蓝": return Color.Blue;
                case "绿": return Color.Green;
                case "黑": return Color.Black;
                default: return Color.Gray;
            }
        }

        /// <summary>页码文字的左上角：页宽 pw、页高 ph、文字 tw×th，k 是点到像素的比例（页边距 28 点）。</summary>
        internal static PointF NoAt(string pos, float pw, float ph, float tw, float th, float k)
        {
            float m = 28 * k;
            if (pos == "底部靠右") return new PointF(pw - m - tw, ph - m - th);
            if (pos == "顶部居中") return new PointF((pw - tw) / 2, m);
            // Any unmatched name, the bottom-centre one included, lands at bottom centre. With pw
            // 595, ph 842, tw 100, th 12 and k 1, bottom-right gives (467, 802).
            return new PointF((pw - tw) / 2, ph - m - th);
        }

        /// <summary>
        /// 预览：在页面图上按 PdfOps.Stamp 的位置画水印和页码（字号按 图宽/595 缩放）。页数未知，页码写「共 N 页」。
        /// </summary>
        public static Bitmap SampleStamp(Bitmap page, string markText, float markSize, Color color, int alpha, int angle, bool pageNo, string pos, float noSize, int noStart)
        {
            Bitmap o = new Bitmap(page);
            // Scales as if the page were 595 points wide, so on a 297-pixel image k ≈ 0.5 and a
            // 40-point watermark is drawn about 20 pixels high.
            float k = page.Width / 595f;
            using (Graphics g = Graphics.FromImage(o))
            using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                if (markText != "")
                    using (Font f = new Font("SimHei", markSize * k, GraphicsUnit.Pixel))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha * 255 / 100, color)))
                    {
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        g.TranslateTransform(o.Width / 2f, o.Height / 2f);
                        g.RotateTransform(-angle);
                        g.DrawString(markText, f, b, 0, 0, sf);
                        // The transform and alignments are reset because the same Graphics and
                        // StringFormat go on to place the page number by its top-left corner.
                        g.ResetTransform();
                        sf.Alignment = StringAlignment.Near;
                        sf.LineAlignment = StringAlignment.Near;
                    }
                if (pageNo)
                    using (Font f = new Font("SimHei", noSize * k, GraphicsUnit.Pixel))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(64, 64, 64)))
                    {
                        string s = "第 " + noStart + " 页 / 共 N 页";
                        SizeF sz = g.MeasureString(s, f, 10000, sf);
                        g.DrawString(s, f, b, NoAt(pos, o.Width, o.Height, sz.Width, sz.Height, k), sf);
                    }
            }
            return o;
        }
    }
}
