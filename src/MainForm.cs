using System;
using System.Drawing;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    // PLACEHOLDER (issue 6): to be replaced
    public class MainForm : Form
    {
        public static FontFamily UiFontFamily() { return FontFamily.GenericSansSerif; }
    }
}
