/*
 * Collects image and Office document paths into an ordered list and converts them to PDF on a
 * background thread. Paths come in through AddPaths from the buttons, the folder picker or
 * drag-drop, and are added to `files` without duplicates. RefreshList rebuilds the ListView from
 * that list, so row i always shows files[i]. StartConvert reads every option on the UI thread and
 * copies the list. The worker first merges all images into one PDF with ImagePdf.Build, then
 * exports each document with OfficeConv.Convert, reporting back through SetRowStatus and LogLine.
 * FinishConvert restores the UI and may fill ToBatch and close the form so the host can hand the
 * outputs to batch printing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;

namespace PdfBatchPrinter
{
    /// <summary>
    /// 文件转 PDF —— 统一在这里把 图片 / Word / Excel / PPT 转成 PDF。
    /// 图片按清单顺序合成一个 PDF；Word / Excel / PPT
    /// 通过 OfficeConv（调本机 Office / WPS）逐份导出。转换结果可直接带进批量打印。
    /// </summary>
    public class DocToPdfForm : Form
    {
        /// <summary>
        /// After RefreshList, ListView row i mirrors files[i]; every handler that turns
        /// lv.SelectedItems[..].Index back into a path relies on this one-to-one mapping.
        /// </summary>
        private List<string> files = new List<string>();                     // 清单（顺序 = 转换顺序）

        private ListView lv;
        private Label lblSum, lblEngine, lblEmpty;
        private TextBox txtOut, txtLog;
        private ComboBox cbPaper, cbPer;
        private NumericUpDown numImgMargin, numImgQ;
        private CheckBox chkToBatch, chkOpenDir, chkExif;
        private FlatBtn btnAdd, btnAddFolder, btnUp, btnDown, btnRemove, btnClear, btnStart, btnBrowseOut, btnClose;
        private Font fTitle, fSub, fBody;
        /// <summary>
        /// Set by SetBusy(false) when a run starts and cleared by SetBusy(true) in FinishConvert;
        /// each list-editing entry point returns early while it is true, so the worker's copied
        /// indexes keep matching the rows.
        /// </summary>
        private bool busy;

        /// <summary>本次转换完成后要带进「批量打印」的 PDF 路径（供宿主读取）。</summary>
        public string[] ToBatch;

        public DocToPdfForm()
        {
            Text = UI.AppTitle("文件转 PDF");
            Font = new Font(MainForm.UiFontFamily(), 9f);
            AutoScaleDimensions = new SizeF(96, 96);
            // Layout coordinates below are written for 96 DPI; Dpi mode scales them on higher-DPI
            // screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1200, 690);
            MinimumSize = new Size(1080, 730);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = UI.Bg;
            DoubleBuffered = true;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            fTitle = new Font(Font.FontFamily, 14, FontStyle.Bold);
            fSub = new Font(Font.FontFamily, 9f);
            fBody = new Font(Font.FontFamily, 9f);

            BuildUi();
            UI.Modernize(this);
            // Runs RefreshList on the empty list so the empty hint shows and the start button and
            // image options start disabled.
            RefreshList();
            txtLog.Text = "（处理过程的提示会显示在这里）";
        }

        // ---------------- UI 构建 ----------------
        private void BuildUi()
        {
            // 顶部标题栏
            Panel header = new Panel();
            header.Location = new Point(0, 0);
            // Width is taken from ClientSize at build time; the Left|Right anchor then stretches
            // the header when the window is resized.
            header.Size = new Size(ClientSize.Width, 52);
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Repaints the horizontal gradient and both text lines on every Paint, so they follow
            // the header's current width.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, header.Width, header.Height);
                using (LinearGradientBrush lb = new LinearGradientBrush(r, UI.Header1, UI.Header2, LinearGradientMode.Horizontal))
                    g.FillRectangle(lb, r);
                UI.Txt(g, "文件转 PDF", fTitle, 18, 5, Color.White);
                UI.Txt(g, "图片与 Office 文档批量转 PDF：图片自动排版，文档调用本机 Office 或 WPS 导出", fSub, 18, 30,
                       Color.FromArgb(215, 233, 255));
            };
            Controls.Add(header);

            // —— 工具栏 ——
            btnAdd = NBtn("添加文件", 16, 62, 104, 30, false, null);
            btnAddFolder = NBtn("添加文件夹", 126, 62, 108, 30, false, null);
            btnUp = NBtn("上移", 240, 62, 62, 30, false, null);
            btnDown = NBtn("下移", 308, 62, 62, 30, false, null);
            btnRemove = NBtn("移除", 376, 62, 70, 30, false, null);
            btnClear = NBtn("清空", 452, 62, 70, 30, false, null);
            lblSum = new Label();
            lblSum.Location = new Point(530, 66);
            lblSum.Size = new Size(350, 22);
            lblSum.TextAlign = ContentAlignment.MiddleRight;
            lblSum.ForeColor = UI.Muted;
            lblSum.BackColor = UI.Bg;
            lblSum.Font = fBody;
            lblSum.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(lblSum);

            // —— 文件清单卡片 ——
            CardPanel card1 = new CardPanel();
            card1.Title = "文件清单（顺序＝转换顺序）";
            card1.Location = new Point(16, 100);
            card1.Size = new Size(868, 214);
            card1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(card1);
            // Raises the card in the z-order so it draws above sibling controls added to the form
            // earlier.
            card1.BringToFront();

            lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.MultiSelect = true;
            lv.HideSelection = false;
            lv.BorderStyle = BorderStyle.None;
            lv.OwnerDraw = true;                               // 自绘表头 / 行：统一 GDI+ 文字渲染
            lv.BackColor = UI.Card;
            lv.Font = fBody;
            lv.Location = new Point(10, 36);
            lv.Size = new Size(848, 166);
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The five columns are, in order, index, name, kind, status and full path;
            // SetRowStatus writes to sub-item 3 and FitLastColumn stretches column 4, so inserting
            // a column shifts both.
            lv.Columns.Add("序号", 50, HorizontalAlignment.Right);
            lv.Columns.Add("文件名", 226, HorizontalAlignment.Left);
            lv.Columns.Add("类型", 70, HorizontalAlignment.Left);
            lv.Columns.Add("状态", 210, HorizontalAlignment.Left);
            lv.Columns.Add("完整路径", 288, HorizontalAlignment.Left);

            lv.DrawColumnHeader += delegate(object s, DrawListViewColumnHeaderEventArgs e)
            {
                using (Brush hb = new SolidBrush(Color.FromArgb(247, 249, 252)))
                    e.Graphics.FillRectangle(hb, e.Bounds);
                using (Pen sep = new Pen(Color.FromArgb(232, 237, 244)))
                    e.Graphics.DrawLine(sep, e.Bounds.Right - 1, e.Bounds.Top + 6, e.Bounds.Right - 1, e.Bounds.Bottom - 6);
                using (Font hf = new Font(Font.FontFamily, 9f, FontStyle.Bold))
                using (Brush hbr = new SolidBrush(UI.Muted))
                using (StringFormat sf = new StringFormat())
                {
                    // Only the first column was added with Right alignment, so its header text is
                    // right-aligned to match its numbers; all other headers are left-aligned.
                    sf.Alignment = e.Header.TextAlign == HorizontalAlignment.Right ? StringAlignment.Far : StringAlignment.Near;
                    sf.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString(e.Header.Text, hf, hbr,
                        new RectangleF(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height), sf);
                }
            };
            // UI.DrawListRow paints the whole row, using column 4 as the last column; DrawSubItem
            // then skips default drawing so cells are not painted a second time over it.
            lv.DrawItem += delegate(object s, DrawListViewItemEventArgs e) { UI.DrawListRow(lv, e, fBody, 4); };
            lv.DrawSubItem += delegate(object s, DrawListViewSubItemEventArgs e) { e.DrawDefault = false; };
            lv.AllowDrop = true;
            lv.Resize += delegate { UI.FitLastColumn(lv, 4, 160); };   // 拖大窗口时「完整路径」列跟着铺满
            lv.DragEnter += delegate(object s, DragEventArgs e)
            {
                // Only file drops get the Copy effect; any other data leaves the effect at None
                // and the drop is refused.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            lv.DragDrop += delegate(object s, DragEventArgs e)
            {
                // Drops are ignored during a run; folders in the drop are accepted because
                // AddPaths recurses into directories.
                if (busy) return;
                string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                AddPaths(paths);
            };
            lv.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete) RemoveSelected();
            };
            // Double-click opens the first selected file in whatever program the system associates
            // with it.
            lv.DoubleClick += delegate { OpenSelected(); };
            card1.Controls.Add(lv);
            lblEmpty = UI.EmptyLabel(card1, lv, "把图片 / Word / Excel / PPT 拖进来，或点击上方「添加文件」「添加文件夹」");

            btnAdd.Click += delegate { AddFiles(); };
            btnAddFolder.Click += delegate { AddFolder(); };
            btnUp.Click += delegate { MoveSelected(-1); };
            btnDown.Click += delegate { MoveSelected(1); };
            btnRemove.Click += delegate { RemoveSelected(); };
            // Clear checks busy itself because, unlike remove and move, it does not go through a
            // guarded method.
            btnClear.Click += delegate { if (!busy) { files.Clear(); RefreshList(); } };

            // —— 转换设置卡片 ——
            CardPanel card2 = new CardPanel();
            card2.Title = "转换设置";
            card2.Location = new Point(16, 326);
            card2.Size = new Size(868, 196);
            card2.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(card2);
            card2.BringToFront();

            // 行 1 —— 输出目录
            NLabel("输出目录", 14, 38, 62, card2);
            txtOut = new TextBox();
            txtOut.Location = new Point(78, 36);
            txtOut.Size = new Size(520, 25);
            txtOut.Font = fBody;
            txtOut.BorderStyle = BorderStyle.FixedSingle;
            txtOut.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Restores the last output folder saved under "docout"; StartConvert writes it back
            // only after the folder passes validation.
            txtOut.Text = AppSettings.Get("docout", "");
            card2.Controls.Add(txtOut);
            btnBrowseOut = NBtn("浏览", 606, 34, 70, 26, false, card2);
            btnBrowseOut.Click += delegate
            {
                FolderBrowserDialog fd = new FolderBrowserDialog();
                fd.Description = "PDF 输出到哪个文件夹？";
                // The dialog starts in the current folder only when that folder still exists;
                // otherwise it opens at its own default.
                if (txtOut.Text.Trim() != "" && Directory.Exists(txtOut.Text.Trim())) fd.SelectedPath = txtOut.Text.Trim();
                if (fd.ShowDialog(this) == DialogResult.OK) txtOut.Text = fd.SelectedPath;
            };
            Label hint = new Label();
            hint.Text = "（留空＝输出到各自源目录）";
            hint.Location = new Point(686, 38);
            hint.Size = new Size(170, 22);
            hint.ForeColor = UI.Muted;
            hint.BackColor = UI.Card;
            hint.Font = new Font(Font.FontFamily, 9f);
            hint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card2.Controls.Add(hint);

            // 行 2 —— 图片合成设置
            NLabel("图片排版", 14, 74, 62, card2);
            cbPaper = new FlatCombo();
            cbPaper.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPaper.Location = new Point(78, 72);
            cbPaper.Size = new Size(126, 25);
            cbPaper.Font = fBody;
            // StartConvert compares these item texts literally, so renaming an entry here must be
            // matched there.
            cbPaper.Items.AddRange(new object[] { "A4 纵向", "A4 横向", "跟随图片尺寸" });
            cbPaper.SelectedIndex = 0;
            card2.Controls.Add(cbPaper);
            NLabel("每页", 214, 74, 38, card2);
            cbPer = new FlatCombo();
            cbPer.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPer.Location = new Point(254, 72);
            cbPer.Size = new Size(90, 25);
            cbPer.Font = fBody;
            // StartConvert maps these by SelectedIndex rather than text: index 0 gives 1 image per
            // page, 1 gives 2 and 2 gives 4.
            cbPer.Items.AddRange(new object[] { "1 张", "2 张", "4 张" });
            cbPer.SelectedIndex = 0;
            card2.Controls.Add(cbPer);
            NLabel("边距", 356, 74, 38, card2);
            numImgMargin = new FlatNum();
            // Margin range 0–30 with a default of 6; StartConvert passes it to ImagePdf.Build as
            // the millimetre margin.
            numImgMargin.Minimum = 0; numImgMargin.Maximum = 30; numImgMargin.Value = 6;
            numImgMargin.Location = new Point(396, 72); numImgMargin.Size = new Size(56, 25); numImgMargin.Font = fBody;
            card2.Controls.Add(numImgMargin);
            NLabel("图片质量", 466, 74, 62, card2);
            numImgQ = new FlatNum();
            // Quality range 50–100 in steps of 5, passed to ImagePdf.Build as an int.
            numImgQ.Minimum = 50; numImgQ.Maximum = 100; numImgQ.Increment = 5; numImgQ.Value = 88;
            numImgQ.Location = new Point(530, 72); numImgQ.Size = new Size(56, 25); numImgQ.Font = fBody;
            card2.Controls.Add(numImgQ);
            chkExif = NChk("自动纠正手机照片方向（EXIF）", 600, 74, 250, card2, true);

            // 行 3 —— 额外开关
            chkToBatch = NChk("转换完直接进「批量打印」窗口", 14, 106, 240, card2, false);
            chkOpenDir = NChk("完成后打开输出目录", 270, 106, 200, card2, false);

            // 行 4 —— 转换引擎说明
            lblEngine = new Label();
            lblEngine.Location = new Point(14, 136);
            lblEngine.Size = new Size(846, 54);
            lblEngine.ForeColor = Color.FromArgb(58, 110, 180);
            lblEngine.BackColor = UI.Card;
            lblEngine.Font = new Font(Font.FontFamily, 9f);
            // The prefix of OfficeConv.Summary() chooses the colour here: text starting with
            // "转换引擎" is blue and anything else is muted. StartConvert checks another prefix,
            // "未检测到", so both places depend on the wording of Summary.
            string engSum = OfficeConv.Summary();
            lblEngine.Text = engSum + "\r\n提示：图片按清单顺序合成一个 PDF；文档转换前请先关闭正在编辑的同名文档。表格分页以 Excel 自身设置为准。";
            lblEngine.ForeColor = engSum.StartsWith("转换引擎") ? Color.FromArgb(58, 110, 180) : UI.Muted;
            card2.Controls.Add(lblEngine);

            // —— 日志卡片 ——
            CardPanel card3 = new CardPanel();
            card3.Location = new Point(16, 534);
            card3.Size = new Size(868, 82);
            card3.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(card3);
            card3.BringToFront();
            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.BackColor = UI.Card;
            txtLog.ForeColor = Color.FromArgb(90, 100, 115);
            txtLog.Font = new Font("Consolas", 9f);
            txtLog.Location = new Point(12, 10);
            txtLog.Size = new Size(844, 44);
            txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            card3.Controls.Add(txtLog);

            // 右下 —— 主按钮
            btnStart = NBtn("开始转换", 864, 630, 320, 44, true, null);
            btnStart.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            btnStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStart.Click += delegate { StartConvert(); };
            btnClose = NBtn("关闭", 708, 636, 140, 32, false, null);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { Close(); };

            // Called last because InitPreview subscribes to lv.SelectedIndexChanged and so needs
            // lv to exist already.
            InitPreview();
        }

        #region 实时预览 —— 列表右侧，选中一张图片就显示缩略图，方便核对方向和顺序

        private CardPanel cardPv;
        private PreviewBox pvBox;
        private System.Windows.Forms.Timer pvTimer;
        private Bitmap pvSrc;                            // 当前大图（克隆给面板，这里保留原图）
        /// <summary>
        /// Path that pvSrc was decoded from; UpdatePreview uses it as a cache key to avoid decoding
        /// the same file again.
        /// </summary>
        private string pvPath = "";

        private void InitPreview()
        {
            cardPv = new CardPanel();
            cardPv.Title = "效果预览";
            cardPv.Location = new Point(900, 100);
            cardPv.Size = new Size(284, 424);
            cardPv.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(cardPv);
            cardPv.BringToFront();
            pvBox = new PreviewBox();
            pvBox.Location = new Point(10, 32);
            pvBox.Size = new Size(264, 380);
            pvBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pvBox.Font = new Font(Font.FontFamily, 9f);
            pvBox.Caption = "选中文件后显示预览";
            pvBox.ZoomOnDoubleClick = true;
            pvBox.CaptionSuffix = "（双击看大图）";
            pvBox.Cursor = Cursors.Hand;
            cardPv.Controls.Add(pvBox);

            // 卡片下方一行说明：文档在转换前无法预览效果
            Label hint = new Label();
            hint.Location = new Point(900, 532);
            hint.Size = new Size(284, 40);
            hint.ForeColor = UI.Muted;
            hint.BackColor = UI.Bg;
            hint.Font = new Font(Font.FontFamily, 9f);
            hint.Text = "图片与 PDF 直接预览；Word / Excel / PPT 需转换后才能看到效果。";
            hint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(hint);

            pvTimer = new System.Windows.Forms.Timer();
            // A 240 ms delay; each PreviewLater call restarts the timer, so a burst of selection
            // changes leads to a single UpdatePreview.
            pvTimer.Interval = 240;
            pvTimer.Tick += delegate
            {
                // Stops first so the timer behaves as a one-shot and fires once per burst.
                pvTimer.Stop();
                UpdatePreview();
            };
            lv.SelectedIndexChanged += delegate { PreviewLater(); };
        }

        /// <summary>列表刷新 / 切换选中项后（去抖）更新右侧预览。</summary>
        private void PreviewLater()
        {
            // Guards calls made before InitPreview has created the timer.
            if (pvTimer == null) return;
            pvTimer.Stop();
            pvTimer.Start();
        }

        // —— 列表选取是 MultiSelect：取第一个选中行，否则取清单第一项 ——
        private string SelectedPath()
        {
            // Takes the first entry of SelectedItems. With nothing selected the preview falls back
            // to files[0], and an empty list yields "".
            if (lv != null && lv.SelectedItems.Count > 0)
            {
                int i = lv.SelectedItems[0].Index;
                if (i >= 0 && i < files.Count) return files[i];
            }
            return files.Count > 0 ? files[0] : "";
        }

        private static bool IsImagePath(string p)
        {
            // Checks the same seven extensions as IsImg, but with EndsWith on the whole
            // lower-cased path instead of Path.GetExtension.
            string x = p.ToLower();
            return x.EndsWith(".jpg") || x.EndsWith(".jpeg") || x.EndsWith(".png") ||
                   x.EndsWith(".bmp") || x.EndsWith(".gif") || x.EndsWith(".tif") || x.EndsWith(".tiff");
        }

        /// <summary>按选中文件刷新预览：图片直接解码；PDF 渲染首页；文档不会转换，只给提示。</summary>
        private void UpdatePreview()
        {
            if (pvBox == null) return;
            string p = SelectedPath();
            if (p == "")
            {
                if (pvSrc != null) { pvSrc.Dispose(); pvSrc = null; }
                pvPath = "";
                pvBox.Image = null;
                pvBox.Caption = "选中文件后显示预览";
                return;
            }
            try
            {
                // Decodes only when the selected path changed (compared case-insensitively) or
                // nothing is cached. Otherwise it reuses pvSrc and only hands out a new clone. For
                // documents pvSrc stays null, so this branch runs again on every tick.
                if (!string.Equals(p, pvPath, StringComparison.OrdinalIgnoreCase) || pvSrc == null)
                {
                    if (pvSrc != null) { pvSrc.Dispose(); pvSrc = null; }
                    pvPath = p;
                    string low = p.ToLower();
                    if (low.EndsWith(".pdf"))
                    {
                        string err = "";
                        // Renders page 0 within a 520×520 bound; err is not shown, and a null
                        // result falls through to the "convert first" caption below.
                        pvSrc = PdfThumb.Render(p, 0, 520, 520, out err);
                    }
                    else if (IsImagePath(p))
                    {
                        // Copies the decoded image into a new Bitmap and disposes the original
                        // immediately. GDI+ keeps a file opened by Image.FromFile locked while
                        // that Image lives, so this releases the source file.
                        using (Image img = Image.FromFile(p)) pvSrc = new Bitmap(img);
                    }
                }
                if (pvSrc == null) { pvBox.Image = null; pvBox.Caption = "Word / Excel / PPT 需转换后预览"; return; }
                // The panel receives its own clone while pvSrc stays owned here and is disposed on
                // the next path change or when the list becomes empty.
                pvBox.Image = (Bitmap)pvSrc.Clone();
                pvBox.Caption = Path.GetFileName(p);
            }
            catch (Exception ex)
            {
                // On any decode or render error the preview is cleared and the exception message
                // becomes the caption.
                pvBox.Image = null; pvBox.Caption = "预览失败：" + ex.Message;
            }
        }
        #endregion

        // 原生按钮 → 统一配色的自绘按钮
        private FlatBtn NBtn(string text, int x, int y, int w, int h, bool primary, Control parent)
        {
            FlatBtn b = new FlatBtn();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.Primary = primary;
            // The font is chosen by height: buttons 40 px or taller get 12 pt bold, which here
            // means only the 44 px start button.
            b.Font = h >= 40 ? new Font(Font.FontFamily, 12f, FontStyle.Bold) : new Font(Font.FontFamily, 9f);
            // The button takes its parent's background colour so its flat drawing blends into the
            // card behind it.
            if (parent != null) { b.BackColor = parent.BackColor; parent.Controls.Add(b); }
            else { b.BackColor = UI.Bg; Controls.Add(b); }
            return b;
        }

        // 表单字段名行统一成「灰色文字 + 统一字号」
        private Label NLabel(string text, int x, int y, int w, Control parent)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y);
            l.Size = new Size(w, 22);
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.ForeColor = UI.Muted;
            l.BackColor = UI.Card;
            l.Font = fBody;
            parent.Controls.Add(l);
            return l;
        }

        // 原生复选框 → 统一配色的自绘复选框
        private CheckBox NChk(string text, int x, int y, int w, Control parent, bool on)
        {
            CheckBox c = new FlatCheck();
            c.Text = text;
            c.Location = new Point(x, y);
            c.Size = new Size(w, 22);
            c.Checked = on;
            c.BackColor = UI.Card;
            c.ForeColor = UI.Text;
            c.Font = fBody;
            parent.Controls.Add(c);
            return c;
        }

        // ---------------- 清单 ----------------
        private void RefreshList()
        {
            // BeginUpdate/EndUpdate suspend redrawing while all rows are rebuilt. Every rebuild
            // resets the status column to "待转换", so adding, moving or removing items clears
            // results from an earlier run.
            lv.BeginUpdate();
            lv.Items.Clear();
            for (int i = 0; i < files.Count; i++)
            {
                ListViewItem it = new ListViewItem(new string[]
                {
                    (i + 1).ToString(), Path.GetFileName(files[i]),
                    IsImg(files[i]) ? "图片" : OfficeConv.KindText(files[i]), "待转换", files[i]
                });
                it.SubItems[3].ForeColor = UI.Muted;
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            UI.FitLastColumn(lv, 4, 160);
            lv.Invalidate();
            if (lblEmpty != null) lblEmpty.Visible = files.Count == 0;
            // Counts drive the summary: for a.jpg, b.docx and c.png, img=2 and doc=1, giving "共 3
            // 项（图片 2 · 文档 1）"; an all-image list reads "共 N 张图片".
            int img = 0, doc = 0;
            foreach (string f in files) { if (IsImg(f)) img++; else doc++; }
            lblSum.Text = files.Count == 0 ? "还没有添加文件"
                : (doc > 0 && img > 0 ? ("共 " + files.Count + " 项（图片 " + img + " · 文档 " + doc + "）")
                : (img > 0 ? ("共 " + img + " 张图片") : ("共 " + doc + " 个文档")));
            // Start is enabled only when idle and the list is not empty; the image layout options
            // are enabled only when at least one image is listed.
            btnStart.Enabled = !busy && files.Count > 0;
            cbPaper.Enabled = img > 0;
            cbPer.Enabled = img > 0;
            numImgMargin.Enabled = img > 0;
            numImgQ.Enabled = img > 0;
            chkExif.Enabled = img > 0;
            PreviewLater();                              // 顺序变了、清单变了 → 预览也跟着更新
        }

        // ---------------- 日志 ----------------
        private void LogLine(string s)
        {
            // Worker threads marshal to the UI thread. BeginInvoke does not block the conversion
            // loop. Once the form is closed mid-run, the line is dropped.
            if (this.InvokeRequired) { try { this.BeginInvoke(new MethodInvoker(delegate { LogLine(s); })); } catch (InvalidOperationException) { } return; }
            // The placeholder set in the constructor is detected by its prefix and cleared before
            // the first real line.
            if (txtLog.Text.StartsWith("（处理过程")) txtLog.Text = "";
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            // Newest lines go on top; each new line is stamped with the time.
            txtLog.Text = line + "\r\n" + txtLog.Text;
            // Keeps the first 4000 characters, so the oldest lines at the bottom are cut first.
            if (txtLog.Text.Length > 4000) txtLog.Text = txtLog.Text.Substring(0, 4000);
        }

        private void SetRowStatus(int i, string text, Color color)
        {
            // Worker calls are posted to the UI thread like LogLine; row i is the index in the
            // copy taken by StartConvert, which matches the ListView because no rebuild happens
            // while busy.
            if (this.InvokeRequired) { try { this.BeginInvoke(new MethodInvoker(delegate { SetRowStatus(i, text, color); })); } catch (InvalidOperationException) { } return; }
            // Silently ignores indexes outside the current rows.
            if (i < 0 || i >= lv.Items.Count) return;
            lv.Items[i].SubItems[3].Text = text;
            lv.Items[i].SubItems[3].ForeColor = color;
            lv.Invalidate();
        }

        // ---------------- 添加 / 编辑清单 ----------------
        private void AddFiles()
        {
            if (busy) return;
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "选择图片或 Word / Excel / PPT 文档（可多选）";
            ofd.Multiselect = true;
            // The first filter entry combines images and documents and is the one selected when
            // the dialog opens; the final entry lets any file be chosen, but AddOne still drops
            // unsupported types.
            ofd.Filter =
                "图片与 Office 文档|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;" +
                "*.doc;*.docx;*.docm;*.xls;*.xlsx;*.xlsm;*.ppt;*.pptx;*.pps;*.ppsx;*.rtf;*.csv;" +
                "*.wps;*.et;*.dps|" +
                "图片 (*.jpg;*.png;*.bmp;*.tif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|" +
                "Office 文档 (*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.rtf;*.csv)|" +
                "*.doc;*.docx;*.docm;*.xls;*.xlsx;*.xlsm;*.ppt;*.pptx;*.pps;*.ppsx;*.rtf;*.csv;" +
                "*.wps;*.et;*.dps|所有文件 (*.*)|*.*";
            if (ofd.ShowDialog(this) == DialogResult.OK) AddPaths(ofd.FileNames);
        }

        private void AddFolder()
        {
            if (busy) return;
            FolderBrowserDialog fd = new FolderBrowserDialog();
            fd.Description = "选择放图片 / 文档的文件夹（含子文件夹）";
            // Only the folder path is passed on; AddPaths and AddDir scan it and all of its
            // subfolders.
            if (fd.ShowDialog(this) == DialogResult.OK) AddPaths(new string[] { fd.SelectedPath });
        }

        /// <summary>统一入口（按钮 / 拖放 / 外部调用）：左侧文件列表与顶部按钮共用。</summary>
        public void AddPaths(string[] paths)
        {
            if (paths == null) return;
            int n = 0, cad = 0;
            foreach (string raw in paths)
            {
                if (raw == null) continue;
                // Normalizing to a full path makes relative inputs comparable, so the duplicate
                // check in AddOne sees the same absolute form.
                string p = Path.GetFullPath(raw);
                if (Directory.Exists(p)) n += AddDir(p);
                else if (File.Exists(p))
                {
                    string cx = Path.GetExtension(p).ToLowerInvariant();
                    // CAD files are counted here and reported once after the loop, both in the log
                    // and in a dialog.
                    if (cx == ".dwg" || cx == ".dxf") cad++;     // CAD 文件暂不支持，只计数、不加入清单
                    else n += AddOne(p);
                }
            }
            RefreshList();
            // n counts only new entries; duplicates and unsupported files add 0, so re-dropping
            // the same files logs nothing.
            if (n > 0) LogLine("已添加 " + n + " 项");
            if (cad > 0)
            {
                LogLine("跳过 " + cad + " 个 CAD 文件（dwg/dxf 暂不支持）");
                MessageBox.Show(this,
                    "跳过了 " + cad + " 个 CAD 文件（.dwg / .dxf）。\n\n本工具不支持直接转换 CAD 图纸，请先在 CAD 软件里："
                    + "\n  文件 → 打印 → 打印机选「DWG To PDF.pc3」→ 输出 PDF，"
                    + "\n再把生成的 PDF 拖进来打印或拼版即可。\n\n（AutoCAD、浩辰、中望等大多数 CAD 软件都自带这个虚拟打印机）",
                    "CAD 文件暂不支持", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Recurses depth-first: files of this folder first, then each subfolder. An exception,
        /// such as a denied folder, ends the scan of the current folder, but entries already added
        /// stay and their count is still returned.
        /// </summary>
        private int AddDir(string dir)
        {
            int n = 0;
            try
            {
                foreach (string f in Directory.GetFiles(dir))
                    if (OfficeConv.IsDoc(f) || IsImg(f)) n += AddOne(f);
                foreach (string d in Directory.GetDirectories(dir)) n += AddDir(d);
            }
            catch { }
            return n;
        }

        private int AddOne(string full)
        {
            // Linear, case-insensitive duplicate check; for example C:\A.JPG is rejected when
            // c:\a.jpg is already listed.
            foreach (string x in files)
                if (string.Equals(x, full, StringComparison.OrdinalIgnoreCase)) return 0;
            // Unsupported types are dropped silently even when picked or dropped directly; only
            // CAD files are reported.
            if (!OfficeConv.IsDoc(full) && !IsImg(full)) return 0;
            files.Add(full);
            return 1;
        }

        private void RemoveSelected()
        {
            if (busy) return;
            List<int> idx = new List<int>();
            foreach (ListViewItem it in lv.SelectedItems) idx.Add(it.Index);
            // Removes from the last collected index back to the first. When the selection is in
            // ascending row order, removing a later row never shifts an earlier one still waiting;
            // RefreshList then renumbers the rows.
            for (int i = idx.Count - 1; i >= 0; i--) if (idx[i] >= 0 && idx[i] < files.Count) files.RemoveAt(idx[i]);
            RefreshList();
        }

        private void MoveSelected(int delta)
        {
            if (busy) return;
            List<int> idx = new List<int>();
            foreach (ListViewItem it in lv.SelectedItems) idx.Add(it.Index);
            if (idx.Count == 0) return;
            // Sorting fixes the swap order. Moving up walks the indexes in ascending order: for
            // [A,B,C,D] with B and C selected, the swaps give [B,A,C,D] and then [B,C,A,D], so the
            // block moves up as a unit.
            idx.Sort();
            if (delta < 0)
            {
                // If the topmost selected row is already first, nothing moves, which keeps the
                // block's spacing intact.
                if (idx[0] == 0) return;
                foreach (int i in idx) { string t = files[i - 1]; files[i - 1] = files[i]; files[i] = t; }
            }
            else
            {
                // Moving down mirrors this: nothing moves when the last row is selected, otherwise
                // the swaps run from the highest index down so the block shifts by one.
                if (idx[idx.Count - 1] == files.Count - 1) return;
                for (int i = idx.Count - 1; i >= 0; i--)
                {
                    int j = idx[i];
                    string t = files[j + 1]; files[j + 1] = files[j]; files[j] = t;
                }
            }
            RefreshList();
        }

        private void OpenSelected()
        {
            if (lv.SelectedItems.Count == 0) return;
            int i = lv.SelectedItems[0].Index;
            if (i < 0 || i >= files.Count) return;
            // The path is quoted so names with spaces reach the shell as one argument; any failure
            // is shown in a message box.
            try { Process.Start("\"" + files[i] + "\""); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        }

        // ---------------- 转换 ----------------
        private static bool IsImg(string p)
        {
            // Matching is case-insensitive because the extension is lower-cased first.
            string x = Path.GetExtension(p).ToLower();
            return x == ".jpg" || x == ".jpeg" || x == ".png" || x == ".bmp" || x == ".gif" || x == ".tif" || x == ".tiff";
        }

        // 计算一份文档的目标 PDF 路径（同名则加 (1)(2)…）
        private static string TargetPath(string src, string outDir)
        {
            // An empty outDir means next to the source. If the output folder cannot be created,
            // the PDF falls back to the source folder.
            string dir = outDir == "" ? Path.GetDirectoryName(src) : outDir;
            if (!Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); } catch { dir = Path.GetDirectoryName(src); }
            }
            string baseName = Path.GetFileNameWithoutExtension(src);
            string target = Path.Combine(dir, baseName + ".pdf");
            // A source that is itself a .pdf in the target folder would otherwise be its own
            // target, so it gets the "-转" suffix.
            if (string.Equals(target, src, StringComparison.OrdinalIgnoreCase)) // 不覆盖源文件
                target = Path.Combine(dir, baseName + "-转.pdf");
            // Numbering goes back to the bare base name: with D:\a\report.pdf taken, report.docx
            // becomes report(1).pdf, then report(2).pdf, and so on. Existence is checked only at
            // call time, which the worker does right before each document.
            int n = 1;
            string t = target;
            while (File.Exists(t))
            {
                t = Path.Combine(dir, baseName + "(" + n + ").pdf");
                n++;
            }
            return t;
        }

        private void SetBusy(bool enable)
        {
            // The parameter means "enable controls", so busy is its inverse: SetBusy(false) starts
            // a run and SetBusy(true) ends it.
            busy = !enable;
            btnAdd.Enabled = enable;
            btnAddFolder.Enabled = enable;
            btnUp.Enabled = enable;
            btnDown.Enabled = enable;
            btnRemove.Enabled = enable;
            btnClear.Enabled = enable;
            btnBrowseOut.Enabled = enable;
            btnStart.Enabled = enable && files.Count > 0;
            txtOut.Enabled = enable;
            cbPaper.Enabled = enable;
            cbPer.Enabled = enable;
            numImgMargin.Enabled = enable;
            numImgQ.Enabled = enable;
            chkExif.Enabled = enable;
            // The wait cursor is shown for the whole form while a run is active.
            this.Cursor = enable ? Cursors.Default : Cursors.WaitCursor;
        }

        private void StartConvert()
        {
            if (busy) return;
            if (files.Count == 0) { MessageBox.Show(this, "请先添加图片或 Word / Excel / PPT 文档。", "提示"); return; }
            string outDir = txtOut.Text.Trim();
            // An empty field is allowed and means each output goes next to its source; a non-empty
            // folder must already exist.
            if (outDir != "" && !Directory.Exists(outDir))
            {
                MessageBox.Show(this, "输出目录不存在：\n" + outDir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool hasDoc = false;
            foreach (string f in files) if (!IsImg(f)) hasDoc = true;
            // When the list has documents and Summary reports no engine, the whole run stops here,
            // images included.
            if (hasDoc && OfficeConv.Summary().StartsWith("未检测到"))
            {
                MessageBox.Show(this, "清单里有 Word / Excel / PPT，但本机没检测到 Office 或 WPS，这些文档转不了。\n\n"
                    + "图片部分仍可转换；文档请安装 Office / WPS，或在对应软件里「另存为 PDF」。",
                    "缺少转换引擎", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The folder is saved only after validation, so an invalid path is never stored.
            AppSettings.Set("docout", outDir);

            // A refusal from Quota.Allow, which receives the item count, stops here before any
            // state changes; Take is called once per run, not per file.
            if (!Quota.Allow(this, "文件转 PDF", files.Count)) return;
            Quota.Take();
            SetBusy(false);
            LogLine("开始转换 " + files.Count + " 项 → " + (outDir == "" ? "各自源目录" : outDir));

            // The worker reads this copy rather than `files`, and its indexes double as ListView
            // row numbers for SetRowStatus.
            List<string> src = new List<string>(files);
            // 在 UI 线程把图片合成参数取出来，子线程里只拿结果 —— ComboBox / NumericUpDown 不应在非 UI 线程里读写
            string paperOpt = cbPaper.SelectedItem == null ? "A4 纵向" : cbPaper.SelectedItem.ToString();
            bool follow = paperOpt == "跟随图片尺寸";
            bool landscape = paperOpt == "A4 横向";
            // Maps the dropdown index to images per page: 1 gives 2, 2 gives 4, and anything else,
            // including 0, gives 1.
            int perPage = cbPer.SelectedIndex == 1 ? 2 : (cbPer.SelectedIndex == 2 ? 4 : 1);
            double marginMm = (double)numImgMargin.Value;
            int quality = (int)numImgQ.Value;
            bool exif = chkExif.Checked;
            Thread th = new Thread(delegate ()
            {
                List<string> outs = new List<string>();
                int ok = 0, fail = 0;

                // —— 图片：按清单顺序合成一个 PDF ——
                List<string> imgs = new List<string>();
                // All images, wherever they sit in the list, are collected in list order into one
                // merged PDF; documents are handled afterwards.
                foreach (string f in src) if (IsImg(f)) imgs.Add(f);
                if (imgs.Count > 0)
                {
                    // The merged PDF goes to outDir or, when that is empty, to the first image's
                    // folder; the timestamp is to the second, giving a new name on each run.
                    string imgDir = outDir == "" ? Path.GetDirectoryName(imgs[0]) : outDir;
                    if (!Directory.Exists(imgDir)) { try { Directory.CreateDirectory(imgDir); } catch { imgDir = Path.GetDirectoryName(imgs[0]); } }
                    string imgTarget = Path.Combine(imgDir, "图片合成-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
                    // Every image row gets the same status because they share a single output and
                    // a single success or failure.
                    for (int i = 0; i < src.Count; i++) if (IsImg(src[i])) SetRowStatus(i, "合成中…", Color.FromArgb(180, 120, 20));
                    int pgs = 0; string err = "";
                    bool okP = false;
                    // Build reports success, the page count and a message. An exception is turned
                    // into a failure with its message, so the document loop below still runs.
                    try { okP = ImagePdf.Build(imgs, follow, landscape, perPage, marginMm, quality, exif, imgTarget, out pgs, out err); }
                    catch (Exception ex) { okP = false; err = ex.Message; }
                    for (int i = 0; i < src.Count; i++) if (IsImg(src[i]))
                        SetRowStatus(i, okP ? "已合成进 PDF" : "失败：" + err, okP ? UI.Green : UI.Red);
                    // The whole image group counts as one success or failure in the totals. A
                    // non-empty err on success is logged as a hint rather than an error.
                    if (okP) { ok++; outs.Add(imgTarget); LogLine("图片 " + imgs.Count + " 张 → " + pgs + " 页：" + Path.GetFileName(imgTarget)); if (err != "") LogLine("提示：" + err); }
                    else { fail++; LogLine("图片合成失败：" + err); }
                }

                // —— Word / Excel / PPT：调本机 Office / WPS 逐份导出 ——
                // 失败时稍等后重试一次
                for (int i = 0; i < src.Count; i++)
                {
                    string f = src[i];
                    if (IsImg(f)) continue;
                    SetRowStatus(i, "转换中…", Color.FromArgb(180, 120, 20));
                    // The target is chosen once before the attempts, so the retry writes to the
                    // same path.
                    string target = TargetPath(f, outDir), rerr = "";
                    bool ok1 = false;
                    // At most two attempts; the loop ends as soon as one succeeds, and rerr keeps
                    // the last error message for the status column.
                    for (int attempt = 0; attempt < 2 && !ok1; attempt++)
                    {
                        try { ok1 = OfficeConv.Convert(f, target, out rerr); }
                        catch (Exception ex) { ok1 = false; rerr = ex.Message; }
                        // Waits 500 ms after each failed attempt before the loop checks again.
                        if (!ok1) Thread.Sleep(500);
                    }
                    if (ok1)
                    {
                        ok++; outs.Add(target);
                        SetRowStatus(i, "已生成 PDF", UI.Green);
                        LogLine("成功 " + Path.GetFileName(f) + " → " + Path.GetFileName(target));
                    }
                    else { fail++; SetRowStatus(i, "失败：" + rerr, UI.Red); LogLine("失败 " + Path.GetFileName(f) + "：" + rerr); }
                }

                // FinishConvert runs on the UI thread through BeginInvoke, because it touches
                // controls; a form closed mid-run gets none.
                try { this.BeginInvoke(new MethodInvoker(delegate { FinishConvert(ok, fail, outs); })); } catch (InvalidOperationException) { }
            });
            // Runs the worker in a single-threaded COM apartment; IsBackground means an unfinished
            // run does not keep the process alive once the foreground threads end.
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
        }

        private void FinishConvert(int ok, int fail, List<string> outs)
        {
            // Restores the controls first, so they are usable again whether or not the form then
            // closes.
            SetBusy(true);
            LogLine("转换结束：成功 " + ok + "，失败 " + fail);
            string msg = "转换完成：成功 " + ok + " 项" + (fail > 0 ? "，失败 " + fail + " 项" : "") + "。";
            // The batch prompt appears only when the option is checked and at least one PDF was
            // produced; otherwise a plain summary is shown.
            if (chkToBatch.Checked && outs.Count > 0)
            {
                DialogResult r = MessageBox.Show(this, msg + "\n\n要继续进入「批量打印」窗口吗？", "转换完成",
                                                 MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                {
                    // Publishing ToBatch before Close lets the host read the paths once the dialog
                    // returns; the early return also skips opening the output folder.
                    ToBatch = outs.ToArray();
                    Close();
                    return;
                }
            }
            else
            {
                MessageBox.Show(this, msg + (fail > 0 ? "\n失败的项可在清单「状态」列看到原因。" : ""), "转换完成",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Opens only the folder of the first output. When outputs went to several source
            // folders, the others are not opened, and any launch error is ignored.
            if (chkOpenDir.Checked && outs.Count > 0)
                try { Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(outs[0]) + "\""); } catch { }
        }
    }
}
