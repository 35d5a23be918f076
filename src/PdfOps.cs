using System;
using System.Collections.Generic;

namespace PdfBatchPrinter
{
    // PLACEHOLDER (issue 4): to be replaced
    public class StampOptions
    {
        public bool Mark, PageNo;
        public string MarkText, MarkColor, NoPos;
        public double MarkSize, NoSize;
        public int Alpha, Angle, NoStart;
    }
    public static class PdfOps
    {
        public static string Unique(string path) { throw new NotImplementedException(); }
        public static bool Merge(List<string> src, string dst, string ranges, out string w) { throw new NotImplementedException(); }
        public static bool Split(string src, int chunk, string outDir, List<string> got, out string w) { throw new NotImplementedException(); }
        public static bool Extract(string src, string ranges, string dst, out string w) { throw new NotImplementedException(); }
        public static bool DeletePages(string src, string ranges, string dst, out string w) { throw new NotImplementedException(); }
        public static bool Rotate(string src, int degrees, string dst, out string w) { throw new NotImplementedException(); }
        public static bool Protect(string src, string password, string dst, out string w) { throw new NotImplementedException(); }
        public static bool Stamp(string src, string dst, StampOptions so, out string err) { throw new NotImplementedException(); }
    }
}
