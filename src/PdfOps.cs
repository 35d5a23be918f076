/*
 * Runs the PDF tool's page operations with PDFsharp. Each public method opens its input through
 * Open, turns a range string into 0-based page indices with Pages, and writes the result through
 * Copy or Save. Import-mode documents only lend pages to a fresh output document, while Rotate,
 * Protect and Stamp edit a Modify-mode document and save it to a new path. Save always disposes
 * the document it is given. Stamp registers CnFontResolver before it creates fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfBatchPrinter
{
    /// <summary>水印 / 页码的参数，由 PDF 工具窗口按界面填好。</summary>
    public class StampOptions
    {
        /// <summary>
        /// Alpha is a percentage (50 becomes 127 of 255 in Stamp). Angle is in degrees, drawn
        /// counter-clockwise, and NoStart is the number printed on the first page. MarkColor and
        /// NoPos are the names matched by PreviewUtil.MarkColorOf and NoAt.
        /// </summary>
        public bool Mark, PageNo;
        public string MarkText, MarkColor, NoPos;
        public double MarkSize, NoSize;
        public int Alpha, Angle, NoStart;
    }

    /// <summary>
    /// PDFsharp 自己不带字体：给它一份同时有中文和英文的 TrueType 字体（.ttc 它读不了）。
    /// Windows 用黑体，Linux 用 Debian 的 fonts-arphic-gbsn00lp。
    /// </summary>
    internal class CnFontResolver : IFontResolver
    {
        private static bool set;
        private static readonly object gate = new object();

        public static void Init()
        {
            lock (gate)
            {
                if (set) return;
                GlobalFontSettings.FontResolver = new CnFontResolver();
                set = true;
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // Every family name and style maps to the single face cn, so bold and italic requests
            // get the same face.
            return new FontResolverInfo("cn");
        }

        public byte[] GetFont(string faceName)
        {
            // faceName is ignored. The Windows fonts folder wins when simhei.ttf is there;
            // otherwise the fixed Linux path is read, and if that file is absent ReadAllBytes
            // throws rather than returning null.
            string win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simhei.ttf");
            return File.ReadAllBytes(File.Exists(win) ? win : "/usr/share/fonts/truetype/arphic-gbsn00lp/gbsn00lp.ttf");
        }
    }

    /// <summary>PDF 工具的各项操作。成功返回 true；w / err 给出失败原因，或部分成功时的提示。</summary>
    public static class PdfOps
    {
        /// <summary>文件已存在时依次试 name(1).pdf、name(2).pdf …</summary>
        public static string Unique(string path)
        {
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            // Numbers always hang off the original name: if report.pdf and report(1).pdf exist,
            // the loop returns report(2).pdf, not report(1)(1).pdf.
            string t = path;
            for (int n = 1; File.Exists(t); n++) t = Path.Combine(dir, name + "(" + n + ")" + ext);
            return t;
        }

        /// <summary>
        /// 「1-3,5」→ 按写的顺序列出的页序号（0 起）。写法不对返回 null，w 说明是哪一段；
        /// 超出 n 页的页略去并在 w 里提一句；一页都不剩也返回 null。
        /// </summary>
        private static List<int> Pages(string ranges, int n, out string w)
        {
            List<int> got = new List<int>();
            List<string> past = new List<string>();
            w = "";
            // Spaces are dropped and empty segments skipped, so "1, 3," reads as 1 and 3. An
            // all-empty string ends with the no-usable-pages message rather than a format error.
            foreach (string p0 in ranges.Replace(" ", "").Split(','))
            {
                if (p0 == "") continue;
                string[] ab = p0.Split('-');
                int a, b;
                // A single number gives one element with a == b. "-3", "0", "3-1", "1-2-3" and
                // numbers too big for int are all rejected.
                if (ab.Length > 2 || !int.TryParse(ab[0], out a) || !int.TryParse(ab[ab.Length - 1], out b) || a < 1 || b < a)
                {
                    w = "页码写法不对：「" + p0 + "」（应写成 1-3,5）";
                    return null;
                }
                // 只记没取到的那部分：n = 4 时「4-5」记「5」，「6-8」整段记下
                int c = Math.Max(a, n + 1);
                if (b > n) past.Add(c == b ? b.ToString() : c + "-" + b);
                for (int i = a; i <= b && i <= n; i++) got.Add(i - 1);
            }
            if (past.Count > 0) w = "超出共 " + n + " 页的页码已略过：" + string.Join(",", past.ToArray());
            if (got.Count == 0)
            {
                // This replaces any skipped-pages note, and Merge tells it apart from a format
                // error only by the 页码写法 prefix.
                w = "页码范围里没有可用的页（共 " + n + " 页）";
                return null;
            }
            return got;
        }

        internal static PdfDocument Open(string path, PdfDocumentOpenMode mode, out string w)
        {
            w = "";
            // Any exception counts as failure. The message mentions the password only when the
            // exception text contains "password" in any case.
            try { return PdfReader.Open(path, mode); }
            catch (Exception ex)
            {
                w = Path.GetFileName(path) + (ex.Message.ToLower().Contains("password") ? " 有打开密码，读不了" : " 打不开（文件损坏或不是 PDF）");
                return null;
            }
        }

        private static bool Save(PdfDocument doc, string dst, out string w)
        {
            w = "";
            // The finally disposes doc whether or not saving succeeded, so callers hand over
            // ownership here.
            try { doc.Save(dst); return true; }
            catch (Exception ex) { w = "保存失败：" + ex.Message; return false; }
            finally { doc.Dispose(); }
        }

        /// <summary>把 src 的 idx 这些页（0 起，按顺序）拷成新文件 dst。</summary>
        private static bool Copy(PdfDocument src, List<int> idx, string dst, out string w)
        {
            PdfDocument o = new PdfDocument();
            // Pages are added in idx order, so a repeated index copies the page twice. src stays
            // open and owned by the caller.
            foreach (int i in idx) o.AddPage(src.Pages[i]);
            return Save(o, dst, out w);
        }

        public static bool Merge(List<string> src, string dst, string ranges, out string w)
        {
            List<string> notes = new List<string>();
            PdfDocument o = new PdfDocument();
            int taken = 0;
            foreach (string f in src)
            {
                string w1;
                using (PdfDocument d = Open(f, PdfDocumentOpenMode.Import, out w1))
                {
                    if (d == null) { notes.Add("已跳过 " + w1); continue; }
                    List<int> idx = new List<int>();
                    // An empty range string takes every page. Otherwise the same string is applied
                    // to each file against that file's own page count.
                    if (ranges.Trim() == "") for (int i = 0; i < d.PageCount; i++) idx.Add(i);
                    else
                    {
                        idx = Pages(ranges, d.PageCount, out w1);
                        // A format error would fail on every file, so it aborts the whole merge.
                        // Running past a file's last page only adds a note and trims or skips that
                        // file.
                        if (idx == null && w1.StartsWith("页码写法")) { w = w1; o.Dispose(); return false; }
                        if (w1 != "") notes.Add(Path.GetFileName(f) + " " + w1);
                        if (idx == null) continue;
                    }
                    foreach (int i in idx) o.AddPage(d.Pages[i]);
                    taken += idx.Count;
                }
            }
            if (taken == 0) notes.Add("没有可合并的页");
            // Notes stay in w even when true is returned, telling the caller which files or pages
            // were left out.
            w = string.Join("；", notes.ToArray());
            if (taken == 0) { o.Dispose(); return false; }
            string w2;
            if (!Save(o, dst, out w2)) { w = w2; return false; }
            return true;
        }

        public static bool Split(string src, int chunk, string outDir, List<string> got, out string w)
        {
            using (PdfDocument d = Open(src, PdfDocumentOpenMode.Import, out w))
            {
                if (d == null) return false;
                string name = Path.GetFileNameWithoutExtension(src);
                // With 10 pages and chunk 4 this writes name-1 (pages 1-4), name-2 (5-8) and
                // name-3 (9-10). Unique leaves existing files untouched.
                for (int s = 0, k = 1; s < d.PageCount; s += chunk, k++)
                {
                    List<int> idx = new List<int>();
                    for (int i = s; i < s + chunk && i < d.PageCount; i++) idx.Add(i);
                    string o = Unique(Path.Combine(outDir, name + "-" + k + ".pdf"));
                    if (!Copy(d, idx, o, out w)) return false;
                    // A path is added only after its file is saved, so after a later failure got
                    // still lists the files already written.
                    got.Add(o);
                }
                return true;
            }
        }

        public static bool Extract(string src, string ranges, string dst, out string w)
        {
            using (PdfDocument d = Open(src, PdfDocumentOpenMode.Import, out w))
            {
                if (d == null) return false;
                // On success w keeps any out-of-range note from Pages.
                List<int> idx = Pages(ranges, d.PageCount, out w);
                if (idx == null) return false;
                string w2;
                if (!Copy(d, idx, dst, out w2)) { w = w2; return false; }
                return true;
            }
        }

        public static bool DeletePages(string src, string ranges, string dst, out string w)
        {
            using (PdfDocument d = Open(src, PdfDocumentOpenMode.Import, out w))
            {
                if (d == null) return false;
                List<int> del = Pages(ranges, d.PageCount, out w);
                if (del == null) return false;
                List<int> keep = new List<int>();
                for (int i = 0; i < d.PageCount; i++) if (!del.Contains(i)) keep.Add(i);
                if (keep.Count == 0) { w = "不能把所有页都删掉（共 " + d.PageCount + " 页）"; return false; }
                string w2;
                if (!Copy(d, keep, dst, out w2)) { w = w2; return false; }
                return true;
            }
        }

        public static bool Rotate(string src, int degrees, string dst, out string w)
        {
            PdfDocument d = Open(src, PdfDocumentOpenMode.Modify, out w);
            if (d == null) return false;
            // A page at 270 turned by 180 ends at 90, and the result is saved to dst.
            foreach (PdfPage p in d.Pages) p.Rotate = (p.Rotate + degrees) % 360;
            return Save(d, dst, out w);
        }

        public static bool Protect(string src, string password, string dst, out string w)
        {
            PdfDocument d = Open(src, PdfDocumentOpenMode.Modify, out w);
            if (d == null) return false;
            d.SecuritySettings.UserPassword = password;
            return Save(d, dst, out w);
        }

        public static bool Stamp(string src, string dst, StampOptions so, out string err)
        {
            PdfDocument d = Open(src, PdfDocumentOpenMode.Modify, out err);
            if (d == null) return false;
            CnFontResolver.Init();
            bool mark = so.Mark && !string.IsNullOrEmpty(so.MarkText);
            Color c = PreviewUtil.MarkColorOf(so.MarkColor);
            XSolidBrush mb = new XSolidBrush(XColor.FromArgb(so.Alpha * 255 / 100, c.R, c.G, c.B));
            XSolidBrush nb = new XSolidBrush(XColor.FromArgb(64, 64, 64));
            XFont mf = new XFont("cn", so.MarkSize), nf = new XFont("cn", so.NoSize);
            // total is the last number printed, not the page count: NoStart 5 on 3 pages prints 5,
            // 6 and 7, each "of 7".
            int total = so.NoStart + d.PageCount - 1;
            for (int i = 0; i < d.PageCount; i++)
            {
                PdfPage p = d.Pages[i];
                double mw = p.MediaBox.Width, mh = p.MediaBox.Height;
                // Folds negative or oversized /Rotate values into 0..359, so -90 becomes 270. At
                // 90 or 270 the displayed width is the media height.
                int r = (p.Rotate % 360 + 360) % 360;
                double pw = r % 180 == 0 ? mw : mh, ph = r % 180 == 0 ? mh : mw;
                using (XGraphics g = XGraphics.FromPdfPage(p, XGraphicsPdfPageOptions.Append))
                {
                    // 按页面显示出来的方向画：带 /Rotate 的页先反着转回去
                    g.TranslateTransform(mw / 2, mh / 2);
                    // Together with the move to the media centre and the shift by half the
                    // displayed size, this turn makes (0,0) the top-left corner of the page as
                    // shown, with pw×ph as its size.
                    g.RotateTransform(-r);
                    g.TranslateTransform(-pw / 2, -ph / 2);
                    if (mark)
                    {
                        XGraphicsState st = g.Save();
                        g.TranslateTransform(pw / 2, ph / 2);
                        g.RotateTransform(-so.Angle);
                        g.DrawString(so.MarkText, mf, mb, 0, 0, XStringFormats.Center);
                        g.Restore(st);
                    }
                    if (so.PageNo)
                    {
                        string s = "第 " + (so.NoStart + i) + " 页 / 共 " + total + " 页";
                        XSize sz = g.MeasureString(s, nf);
                        // k is 1 because these units are already points, which NoAt's 28-point
                        // margin assumes.
                        PointF at = PreviewUtil.NoAt(so.NoPos, (float)pw, (float)ph, (float)sz.Width, (float)sz.Height, 1f);
                        g.DrawString(s, nf, nb, at.X, at.Y, XStringFormats.TopLeft);
                    }
                }
            }
            return Save(d, dst, out err);
        }
    }
}
