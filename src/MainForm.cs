/*
 * Holds an ordered list of PDF paths and prints each one as its own job on the chosen printer,
 * using a background thread so the window stays responsive. Paths come in from the add dialog,
 * drag-and-drop and the two tool dialogs, all through AddPaths, and RefreshList rebuilds the view
 * from files after every change. StartPrint checks and takes quota, copies the list and printer,
 * sets busy, and starts a worker. The worker calls PrintOne per file and posts log lines and
 * progress back to the UI thread. FinishPrint clears busy at the end, and list edits are refused
 * while busy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfBatchPrinter
{
    /// <summary>
    /// 主窗口「批量打印」：清单里的 PDF 按顺序逐个发到选中的打印机，每个文件一个打印任务。
    /// 「PDF 工具」「文件转 PDF」两个侧窗口处理完的 PDF 也从这里接进清单。
    /// </summary>
    public class MainForm : Form
    {
        private List<string> files = new List<string>();              // 清单（顺序 = 打印顺序）

        private ListView lv;
        private Label lblEmpty, lblState, lblQuota;
        private TextBox txtLog;
        private ComboBox cbPrinter;
        private SlimProgress prog;
        private FlatBtn btnAdd, btnRemove, btnClear, btnStart;
        private Font fTitle, fSub, fBody;
        /// <summary>
        /// True from StartPrint until FinishPrint. It guards every action that edits files, so the
        /// list view keeps matching what the worker is printing.
        /// </summary>
        private bool busy;

        private static FontFamily uiFamily;

        /// <summary>界面字体：装了「Microsoft YaHei UI」就用它，否则用系统默认的界面字体。</summary>
        public static FontFamily UiFontFamily()
        {
            // The scan runs only on the first call, and both branches store the result. Every
            // form, including the side dialogs through SideUi, therefore gets the same family.
            if (uiFamily != null) return uiFamily;
            foreach (FontFamily f in FontFamily.Families)
                if (f.Name == "Microsoft YaHei UI") return uiFamily = f;
            return uiFamily = SystemFonts.MessageBoxFont.FontFamily;
        }

        public MainForm()
        {
            Text = UI.AppTitle("批量打印");
            Font = new Font(UiFontFamily(), 9f);
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 616);
            MinimumSize = new Size(916, 655);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UI.Bg;
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            fTitle = new Font(Font.FontFamily, 14, FontStyle.Bold);
            fSub = new Font(Font.FontFamily, 9f);
            fBody = new Font(Font.FontFamily, 9f);

            BuildUi();
            UI.Modernize(this);
            RefreshList();
            LoadPrinters();
            lblQuota.Text = Quota.StatusText();
            txtLog.Text = "（打印结果会逐个显示在这里）";
            // The background update check starts only when the window is first shown, not during
            // construction.
            Shown += delegate { Updater.CheckAsync(); };
        }

        // ---------------- UI 构建 ----------------
        private void BuildUi()
        {
            Panel header = new Panel();
            header.Location = new Point(0, 0);
            header.Size = new Size(ClientSize.Width, 58);
            // Anchored left and right so it widens with the form; the paint handler reads the
            // current size each time it runs.
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, header.Width, header.Height);
                using (LinearGradientBrush lb = new LinearGradientBrush(r, UI.Header1, UI.Header2, LinearGradientMode.Horizontal))
                    g.FillRectangle(lb, r);
                UI.Txt(g, "批量打印", fTitle, 18, 8, Color.White);
                UI.Txt(g, "PDF 按清单顺序逐个发到打印机，每个文件一个打印任务", fSub, 18, 33, Color.FromArgb(215, 233, 255));
            };
            Controls.Add(header);

            // —— 按钮行 ——
            btnAdd = NBtn("添加 PDF", 16, 66, 100, 30, null); btnAdd.Click += delegate { AddFiles(); };
            btnRemove = NBtn("移除", 122, 66, 70, 30, null); btnRemove.Click += delegate { RemoveSelected(); };
            btnClear = NBtn("清空", 198, 66, 70, 30, null); btnClear.Click += delegate { if (!busy) { files.Clear(); RefreshList(); } };
            NBtn("PDF 工具", 290, 66, 100, 30, null).Click += delegate
            {
                PdfToolsForm f = new PdfToolsForm();
                f.ShowDialog(this);
                // The quota label is reread after the tool dialog closes, so any change made
                // inside it shows here.
                lblQuota.Text = Quota.StatusText();
                // ToBatch is read before Dispose. Its paths go through the same PDF filter and
                // duplicate check as any other addition, and null is ignored.
                AddPaths(f.ToBatch);
                f.Dispose();
            };
            NBtn("文件转 PDF", 396, 66, 108, 30, null).Click += delegate
            {
                DocToPdfForm f = new DocToPdfForm();
                f.ShowDialog(this);
                lblQuota.Text = Quota.StatusText();
                AddPaths(f.ToBatch);
                f.Dispose();
            };
            FlatBtn b = NBtn("授权", 680, 66, 64, 30, null);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.Click += delegate
            {
                using (LicenseForm f = new LicenseForm()) f.ShowDialog(this);
                lblQuota.Text = Quota.StatusText();
            };
            b = NBtn("反馈", 750, 66, 64, 30, null);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.Click += delegate { using (FeedbackForm f = new FeedbackForm()) f.ShowDialog(this); };
            b = NBtn("关于", 820, 66, 64, 30, null);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.Click += delegate { using (AboutForm f = new AboutForm()) f.ShowDialog(this); };

            // —— 文件清单 ——
            CardPanel listCard = new CardPanel();
            listCard.Title = "打印清单（顺序＝打印顺序）";
            listCard.Location = new Point(16, 106);
            listCard.Size = new Size(868, 208);
            listCard.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(listCard);
            listCard.BringToFront();

            lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.MultiSelect = true;
            lv.HideSelection = false;
            lv.BorderStyle = BorderStyle.None;
            lv.OwnerDraw = true;
            lv.BackColor = UI.Card;
            lv.Font = fBody;
            lv.Location = new Point(10, 34);
            lv.Size = new Size(848, 162);
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lv.Columns.Add("序号", 50, HorizontalAlignment.Right);
            lv.Columns.Add("文件名", 300, HorizontalAlignment.Left);
            lv.Columns.Add("页数", 70, HorizontalAlignment.Right);
            lv.Columns.Add("完整路径", 420, HorizontalAlignment.Left);
            lv.DrawColumnHeader += LvHeader;
            // Rows are owner-drawn. DrawItem paints the whole row through UI.DrawListRow, passing
            // column 3 (the full-path column), and DrawSubItem turns off default drawing for
            // sub-items.
            lv.DrawItem += delegate (object s, DrawListViewItemEventArgs e) { UI.DrawListRow(lv, e, fBody, 3); };
            lv.DrawSubItem += delegate (object s, DrawListViewSubItemEventArgs e) { e.DrawDefault = false; };
            lv.Resize += delegate { UI.FitLastColumn(lv, 3, 160); };
            lv.AllowDrop = true;
            // A drag is accepted only when it carries file paths; AddPaths then keeps only
            // existing .pdf files.
            lv.DragEnter += delegate (object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            lv.DragDrop += delegate (object s, DragEventArgs e) { AddPaths((string[])e.Data.GetData(DataFormats.FileDrop)); };
            listCard.Controls.Add(lv);
            // RefreshList shows this placeholder only while the list is empty.
            lblEmpty = UI.EmptyLabel(listCard, lv, "把 PDF 拖进来，或点击上方「添加 PDF」；「PDF 工具」「文件转 PDF」处理完的文件也可以直接带过来");

            // —— 打印机卡片 ——
            CardPanel pc = new CardPanel();
            pc.Title = "打印机";
            pc.Location = new Point(16, 326);
            pc.Size = new Size(868, 110);
            pc.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(pc);
            pc.BringToFront();

            cbPrinter = new FlatCombo();
            cbPrinter.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPrinter.Location = new Point(14, 36);
            cbPrinter.Size = new Size(380, 25);
            cbPrinter.Font = fBody;
            cbPrinter.SelectedIndexChanged += delegate { ShowPrinter(); };
            pc.Controls.Add(cbPrinter);
            NBtn("刷新", 404, 34, 64, 26, pc).Click += delegate { ShowPrinter(); };
            NBtn("设为默认", 474, 34, 86, 26, pc).Click += delegate
            {
                LogLine(PrinterProbe.SetDefault(Printer()) ? "已设为默认打印机：" + Printer() : "设为默认失败：" + Printer());
                ShowPrinter();
            };
            NBtn("清空队列", 566, 34, 86, 26, pc).Click += delegate
            {
                // n is the count that PrinterProbe reports as removed from the selected printer's
                // queue. The state line is reread before the message appears.
                int n = PrinterProbe.ClearJobs(Printer());
                ShowPrinter();
                MessageBox.Show(this, "已从「" + Printer() + "」的队列删除 " + n + " 个任务。", "清空队列");
            };
            NBtn("打印队列", 600, 70, 86, 26, pc).Click += delegate { PrinterProbe.OpenQueue(Printer()); ShowPrinter(); };
            NBtn("首选项", 692, 70, 76, 26, pc).Click += delegate { PrinterProbe.OpenPreferences(Printer()); ShowPrinter(); };
            NBtn("属性", 774, 70, 80, 26, pc).Click += delegate { PrinterProbe.OpenProperties(Printer()); ShowPrinter(); };
            lblState = new Label();
            lblState.Location = new Point(14, 72);
            lblState.Size = new Size(576, 22);
            lblState.TextAlign = ContentAlignment.MiddleLeft;
            lblState.BackColor = UI.Card;
            lblState.Font = fBody;
            pc.Controls.Add(lblState);

            // —— 日志卡片 ——
            CardPanel clog = new CardPanel();
            clog.Location = new Point(16, 448);
            clog.Size = new Size(868, 92);
            clog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(clog);
            clog.BringToFront();
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.BackColor = UI.Card;
            txtLog.ForeColor = Color.FromArgb(90, 100, 115);
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.Location = new Point(12, 10);
            txtLog.Size = new Size(844, 72);
            txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            clog.Controls.Add(txtLog);

            // —— 底部：额度 / 进度 / 主按钮 ——
            lblQuota = new Label();
            lblQuota.Location = new Point(16, 556);
            lblQuota.Size = new Size(520, 22);
            lblQuota.TextAlign = ContentAlignment.MiddleLeft;
            lblQuota.ForeColor = UI.Muted;
            lblQuota.BackColor = UI.Bg;
            lblQuota.Font = fBody;
            lblQuota.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(lblQuota);
            prog = new SlimProgress();
            prog.Location = new Point(16, 584);
            prog.Size = new Size(520, 22);
            prog.BackColor = UI.Bg;
            prog.Font = fBody;
            prog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(prog);

            btnStart = NBtn("开始打印", 564, 558, 320, 44, null);
            btnStart.Primary = true;
            btnStart.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            btnStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStart.Click += delegate { StartPrint(); };
        }

        private FlatBtn NBtn(string text, int x, int y, int w, int h, Control parent)
        {
            FlatBtn b = new FlatBtn();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.Font = new Font(Font.FontFamily, 9f);
            // With a card as parent, the button takes the card's own background; with no parent it
            // goes on the form with the window background.
            if (parent != null) { b.BackColor = parent.BackColor; parent.Controls.Add(b); }
            else { b.BackColor = UI.Bg; Controls.Add(b); }
            return b;
        }

        private void LvHeader(object s, DrawListViewColumnHeaderEventArgs e)
        {
            // Header painting uses a light fill, a short separator at each column's right edge,
            // and bold muted text. The text is aligned like its column, so it is right-aligned for
            // the number and page columns and inset 8 px on each side.
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(247, 249, 252)))
                e.Graphics.FillRectangle(bb, e.Bounds);
            using (Pen pen = new Pen(Color.FromArgb(232, 237, 244)))
                e.Graphics.DrawLine(pen, e.Bounds.Right - 1, e.Bounds.Top + 6, e.Bounds.Right - 1, e.Bounds.Bottom - 6);
            using (Font f = new Font(Font.FontFamily, 9f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(UI.Muted))
            using (StringFormat fmt = new StringFormat())
            {
                fmt.Alignment = e.Header.TextAlign == HorizontalAlignment.Right ? StringAlignment.Far : StringAlignment.Near;
                fmt.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString(e.Header.Text, f, tb, new RectangleF(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height), fmt);
            }
        }

        // ---------------- 打印机 ----------------
        private void LoadPrinters()
        {
            // A fresh PrinterSettings carries the name of the system default printer. If that name
            // is not among the installed printers, the first one is selected. With no printers
            // installed nothing is selected, and Printer() returns an empty string.
            string def = new PrinterSettings().PrinterName;
            foreach (string p in PrinterSettings.InstalledPrinters) cbPrinter.Items.Add(p);
            cbPrinter.SelectedItem = def;
            if (cbPrinter.SelectedIndex < 0 && cbPrinter.Items.Count > 0) cbPrinter.SelectedIndex = 0;
            ShowPrinter();
        }

        private string Printer()
        {
            // Returns an empty string when nothing is selected; callers pass the value on to
            // PrinterProbe and PrintDocument as it is.
            return cbPrinter.SelectedItem == null ? "" : cbPrinter.SelectedItem.ToString();
        }

        private void ShowPrinter()
        {
            PrinterStat st = PrinterProbe.Get(Printer());
            // When the status cannot be read, the line says so in a muted colour; printing is
            // still allowed.
            if (!st.QueryOk)
            {
                lblState.Text = "读不到这台打印机的状态，仍可直接打印";
                lblState.ForeColor = UI.Muted;
                return;
            }
            lblState.Text = "状态：" + st.Status + "　　队列中 " + st.Jobs + " 个任务" + (st.IsDefault ? "　　默认" : "");
            lblState.ForeColor = st.StatusColor;
        }

        // ---------------- 清单 ----------------
        private void AddFiles()
        {
            if (busy) return;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择要打印的 PDF（可多选）";
            dlg.Filter = "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*";
            dlg.Multiselect = true;
            if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
        }

        /// <summary>按钮 / 拖放 / 侧窗口带来的 PDF 都从这里进清单；重复的不再加。</summary>
        public void AddPaths(string[] paths)
        {
            if (paths == null) return;
            int n = 0;
            foreach (string p0 in paths)
            {
                // Paths are made absolute first, so the same file reached through different
                // relative forms compares as equal.
                string p = Path.GetFullPath(p0);
                // The extension check is case-insensitive through ToLower; non-PDF and missing
                // paths are dropped without a message.
                if (!p.ToLower().EndsWith(".pdf") || !File.Exists(p)) continue;
                bool dup = false;
                // Duplicates are compared case-insensitively and include files added earlier in
                // this same call, so a drop that contains a file twice adds it once.
                foreach (string f in files) if (string.Equals(f, p, StringComparison.OrdinalIgnoreCase)) dup = true;
                if (!dup) { files.Add(p); n++; }
            }
            RefreshList();
            if (n > 0) LogLine("已添加 " + n + " 个 PDF");
        }

        private void RemoveSelected()
        {
            if (busy) return;
            List<int> idx = new List<int>();
            // Item indexes equal positions in files, because RefreshList builds exactly one item
            // per entry, in order.
            foreach (ListViewItem it in lv.SelectedItems) idx.Add(it.Index);
            // Removing from the highest index down keeps the lower indexes valid: with rows 1 and
            // 3 selected, row 3 is removed first, then row 1.
            for (int i = idx.Count - 1; i >= 0; i--) files.RemoveAt(idx[i]);
            RefreshList();
        }

        private void RefreshList()
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            for (int i = 0; i < files.Count; i++)
            {
                int pages = 0;
                // Every refresh reopens each file to count its pages; a failure or a count of zero
                // shows "?" instead.
                try { pages = PdfInfo.GetPageCount(files[i]); } catch { }
                lv.Items.Add(new ListViewItem(new string[] { (i + 1).ToString(), Path.GetFileName(files[i]),
                    pages > 0 ? pages + " 页" : "?", files[i] }));
            }
            lv.EndUpdate();
            UI.FitLastColumn(lv, 3, 160);
            lv.Invalidate();
            lblEmpty.Visible = files.Count == 0;
            btnStart.Enabled = !busy && files.Count > 0;
        }

        private void LogLine(string s)
        {
            // This is also called from the worker thread. Such calls are re-posted to the UI
            // thread with BeginInvoke and run there in the order they were posted.
            if (InvokeRequired) { BeginInvoke((MethodInvoker)delegate { LogLine(s); }); return; }
            // The first real line clears the placeholder, which is the only text here that starts
            // with the full-width parenthesis.
            if (txtLog.Text.StartsWith("（")) txtLog.Text = "";
            // Newest lines go on top. The text is then cut to its first 4000 characters, which
            // drops the oldest lines.
            txtLog.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n" + txtLog.Text;
            if (txtLog.Text.Length > 4000) txtLog.Text = txtLog.Text.Substring(0, 4000);
        }

        // ---------------- 打印 ----------------
        private void SetBusy(bool on)
        {
            // Toggles busy together with every control that could change the list or printer
            // during a run; the wait cursor covers the whole form.
            busy = on;
            btnAdd.Enabled = !on;
            btnRemove.Enabled = !on;
            btnClear.Enabled = !on;
            cbPrinter.Enabled = !on;
            btnStart.Enabled = !on && files.Count > 0;
            Cursor = on ? Cursors.WaitCursor : Cursors.Default;
        }

        private void StartPrint()
        {
            if (busy) return;
            if (files.Count == 0) { MessageBox.Show(this, "请先添加 PDF。", "提示"); return; }
            // Quota.Allow is asked with the file count. When it refuses, the quota label is
            // refreshed and nothing starts.
            if (!Quota.Allow(this, "批量打印", files.Count)) { lblQuota.Text = Quota.StatusText(); return; }
            // Take is called once for the whole batch, before any file is sent.
            Quota.Take();

            // The worker prints from this copy and the printer name read here, so it never touches
            // files or cbPrinter from its own thread.
            List<string> src = new List<string>(files);
            string printer = Printer();
            SetBusy(true);
            prog.Set(0, src.Count);
            LogLine("开始打印 " + src.Count + " 个 PDF → " + printer);
            Thread th = new Thread(delegate ()
            {
                int ok = 0, fail = 0;
                for (int i = 0; i < src.Count; i++)
                {
                    int pages = 0;
                    string res = "成功";
                    // A file counts as a success when PrintOne returns without throwing. pages
                    // keeps whatever PrintOne assigned before it threw, or 0.
                    try { PrintOne(src[i], printer, out pages); ok++; }
                    catch (Exception ex) { res = "失败：" + ex.Message; fail++; }
                    string line = printer + "  " + Path.GetFileName(src[i]) + "  " + pages + " 页  " + res;
                    LogLine(line);
                    try
                    {
                        // Each result is also appended, with the full date and time, to
                        // print-detail.txt in the log folder. Any failure to write it is ignored
                        // and does not stop the run.
                        File.AppendAllText(Path.Combine(AppLog.Dir(), "print-detail.txt"),
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + "\r\n", Encoding.UTF8);
                    }
                    catch { }
                    int done = i + 1;
                    // done is copied in each iteration, so every posted progress update carries
                    // its own count.
                    BeginInvoke((MethodInvoker)delegate { prog.Set(done, src.Count); });
                }
                // The final counts are copied into fresh locals for the posted FinishPrint. It is
                // queued behind all earlier posts, so it runs after the last log line and progress
                // update.
                int oK = ok, fK = fail;
                BeginInvoke((MethodInvoker)delegate { FinishPrint(oK, fK); });
            });
            // As a background thread, it does not keep the process alive if the window closes
            // during a run.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>一个 PDF 一个打印任务：每页按打印机页面约 200 dpi 渲染，等比放进页边距以内。</summary>
        private static void PrintOne(string path, string printer, out int pages)
        {
            int n;
            string why;
            // 读不了的文件给中文原因，同「PDF 工具」
            using (PdfDocument d = PdfOps.Open(path, PdfDocumentOpenMode.Import, out why))
                n = d == null ? 0 : d.PageCount;
            pages = n;
            // why is checked before n, so a reason from PdfOps takes precedence over the generic
            // page-count message.
            if (why != "") throw new Exception(why);
            if (n <= 0) throw new Exception("读不出页数");
            int page = 0;
            string err = "";
            using (PrintDocument pd = new PrintDocument())
            {
                pd.PrinterSettings.PrinterName = printer;
                pd.DocumentName = Path.GetFileName(path);
                // StandardPrintController sends the job without the default printing-progress
                // dialog.
                pd.PrintController = new StandardPrintController();
                // PrintPage runs once per sheet. page, captured by the handler, is the zero-based
                // page to render; it advances after each sheet until it reaches n.
                pd.PrintPage += delegate (object s, PrintPageEventArgs e)
                {
                    // 页面单位是 1/100 英寸，×2 即约 200 dpi
                    using (Bitmap bmp = PdfThumb.Render(path, page, e.PageBounds.Width * 2, e.PageBounds.Height * 2, out err))
                    {
                        // If rendering fails, the job is cancelled and err keeps the renderer's
                        // message, which is thrown after Print returns.
                        if (bmp == null) { e.Cancel = true; return; }
                        Rectangle m = e.MarginBounds;
                        // Fits the page inside the margin bounds, keeps its aspect ratio and
                        // centres it. Example: a 1700 × 2200 bitmap in a 650 × 900 area gives k =
                        // min(0.382, 0.409) = 0.382, so it is drawn at 650 × 841 about 29.4 below
                        // the top margin.
                        float k = Math.Min((float)m.Width / bmp.Width, (float)m.Height / bmp.Height);
                        float w = bmp.Width * k, h = bmp.Height * k;
                        e.Graphics.DrawImage(bmp, m.X + (m.Width - w) / 2, m.Y + (m.Height - h) / 2, w, h);
                    }
                    page++;
                    e.HasMorePages = page < n;
                };
                pd.Print();
            }
            // A non-empty err from the last render call makes the file count as failed even though
            // Print returned.
            if (!string.IsNullOrEmpty(err)) throw new Exception(err);
        }

        private void FinishPrint(int ok, int fail)
        {
            // Runs on the UI thread, posted by the worker. It re-enables the list controls and
            // rereads the quota and printer state before showing the summary, which uses a warning
            // icon when any file failed.
            SetBusy(false);
            lblQuota.Text = Quota.StatusText();
            ShowPrinter();
            LogLine("打印结束：成功 " + ok + "，失败 " + fail);
            MessageBox.Show(this, "已发送到打印机：成功 " + ok + " 个" + (fail > 0 ? "，失败 " + fail + " 个（原因见日志）" : "") + "。",
                "打印完成", MessageBoxButtons.OK, fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
