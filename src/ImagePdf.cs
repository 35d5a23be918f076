using System;
using System.Collections.Generic;

namespace PdfBatchPrinter
{
    // PLACEHOLDER (issue 5): to be replaced
    public static class ImagePdf
    {
        public static bool BuildStatic(List<string> imgs, bool follow, bool landscape, int perPage, double marginMm, int quality, bool exif, string target, out int pages, out string err) { throw new NotImplementedException(); }
    }
}
