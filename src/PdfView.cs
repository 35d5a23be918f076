using System;
using System.Drawing;

namespace PdfBatchPrinter
{
    // PLACEHOLDER (issue 4): to be replaced
    public static class PdfInfo { public static int GetPageCount(string path) { throw new NotImplementedException(); } }
    public static class PdfNup { public static string SheetSizeHint(string path, out bool mixed) { throw new NotImplementedException(); } }
    public static class PdfThumb { public static Bitmap Render(string path, int page, int maxW, int maxH, out string err) { throw new NotImplementedException(); } }
    public static class PreviewUtil
    {
        public static Color MarkColorOf(string name) { throw new NotImplementedException(); }
        public static Bitmap SampleStamp(Bitmap page, string markText, float markSize, Color color, int alpha, int angle, bool pageNo, string pos, float noSize, int noStart) { throw new NotImplementedException(); }
    }
}
