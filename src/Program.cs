/*
 * Starts the WinForms app with MainForm. With --shot DIR it instead saves a screenshot of the main
 * window and of the PDF tool in modes 0 to 5, then exits without running a message loop.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    static class Program
    {
        /// <summary>截图模式：界面上的额度文案固定，便于出宣传图。</summary>
        public static bool ShotMode;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // PdfBatchPrinter.exe --shot DIR：把主窗口和 PDF 工具的六种模式各存一张 PNG 后退出
            if (args.Length >= 2 && args[0] == "--shot")
            {
                // Set before any form is constructed, so the forms see it from the start.
                ShotMode = true;
                Directory.CreateDirectory(args[1]);
                using (MainForm mf = new MainForm()) Shot(mf, Path.Combine(args[1], "main.png"), -1);
                for (int mode = 0; mode <= 5; mode++)
                    using (PdfToolsForm pf = new PdfToolsForm()) Shot(pf, Path.Combine(args[1], "pdftools-" + mode + ".png"), mode);
                return;
            }
            Application.Run(new MainForm());
        }

        static void Shot(Form f, string png, int mode)
        {
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Show();
            if (mode >= 0) ((PdfToolsForm)f).PrepareShot(mode);
            // Pumps messages for about half a second (20 × 25 ms) so layout and painting finish
            // before the screen is copied.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }
            // Mono 的 DrawToBitmap 不画子控件，所以直接从屏幕上截下窗口的客户区
            using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, f.ClientSize);
                bmp.Save(png, ImageFormat.Png);
            }
            f.Close();
        }
    }
}
