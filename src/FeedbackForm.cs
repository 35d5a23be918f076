using System;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    // PLACEHOLDER (issue 7): to be replaced
    public class FeedbackImage { public string Name, Base64; }
    public class FeedbackForm : Form { }
}
