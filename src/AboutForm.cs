using System;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    // PLACEHOLDER (issue 7): to be replaced
    public class AboutForm : Form { public const string Ver = "1.5"; }
}
