/*
 * Keeps an ordered list of PDF paths and runs one of six operations on it through PdfOps: merge,
 * split, extract pages, delete pages, rotate, or add an open password. Any of the first five can
 * be followed by a watermark and page-number pass. Every add, remove and reorder edits the private
 * files list, and RefreshList then rebuilds the ListView from it. Changes to the selection or the
 * stamp settings restart a short timer, and its tick redraws the first-page preview. StartFlow
 * validates the input, copies the settings into locals, locks the form and runs the work on a
 * background thread that posts its log lines and a final Finish call back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    /// <summary>
    /// PDF 工具：合并 / 拆分 / 提取指定页 / 删页 / 旋转 / 加密 / 加水印 / 页码。
    /// 做完的文件可以直接「交」给批量打印窗口，省得跳来跳去。
    /// </summary>
    public class PdfToolsForm : Form
    {
        /// <summary>
        /// Each row's index in lv equals the file's index in files, because RefreshList rebuilds
        /// every item in list order; SelectedPath, RemoveSelected, MoveSelected and the
        /// double-click handler all rely on that.
        /// </summary>
        private ListView lv;
        /// <summary>
        /// lblHint is rewritten by SyncMode for the current mode, and lblEmpty is made visible by
        /// RefreshList only while files is empty.
        /// </summary>
        private Label lblSum, lblHint, lblEmpty;

        /// <summary>
        /// cbMode.SelectedIndex selects the operation: 0 merge, 1 split, 2 extract, 3 delete pages,
        /// 4 rotate, 5 password. SyncMode, cmdText, RefreshList and StartFlow all branch on these
        /// numbers, so reordering its Items means changing every one of them.
        /// </summary>
        private ComboBox cbMode, cbColor, cbPos, cbRotate;
        /// <summary>
        /// txtPages and txtPwd sit at the same spot as cbRotate, and SyncMode keeps at most one of
        /// the three visible; in split mode none of them shows.
        /// </summary>
        private TextBox txtPages, txtMark, txtOut, txtLog, txtPwd;
        /// <summary>
        /// The controls themselves hold the ranges: chunk 1–500, mark size 10–120, alpha 5–60,
        /// angle 0–90, start number 0–99999, number size 7–20. StartFlow and UpdatePreview cast the
        /// values without further checks.
        /// </summary>
        private NumericUpDown numChunk, numMarkSize, numAlpha, numAngle, numNoStart, numNoSize;
        /// <summary>
        /// chkToBatch and chkOpenOut are read only in Finish, after the work is done.
        /// </summary>
        private CheckBox chkMark, chkPage, chkToBatch, chkOpenOut;
        /// <summary>
        /// Its text is switched by SyncMode between range, rotation angle and password.
        /// </summary>
        private Label lblRow1;
        private FlatBtn btnAdd, btnAddFolder, btnUp, btnDown, btnRemove, btnClear, btnStart, btnBrowse, btnClose;

        /// <summary>
        /// These fonts are created once in the constructor and shared by the labels, checkboxes,
        /// list and header painting.
        /// </summary>
        private Font fTitle, fSub, fBody;
        /// <summary>
        /// True from SetBusy(false) in StartFlow until SetBusy(true) in Finish; the add, remove,
        /// move and start handlers return early while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Stays null unless the user answers Yes to the prompt in Finish. It then holds the output
        /// paths and the form closes, so it is read only after the form has closed.
        /// </summary>
        public string[] ToBatch; // 处理完，想继续去批量打印

        /// <summary>
        /// The order matters: the fonts must exist before BuildUi, because NLabel, NChk and the
        /// list use fBody. BuildUi must create lv, cbMode, lblSum and btnStart before RefreshList
        /// reads them.
        /// </summary>
        public PdfToolsForm()
        {
            Text = UI.AppTitle("PDF 工具");
            Font = new Font(MainForm.UiFontFamily(), 9F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Dpi scaling with a 96 DPI base means every hard-coded coordinate below is in 96-DPI
            // units and is scaled up on higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1200, 640);          // 右侧留 284 宽的预览栏
            MinimumSize = new Size(1080, 680);
            BackColor = UI.Bg;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            fTitle = new Font(Font.FontFamily, 14F, FontStyle.Bold);
            fSub = new Font(Font.FontFamily, 9F);
            fBody = new Font(Font.FontFamily, 9F);

            BuildUi();
            UI.Modernize(this);
            RefreshList();
            // LogLine detects this placeholder by its leading text "（处理过程" and clears it before
            // the first real line, so a change to the placeholder must keep that prefix.
            txtLog.Text = "（处理过程的提示会显示在这里）";
        }

        #region 界面搭建

        /// <summary>
        /// Selects a mode and applies it, then raises btnStart and btnClose by 22 pixels. It also
        /// switches three combos to the editable DropDown style, with the chosen item copied into
        /// Text. Each call raises the buttons another 22 pixels. Every combo step has its own try,
        /// so one failing doesn't stop the others, and the outer catch swallows anything else.
        /// </summary>
        public void PrepareShot(int mode)
        {
            try
            {
                // An out-of-range mode falls back to merge; with six items, a request for 7 or -1
                // selects index 0.
                if (mode < 0 || mode >= cbMode.Items.Count) mode = 0;
                cbMode.SelectedIndex = mode;
                SyncMode();
                // Pumping messages here lets the visibility and text changes from SyncMode take
                // effect before the layout is adjusted.
                Application.DoEvents();
                if (btnStart != null) btnStart.Top -= 22;
                if (btnClose != null) btnClose.Top -= 22;
                try
                {
                    // After the style switch, Text is set from the selected item so that the edit
                    // box shows the current choice.
                    cbMode.DropDownStyle = ComboBoxStyle.DropDown;
                    if (cbMode.SelectedIndex >= 0) cbMode.Text = cbMode.GetItemText(cbMode.SelectedItem);
                }
                catch { }
                try
                {
                    cbColor.DropDownStyle = ComboBoxStyle.DropDown;
                    if (cbColor.SelectedIndex >= 0) cbColor.Text = cbColor.GetItemText(cbColor.SelectedItem);
                }
                catch { }
                try
                {
                    cbPos.DropDownStyle = ComboBoxStyle.DropDown;
                    if (cbPos.SelectedIndex >= 0) cbPos.Text = cbPos.GetItemText(cbPos.SelectedItem);
                }
                catch { }
                Application.DoEvents();
            }
            catch { }
        }

        /// <summary>
        /// Lays out every control at fixed 96-DPI coordinates: header, button row, file list card,
        /// settings card, log card, bottom buttons, and then the preview column via InitPreview.
        /// </summary>
        private void BuildUi()
        {
            #region 顶部品牌条（与主界面同款）
            Panel header = new Panel();
            header.Location = new Point(0, 0);
            header.Size = new Size(ClientSize.Width, 58);
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The gradient is rebuilt from the header's current size on every paint, so it follows
            // the right anchor when the window is widened.
            header.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                Rectangle r = new Rectangle(0, 0, header.Width, header.Height);
                using (System.Drawing.Drawing2D.LinearGradientBrush lb = new System.Drawing.Drawing2D.LinearGradientBrush(r,
                    UI.Header1, UI.Header2, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                    g.FillRectangle(lb, r);
                UI.Txt(g, "PDF 工具", fTitle, 18, 8, Color.White);
                UI.Txt(g, "合并 · 拆分 · 提取 · 删页 · 旋转 · 加密 · 水印 · 页码", fSub, 18, 33, Color.FromArgb(215, 233, 255));
            };
            Controls.Add(header);
            #endregion

            #region 按钮行
            // Each of these handlers calls a method that checks busy itself. Clear edits files
            // directly, but SetBusy disables btnClear while work is running.
            btnAdd = NBtn("添加 PDF", 16, 62, 100, 30, false, null); btnAdd.Click += delegate { AddFiles(); };
            btnAddFolder = NBtn("添加文件夹", 122, 62, 108, 30, false, null); btnAddFolder.Click += delegate { AddFolder(); };
            btnUp = NBtn("上移", 238, 62, 62, 30, false, null); btnUp.Click += delegate { MoveSelected(-1); };
            btnDown = NBtn("下移", 306, 62, 62, 30, false, null); btnDown.Click += delegate { MoveSelected(1); };
            btnRemove = NBtn("移除", 374, 62, 70, 30, false, null); btnRemove.Click += delegate { RemoveSelected(); };
            // Clearing goes through RefreshList so that the count, the empty label and the start
            // button's enabled state follow.
            btnClear = NBtn("清空", 450, 62, 70, 30, false, null); btnClear.Click += delegate { files.Clear(); RefreshList(); };
            lblSum = new Label();
            lblSum.Location = new Point(540, 66);
            lblSum.Size = new Size(340, 22);
            lblSum.TextAlign = ContentAlignment.MiddleRight;
            lblSum.ForeColor = UI.Muted;
            lblSum.BackColor = UI.Bg;
            lblSum.Font = fBody;
            lblSum.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(lblSum);
            #endregion

            #region 文件清单
            CardPanel listCard = new CardPanel();
            listCard.Title = "文件清单（顺序＝合并顺序）";
            listCard.Location = new Point(16, 100);
            listCard.Size = new Size(868, 150);
            listCard.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(listCard);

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
            lv.Size = new Size(848, 104);
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lv.Columns.Add("序号", 50, HorizontalAlignment.Right);
            lv.Columns.Add("文件名", 300, HorizontalAlignment.Left);
            lv.Columns.Add("页数", 60, HorizontalAlignment.Right);
            // This column starts at width 0, and RefreshList fills it only in merge mode.
            lv.Columns.Add("票面尺寸", 0, HorizontalAlignment.Left);
            lv.Columns.Add("完整路径", 410, HorizontalAlignment.Left);
            lv.DrawColumnHeader += LvHeader;
            lv.DrawItem += LvItem;
            lv.DrawSubItem += LvSub;
            // Column 4 is the full-path column; the same FitLastColumn call follows every
            // RefreshList.
            lv.Resize += delegate { UI.FitLastColumn(lv, 4, 160); };
            lv.AllowDrop = true;
            // Only file drops set the Copy effect; anything else leaves the effect at None, and
            // Windows refuses the drop.
            lv.DragEnter += delegate (object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Dropped items may be folders or non-PDF files; AddPaths expands the folders and
            // AddOne filters and deduplicates.
            lv.DragDrop += delegate (object s, DragEventArgs e) { string[] p = (string[])e.Data.GetData(DataFormats.FileDrop); AddPaths(p); };
            // Opens the first selected file with its associated program. The path is quoted for
            // names with spaces, and any error is ignored.
            lv.DoubleClick += delegate
            {
                if (lv.SelectedItems.Count == 0) return;
                int i = lv.SelectedItems[0].Index;
                if (i >= 0 && i < files.Count)
                    try { System.Diagnostics.Process.Start("\"" + files[i] + "\""); } catch { }
            };
            listCard.Controls.Add(lv);
            listCard.BringToFront();

            lblEmpty = UI.EmptyLabel(listCard, lv, "把 PDF 拖进来，或点击上方「添加文件」「添加文件夹」");
            #endregion

            #region 设置卡片
            CardPanel cset = new CardPanel();
            cset.Title = "处理设置";
            cset.Location = new Point(16, 262);
            cset.Size = new Size(868, 232);
            cset.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(cset);
            cset.BringToFront();

            NLabel("操作", 14, 38, 44, cset);
            cbMode = new FlatCombo();
            cbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cbMode.Location = new Point(78, 36);
            cbMode.Size = new Size(196, 25);
            cbMode.Font = fBody;
            cbMode.Items.AddRange(new object[] { "合并成一个 PDF", "拆分成多个 PDF", "提取指定页", "删除指定页", "旋转页面（转正扫描件）", "加密（加打开密码）" });
            // The index is set before the handler is attached, so SyncMode doesn't run yet, while
            // lblHint, lblRow1 and btnStart are still missing. It runs once at the end of BuildUi.
            cbMode.SelectedIndex = 0;
            cbMode.SelectedIndexChanged += delegate { SyncMode(); };
            cset.Controls.Add(cbMode);

            lblHint = new Label();
            lblHint.Location = new Point(288, 38);
            lblHint.Size = new Size(566, 22);
            lblHint.ForeColor = Color.FromArgb(58, 110, 180);
            lblHint.BackColor = UI.Card;
            lblHint.Font = new Font(Font.FontFamily, 9F);
            cset.Controls.Add(lblHint);

            // The returned label is kept because SyncMode relabels this row per mode.
            lblRow1 = NLabel("页码范围", 14, 72, 62, cset);
            txtPages = new TextBox();
            txtPages.BorderStyle = BorderStyle.FixedSingle;
            txtPages.Location = new Point(78, 70);
            txtPages.Size = new Size(196, 25);
            txtPages.Font = fBody;
            cset.Controls.Add(txtPages);

            // 旋转角度 / 打开密码 同一位置，按操作切换显示
            cbRotate = new FlatCombo();
            cbRotate.DropDownStyle = ComboBoxStyle.DropDownList;
            cbRotate.Location = new Point(78, 70);
            cbRotate.Size = new Size(196, 25);
            cbRotate.Font = fBody;
            cbRotate.Items.AddRange(new object[] { "顺时针 90°", "顺时针 180°", "顺时针 270°" });
            cbRotate.SelectedIndex = 0;
            cbRotate.Visible = false;
            cset.Controls.Add(cbRotate);

            txtPwd = new TextBox();
            txtPwd.BorderStyle = BorderStyle.FixedSingle;
            txtPwd.Location = new Point(78, 70);
            txtPwd.Size = new Size(196, 25);
            txtPwd.Font = fBody;
            txtPwd.PasswordChar = '●';
            txtPwd.Visible = false;
            cset.Controls.Add(txtPwd);

            NLabel("每份页数", 288, 72, 62, cset);
            numChunk = new FlatNum();
            // Pages per output file in split mode; SyncMode enables it only for mode 1.
            numChunk.Minimum = 1; numChunk.Maximum = 500; numChunk.Value = 1;
            numChunk.Location = new Point(356, 70);
            numChunk.Size = new Size(60, 25);
            numChunk.Font = fBody;
            cset.Controls.Add(numChunk);

            Label gtip = new Label();
            gtip.Text = "填页码如 1-3,5（留空＝全部）；拆分按「每份页数」切";
            gtip.Location = new Point(430, 72);
            gtip.Size = new Size(424, 22);
            gtip.ForeColor = UI.Muted;
            gtip.BackColor = UI.Card;
            gtip.Font = new Font(Font.FontFamily, 9F);
            cset.Controls.Add(gtip);

            // ---------- 第二行：水印参数 ----------
            chkMark = NChk("加水印", 14, 106, 80, cset, false);
            // InitPreview attaches a second handler to this event that schedules a preview
            // refresh.
            chkMark.CheckedChanged += delegate { SyncMode(); };
            txtMark = new TextBox();
            txtMark.BorderStyle = BorderStyle.FixedSingle;
            txtMark.Location = new Point(98, 105);
            txtMark.Size = new Size(180, 25);
            txtMark.Font = fBody;
            // StartFlow stamps a watermark only when the trimmed text is non-empty, so clearing
            // this box with the box ticked produces no watermark.
            txtMark.Text = "内部资料";
            cset.Controls.Add(txtMark);
            NLabel("字号", 288, 107, 34, cset);
            numMarkSize = new FlatNum();
            numMarkSize.Minimum = 10; numMarkSize.Maximum = 120; numMarkSize.Value = 44;
            numMarkSize.Location = new Point(322, 105);
            numMarkSize.Size = new Size(56, 25);
            numMarkSize.Font = fBody;
            cset.Controls.Add(numMarkSize);
            NLabel("颜色", 388, 107, 34, cset);
            cbColor = new FlatCombo();
            cbColor.DropDownStyle = ComboBoxStyle.DropDownList;
            cbColor.Location = new Point(422, 105);
            cbColor.Size = new Size(66, 25);
            cbColor.Font = fBody;
            cbColor.Items.AddRange(new object[] { "灰", "红", "蓝", "绿", "黑" });
            cbColor.SelectedIndex = 0;
            cset.Controls.Add(cbColor);
            NLabel("倾斜", 498, 107, 34, cset);
            numAngle = new FlatNum();
            numAngle.Minimum = 0; numAngle.Maximum = 90; numAngle.Value = 45;
            numAngle.Location = new Point(532, 105);
            numAngle.Size = new Size(52, 25);
            numAngle.Font = fBody;
            cset.Controls.Add(numAngle);
            NLabel("透明度%", 594, 107, 56, cset);
            numAlpha = new FlatNum();
            numAlpha.Minimum = 5; numAlpha.Maximum = 60; numAlpha.Value = 16;
            numAlpha.Location = new Point(650, 105);
            numAlpha.Size = new Size(52, 25);
            numAlpha.Font = fBody;
            cset.Controls.Add(numAlpha);

            // ---------- 第三行：页码参数 ----------
            chkPage = NChk("加页码（第 X 页 / 共 Y 页）", 14, 138, 220, cset, false);
            chkPage.CheckedChanged += delegate { SyncMode(); };
            NLabel("位置", 244, 139, 34, cset);
            cbPos = new FlatCombo();
            cbPos.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPos.Location = new Point(278, 137);
            cbPos.Size = new Size(110, 25);
            cbPos.Font = fBody;
            cbPos.Items.AddRange(new object[] { "底部居中", "底部靠右", "顶部居中" });
            cbPos.SelectedIndex = 0;
            cset.Controls.Add(cbPos);
            NLabel("起始页码", 398, 139, 62, cset);
            numNoStart = new FlatNum();
            numNoStart.Minimum = 0; numNoStart.Maximum = 99999; numNoStart.Value = 1;
            numNoStart.Location = new Point(462, 137);
            numNoStart.Size = new Size(56, 25);
            numNoStart.Font = fBody;
            cset.Controls.Add(numNoStart);
            NLabel("字号", 528, 139, 34, cset);
            numNoSize = new FlatNum();
            numNoSize.Minimum = 7; numNoSize.Maximum = 20; numNoSize.Value = 9;
            numNoSize.Location = new Point(562, 137);
            numNoSize.Size = new Size(52, 25);
            numNoSize.Font = fBody;
            cset.Controls.Add(numNoSize);

            // ---------- 下面两行：输出目录 + 完成后 ----------
            NLabel("输出目录", 14, 172, 62, cset);
            txtOut = new TextBox();
            txtOut.BorderStyle = BorderStyle.FixedSingle;
            txtOut.Location = new Point(78, 170);
            txtOut.Size = new Size(520, 25);
            txtOut.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtOut.Font = fBody;
            // The last output folder is restored from the "pdftoolout" setting. StartFlow writes
            // the trimmed text back, so an empty folder stays empty and falls back to the first
            // file's folder on each run.
            txtOut.Text = AppSettings.Get("pdftoolout", "");
            cset.Controls.Add(txtOut);
            btnBrowse = NBtn("浏览", 606, 168, 70, 26, false, cset);
            btnBrowse.Click += delegate
            {
                FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.Description = "输出到哪个文件夹？";
                // Preselects the current folder only when it still exists.
                if (txtOut.Text.Trim() != "" && Directory.Exists(txtOut.Text.Trim())) dlg.SelectedPath = txtOut.Text.Trim();
                if (dlg.ShowDialog(this) == DialogResult.OK) txtOut.Text = dlg.SelectedPath;
            };
            Label otip = new Label();
            otip.Text = "（留空＝首个文件目录）";
            otip.Location = new Point(682, 172);
            otip.Size = new Size(172, 22);
            otip.ForeColor = UI.Muted;
            otip.BackColor = UI.Card;
            otip.Font = new Font(Font.FontFamily, 9F);
            cset.Controls.Add(otip);

            chkToBatch = NChk("完成后直接进「批量打印」", 14, 204, 250, cset, false);
            chkOpenOut = NChk("完成后打开输出目录", 280, 204, 200, cset, false);
            #endregion

            #region 日志卡片
            CardPanel clog = new CardPanel();
            clog.Location = new Point(16, 492);
            clog.Size = new Size(868, 64);
            clog.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(clog);
            clog.BringToFront();

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BorderStyle = BorderStyle.None;
            txtLog.BackColor = UI.Card;
            txtLog.ForeColor = Color.FromArgb(90, 100, 115);
            txtLog.Font = new Font("Consolas", 9F);
            txtLog.Location = new Point(12, 10);
            txtLog.Size = new Size(844, 40);
            txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            clog.Controls.Add(txtLog);
            #endregion

            #region 底部按钮
            // Must be created before the SyncMode and RefreshList calls that set its Text and
            // Enabled.
            btnStart = NBtn("开始处理", 864, 578, 320, 44, true, null);
            btnStart.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            btnStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStart.Click += delegate { StartFlow(); };

            btnClose = NBtn("关闭", 708, 584, 140, 32, false, null);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { Close(); };
            #endregion

            // InitPreview subscribes to the stamp controls' events, so it must come after they
            // exist. SyncMode runs last because it reads and toggles nearly every control.
            InitPreview();
            SyncMode();
        }

        #endregion

        /// <summary>
        /// Builds the preview card on the right edge and wires every setting that affects the
        /// stamped sample to PreviewLater.
        /// </summary>
        private void InitPreview()
        {
            cardPv = new CardPanel();
            cardPv.Title = "效果预览";
            cardPv.Location = new Point(900, 100);
            cardPv.Size = new Size(284, 392);
            cardPv.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(cardPv);
            cardPv.BringToFront();

            pvBox = new PreviewBox();
            pvBox.Location = new Point(10, 32);
            pvBox.Size = new Size(264, 348);
            pvBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pvBox.Font = new Font(Font.FontFamily, 9F);
            pvBox.Caption = "添加 PDF 后显示首页";
            pvBox.ZoomOnDoubleClick = true;
            pvBox.CaptionSuffix = "（双击看大图）";
            pvBox.Cursor = Cursors.Hand;
            cardPv.Controls.Add(pvBox);

            Label pvTip = new Label();
            pvTip.Location = new Point(900, 498);
            pvTip.Size = new Size(284, 40);
            pvTip.ForeColor = UI.Muted;
            pvTip.BackColor = UI.Bg;
            pvTip.Font = new Font(Font.FontFamily, 9F);
            pvTip.Text = "预览选中文件的首页，水印与页码为示意效果；实际输出以生成的文件为准。";
            pvTip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(pvTip);

            pvTimer = new System.Windows.Forms.Timer();
            // The timer is a 240 ms debounce. Each change restarts it, and the tick stops it
            // before rendering, so typing five characters quickly produces a single UpdatePreview
            // after the last one.
            pvTimer.Interval = 240;
            pvTimer.Tick += delegate { pvTimer.Stop(); UpdatePreview(); };

            // Selecting a different row changes which file SelectedPath returns.
            lv.SelectedIndexChanged += delegate { PreviewLater(); };
            chkMark.CheckedChanged += delegate { PreviewLater(); };
            chkPage.CheckedChanged += delegate { PreviewLater(); };
            txtMark.TextChanged += delegate { PreviewLater(); };
            cbColor.SelectedIndexChanged += delegate { PreviewLater(); };
            cbPos.SelectedIndexChanged += delegate { PreviewLater(); };
            numMarkSize.ValueChanged += delegate { PreviewLater(); };
            numAlpha.ValueChanged += delegate { PreviewLater(); };
            numAngle.ValueChanged += delegate { PreviewLater(); };
            numNoSize.ValueChanged += delegate { PreviewLater(); };
            numNoStart.ValueChanged += delegate { PreviewLater(); };
        }

        /// <summary>
        /// Restarting the timer pushes the render back; the null check covers any call made before
        /// InitPreview has created the timer.
        /// </summary>
        private void PreviewLater()
        {
            if (pvTimer == null) return;
            pvTimer.Stop();
            pvTimer.Start();
        }

        /// <summary>
        /// Returns the first selected file. With nothing selected it returns the first file in the
        /// list, and with an empty list it returns "".
        /// </summary>
        private string SelectedPath()
        {
            if (lv != null && lv.SelectedItems.Count > 0)
            {
                int i = lv.SelectedItems[0].Index;
                if (i >= 0 && i < files.Count) return files[i];
            }
            if (files.Count > 0) return files[0];
            return "";
        }

        /// <summary>
        /// Renders the chosen file's first page only when the path changes or no bitmap is cached.
        /// It then draws the current watermark and page-number settings onto a sample built from
        /// the cached page.
        /// </summary>
        private void UpdatePreview()
        {
            if (pvBox == null) return;
            string path = SelectedPath();
            if (path == "")
            {
                // With no files, the cached page bitmap is released and the preview goes back to
                // its placeholder caption.
                if (pvSrc != null) { pvSrc.Dispose(); pvSrc = null; }
                pvPath = "";
                pvBox.Image = null;
                pvBox.Caption = "添加 PDF 后显示首页";
                return;
            }

            try
            {
                // Paths are compared case-insensitively, as AddOne does when it rejects
                // duplicates.
                if (!string.Equals(path, pvPath, StringComparison.OrdinalIgnoreCase) || pvSrc == null)
                {
                    string err;
                    // Page index 0 is the first page; the old bitmap is disposed only after the
                    // new render returns.
                    Bitmap bmp = PdfThumb.Render(path, 0, 520, 520, out err);
                    if (pvSrc != null) pvSrc.Dispose();
                    pvSrc = bmp;
                    pvPath = path;
                }
                // A null render leaves pvSrc null, so the condition above retries the render on
                // the next update.
                if (pvSrc == null) { pvBox.Image = null; pvBox.Caption = "这一页读不出来"; return; }

                // When the watermark is off, empty text is passed. Null combo selections fall back
                // to the same defaults StartFlow uses.
                Bitmap show = PreviewUtil.SampleStamp(pvSrc,
                    chkMark.Checked ? txtMark.Text.Trim() : "",
                    (float)numMarkSize.Value,
                    PreviewUtil.MarkColorOf(cbColor.SelectedItem == null ? "灰" : cbColor.SelectedItem.ToString()),
                    (int)numAlpha.Value,
                    (int)numAngle.Value,
                    chkPage.Checked,
                    cbPos.SelectedItem == null ? "底部居中" : cbPos.SelectedItem.ToString(),
                    (float)numNoSize.Value,
                    (int)numNoStart.Value);
                pvBox.Image = show;
                pvBox.Caption = Path.GetFileName(path) + " · 第 1 页";
            }
            catch (Exception ex)
            {
                pvBox.Image = null;
                pvBox.Caption = "预览失败：" + ex.Message;
            }
        }

        /// <summary>按当前模式切换「范围 / 旋转角度 / 打开密码」这几个输入，并刷新文案。</summary>
        private void SyncMode()
        {
            int mode = cbMode.SelectedIndex;
            // Only merge, extract and delete read the page ranges; for merge, blank ranges mean
            // all pages.
            bool useRange = mode == 0 || mode == 2 || mode == 3;
            txtPages.Visible = useRange;
            txtPages.Enabled = useRange;
            numChunk.Enabled = (mode == 1);
            // Rotate shows the angle combo and password mode shows the password box, both in the
            // row's shared spot.
            bool mRotate = mode == 4, mProtect = mode == 5;
            cbRotate.Visible = mRotate;
            txtPwd.Visible = mProtect;
            lblRow1.Text = mRotate ? "旋转角度" : (mProtect ? "打开密码" : "页码范围");

            if (mode == 0) lblHint.Text = "所有文件按清单顺序拼成一个 PDF";
            else if (mode == 1) lblHint.Text = "每个文件按「每份页数」切开，生成多个 PDF";
            else if (mode == 2) lblHint.Text = "逐个文件提取指定页，各输出一份新 PDF（如 1-3,5）";
            else if (mode == 3) lblHint.Text = "逐个文件删除指定页，保留其余页（如 3,7-9 表示删掉这些页）";
            else if (mode == 4) lblHint.Text = "扫描件横躺或倒着时用，整份顺时针转过来再存";
            else lblHint.Text = "给 PDF 加打开密码（至少 4 位），打印和复制不受限";

            // Here only the checkboxes count; StartFlow also requires non-empty watermark text
            // before stamping.
            bool stamp = chkMark.Checked || chkPage.Checked;
            txtMark.Enabled = chkMark.Checked;
            numMarkSize.Enabled = chkMark.Checked;
            cbColor.Enabled = chkMark.Checked;
            numAngle.Enabled = chkMark.Checked;
            numAlpha.Enabled = chkMark.Checked;
            cbPos.Enabled = chkPage.Checked;
            numNoStart.Enabled = chkPage.Checked;
            numNoSize.Enabled = chkPage.Checked;
            btnStart.Text = cmdText(stamp);
            PreviewLater();
        }

        /// <summary>
        /// Builds the start button's text from the mode. Any index outside 0–4 gets the encrypt
        /// label, and the stamping suffix is left off in mode 5 because StartFlow skips stamping
        /// there.
        /// </summary>
        private string cmdText(bool stamp)
        {
            int mode = cbMode.SelectedIndex;
            string s = (mode == 4 ? "开始旋转" : mode == 3 ? "开始删页" : mode == 2 ? "开始提取" : mode == 1 ? "开始拆分" : mode == 0 ? "开始合并" : "开始加密");
            if (stamp && mode != 5) s += "（含水印 / 页码）";
            return s;
        }

        #region 通用小工具

        /// <summary>按钮：primary=主色蓝（只给开始处理用）。</summary>
        private FlatBtn NBtn(string text, int x, int y, int w, int h, bool primary, Control parent)
        {
            FlatBtn b = new FlatBtn();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, h);
            b.Primary = primary;
            // Buttons 40 pixels or taller get the bold 12pt font; here that is only btnStart.
            b.Font = h >= 40 ? new Font(Font.FontFamily, 12F, FontStyle.Bold) : new Font(Font.FontFamily, 9F);
            // A button takes its parent's background so that it blends into the card; with no
            // parent it goes on the form with the page background.
            if (parent != null) { b.BackColor = parent.BackColor; parent.Controls.Add(b); }
            else { b.BackColor = UI.Bg; Controls.Add(b); }
            return b;
        }

        private Label NLabel(string text, int x, int y, int w, Control parent)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y);
            l.Size = new Size(w, 22);
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.ForeColor = UI.Muted;
            // The card background assumes every label built here sits on a CardPanel.
            l.BackColor = UI.Card;
            l.Font = fBody;
            parent.Controls.Add(l);
            return l;
        }

        private CheckBox NChk(string text, int x, int y, int w, Control parent, bool on)
        {
            CheckBox c = new FlatCheck();
            c.Text = text;
            c.Location = new Point(x, y);
            c.Size = new Size(w, 22);
            c.Checked = on;
            c.BackColor = UI.Card;       // 控制卡片底上的选项，浅底
            c.ForeColor = UI.Text;
            c.Font = fBody;
            parent.Controls.Add(c);
            return c;
        }

        #endregion

        #region 列表（圆角行条）

        /// <summary>
        /// Paints the header cell background, draws a thin divider inset 6 pixels at the right
        /// edge, and draws the title in bold muted text.
        /// </summary>
        private void LvHeader(object s, DrawListViewColumnHeaderEventArgs e)
        {
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(247, 249, 252)))
                e.Graphics.FillRectangle(bb, e.Bounds);
            using (Pen pen = new Pen(Color.FromArgb(232, 237, 244)))
                e.Graphics.DrawLine(pen, e.Bounds.Right - 1, e.Bounds.Top + 6, e.Bounds.Right - 1, e.Bounds.Bottom - 6);
            using (Font f = new Font(Font.FontFamily, 9F, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(UI.Muted))
            using (StringFormat fmt = new StringFormat())
            {
                // Right-aligned columns (index and page count) keep right alignment in the custom
                // header.
                fmt.Alignment = e.Header.TextAlign == HorizontalAlignment.Right ? StringAlignment.Far : StringAlignment.Near;
                fmt.LineAlignment = StringAlignment.Center;
                // The text rectangle is inset 8 pixels on each side.
                e.Graphics.DrawString(e.Header.Text, f, tb, new RectangleF(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height), fmt);
            }
        }

        private void LvItem(object s, DrawListViewItemEventArgs e)
        {
            UI.DrawListRow(lv, e, fBody, 4);
        }

        /// <summary>
        /// Turning off default drawing for subitems leaves the row's look to what LvItem paints
        /// through UI.DrawListRow.
        /// </summary>
        private void LvSub(object s, DrawListViewSubItemEventArgs e)
        {
            e.DrawDefault = false;
        }

        #endregion

        #region 日志

        private void LogLine(string s)
        {
            // Calls from the worker thread are re-posted to the UI thread. Lines are prepended, so
            // the newest is on top. Once the window is closed mid-run, there is nothing to post to
            // and the line is dropped.
            if (InvokeRequired) { try { BeginInvoke((MethodInvoker)delegate { LogLine(s); }); } catch (InvalidOperationException) { } return; }
            // The placeholder is removed before the first real line, so it never mixes with log
            // output.
            if (txtLog.Text.StartsWith("（处理过程")) txtLog.Text = "";
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            // Prepending puts the newest line on top; for example "14:03:07  已添加 2 个 PDF" appears
            // above older lines.
            txtLog.Text = line + "\r\n" + txtLog.Text;
            // Truncating keeps the first 3000 characters; since new lines are prepended, the
            // oldest lines are cut.
            if (txtLog.Text.Length > 3000) txtLog.Text = txtLog.Text.Substring(0, 3000);
        }

        #endregion

        #region 添加 / 移除 / 排序

        /// <summary>
        /// Accepts files and folders, adds each new PDF once, refreshes the list and logs how many
        /// were added.
        /// </summary>
        public void AddPaths(string[] paths)
        {
            if (paths == null) return;
            int n = 0;
            foreach (string p0 in paths)
            {
                // A null array or null entries are skipped without error.
                if (p0 == null) continue;
                // Relative paths are made absolute, so duplicates are compared on full paths.
                string path = Path.GetFullPath(p0);
                if (Directory.Exists(path))
                {
                    // Only the folder's top level is searched. A three-letter extension pattern
                    // can also match longer extensions that begin with .pdf, and AddOne's EndsWith
                    // check drops those.
                    foreach (string f in Directory.GetFiles(path, "*.pdf"))
                        n += AddOne(f);
                }
                else if (File.Exists(path)) n += AddOne(path);
            }
            // The refresh runs even when nothing was added, which keeps the view in step with
            // files.
            RefreshList();
            if (n > 0) LogLine("已添加 " + n + " 个 PDF");
        }

        /// <summary>
        /// Returns 1 when the path was added and 0 when it was rejected, so that callers can count
        /// additions.
        /// </summary>
        private int AddOne(string full)
        {
            // The extension check ignores case: "A.PDF" passes and "a.txt" returns 0.
            if (!full.ToLower().EndsWith(".pdf")) return 0;
            // An existing entry that differs only in letter case counts as a duplicate.
            foreach (string f in files) if (string.Equals(f, full, StringComparison.OrdinalIgnoreCase)) return 0;
            files.Add(full);
            return 1;
        }

        private void AddFiles()
        {
            if (busy) return;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择 PDF（可多选）";
            dlg.Filter = "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*";
            dlg.Multiselect = true;
            if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(dlg.FileNames);
        }

        private void AddFolder()
        {
            if (busy) return;
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "选择放 PDF 的文件夹";
            if (dlg.ShowDialog(this) == DialogResult.OK) AddPaths(new string[] { dlg.SelectedPath });
        }

        /// <summary>
        /// Removes the selected entries from files by index and then rebuilds the list.
        /// </summary>
        private void RemoveSelected()
        {
            if (busy) return;
            List<int> idx = new List<int>();
            foreach (ListViewItem it in lv.SelectedItems) idx.Add(it.Index);
            // Walking backwards over ascending indices means each removal doesn't shift the
            // indices still to be removed.
            for (int i = idx.Count - 1; i >= 0; i--)
                if (idx[i] >= 0 && idx[i] < files.Count) files.RemoveAt(idx[i]);
            RefreshList();
        }

        /// <summary>
        /// Moves the selected block one slot up (delta -1) or down (delta 1) by swapping each
        /// selected entry with its neighbour. RefreshList rebuilds the items, so the selection is
        /// not carried over.
        /// </summary>
        private void MoveSelected(int delta)
        {
            if (busy) return;
            List<int> idx = new List<int>();
            foreach (ListViewItem it in lv.SelectedItems) idx.Add(it.Index);
            if (idx.Count == 0) return;
            idx.Sort();
            if (delta < 0)
            {
                // When the topmost selection is already first, nothing moves at all, so the block
                // keeps its shape.
                if (idx[0] == 0) return;
                // Ascending order matters: with 2 and 3 selected, entry 2 swaps to 1 and then
                // entry 3 swaps to 2, and the old entry 1 ends up at 3.
                foreach (int i in idx) { string t = files[i - 1]; files[i - 1] = files[i]; files[i] = t; }
            }
            else
            {
                // Likewise, nothing moves down when the last entry is selected.
                if (idx[idx.Count - 1] == files.Count - 1) return;
                // Going from the highest index down lets each entry move into a slot its neighbour
                // has not yet filled.
                for (int k = idx.Count - 1; k >= 0; k--)
                { int i = idx[k]; string t = files[i + 1]; files[i + 1] = files[i]; files[i] = t; }
            }
            RefreshList();
        }

        /// <summary>
        /// Rebuilds every row from files. For each file it reads the page count and, in merge mode,
        /// a sheet-size hint, and then updates the count label, the empty label, the start button
        /// and the preview.
        /// </summary>
        private void RefreshList()
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            for (int i = 0; i < files.Count; i++)
            {
                int pages = 0;
                // Each refresh re-reads every file's page count; a failure shows "?" in place of a
                // number.
                try { pages = PdfInfo.GetPageCount(files[i]); } catch { }
                string size = "";
                bool mixed = false;
                // 票面尺寸：合并模式时才显示
                if (cbMode.SelectedIndex == 0)
                {
                    // The hint is computed only when merge is the current mode; a mixed result
                    // appends a warning and turns that cell red.
                    size = PdfNup.SheetSizeHint(files[i], out mixed);
                    if (mixed) size += " ⚠ 整页A4";
                }
                ListViewItem it = new ListViewItem(new string[] { (i + 1).ToString(), Path.GetFileName(files[i]),
                    pages > 0 ? pages + " 页" : "?", size, files[i] });
                if (mixed) it.SubItems[3].ForeColor = Color.FromArgb(200, 60, 40);
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            UI.FitLastColumn(lv, 4, 160);
            lv.Invalidate();
            if (lblEmpty != null) lblEmpty.Visible = (files.Count == 0);
            lblSum.Text = files.Count == 0 ? "还没有添加 PDF" : "共 " + files.Count + " 个 PDF";
            // Start is enabled only with at least one file and no run in progress.
            btnStart.Enabled = !busy && files.Count > 0;
            PreviewLater();
        }

        #endregion

        #region 开始处理

        /// <summary>
        /// The parameter means "enable controls", so busy is its inverse. Stamp, range and chunk
        /// controls stay enabled, because StartFlow has already copied their values.
        /// </summary>
        private void SetBusy(bool enable)
        {
            busy = !enable;
            btnAdd.Enabled = enable;
            btnAddFolder.Enabled = enable;
            btnUp.Enabled = enable;
            btnDown.Enabled = enable;
            btnRemove.Enabled = enable;
            btnClear.Enabled = enable;
            // Even after a run, Start stays disabled when the list is empty.
            btnStart.Enabled = enable && files.Count > 0;
            txtOut.Enabled = enable;
            cbMode.Enabled = enable;
            cbRotate.Enabled = enable;
            txtPwd.Enabled = enable;
            Cursor = enable ? Cursors.Default : Cursors.WaitCursor;
        }

        /// <summary>
        /// Checks the input in order: files present, ranges for extract and delete, password
        /// length, output folder exists, quota. It then snapshots every setting and starts the
        /// worker thread.
        /// </summary>
        private void StartFlow()
        {
            if (busy) return;
            if (files.Count == 0)
            {
                MessageBox.Show(this, "请先添加 PDF。", "提示");
                return;
            }
            int mode = cbMode.SelectedIndex;
            // Extract and delete need explicit ranges; merge accepts a blank range as all pages.
            if ((mode == 2 || mode == 3) && txtPages.Text.Trim() == "")
            {
                MessageBox.Show(this, mode == 2 ? "请填写要提取的页码，例如 1-3,5。" : "请填写要删除的页码，例如 3,7-9。", "提示");
                return;
            }
            // The password is trimmed both here and where pwd is read below. Leading and trailing
            // spaces neither count toward the 4 characters nor become part of the password.
            if (mode == 5 && txtPwd.Text.Trim().Length < 4)
            { MessageBox.Show(this, "请给 PDF 设一个至少 4 位的打开密码。", "提示"); return; }

            string outDir = txtOut.Text.Trim();
            // A blank output folder means the first listed file's folder, worked out fresh on each
            // run.
            if (outDir == "") outDir = Path.GetDirectoryName(files[0]);
            if (!Directory.Exists(outDir))
            {
                MessageBox.Show(this, "输出目录不存在：\n" + outDir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            AppSettings.Set("pdftoolout", txtOut.Text.Trim());

            // When Quota.Allow refuses, nothing has been locked yet, so the form stays usable;
            // Take is called once per run whatever the file count.
            if (!Quota.Allow(this, "PDF 工具", files.Count)) return;
            Quota.Take();

            StampOptions so = new StampOptions();
            so.Mark = chkMark.Checked;
            so.MarkText = txtMark.Text.Trim();
            so.MarkSize = (double)numMarkSize.Value;
            so.Alpha = (int)numAlpha.Value;
            so.MarkColor = cbColor.SelectedItem == null ? "灰" : cbColor.SelectedItem.ToString();
            so.Angle = (int)numAngle.Value;
            so.PageNo = chkPage.Checked;
            so.NoPos = cbPos.SelectedItem == null ? "底部居中" : cbPos.SelectedItem.ToString();
            so.NoStart = (int)numNoStart.Value;
            so.NoSize = (double)numNoSize.Value;

            // Stamping runs when the watermark is on with non-empty text, or when page numbers are
            // on. A ticked watermark with blank text and page numbers off skips the stamping pass.
            bool stamp = (so.Mark && so.MarkText != "") || so.PageNo;
            string ranges = txtPages.Text.Trim();
            int chunk = (int)numChunk.Value;
            // Combo index 1 gives 180, index 2 gives 270, and anything else, including index 0,
            // gives 90 degrees clockwise.
            int rotAngle = cbRotate.SelectedIndex == 1 ? 180 : (cbRotate.SelectedIndex == 2 ? 270 : 90);
            string pwd = txtPwd.Text.Trim();
            // The worker gets a copy, so edits to files during the run don't change what is
            // processed.
            List<string> src = new List<string>(files);
            // The timestamp names the merged output, for example 合并-20240101-093000.pdf for a run
            // at 09:30:00.
            string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            SetBusy(false);
            LogLine("开始处理 " + src.Count + " 个 PDF");
            Thread trd = new Thread(delegate ()
            {
                List<string> outs = new List<string>();
                int fail = 0;
                string w = "";
                try
                {
                    // Merge makes a single output, so at most one failure is counted for it. Every
                    // other mode loops per file and counts each failure separately, with PdfOps's
                    // message w logged.
                    if (mode == 0)
                    {
                        string o = PdfOps.Unique(Path.Combine(outDir, "合并-" + ts + ".pdf"));
                        if (PdfOps.Merge(src, o, ranges, out w)) { outs.Add(o); LogLine("合并完成：" + Path.GetFileName(o)); if (!string.IsNullOrEmpty(w)) LogLine("提示：" + w); }
                        else { fail++; LogLine("合并失败：" + w); }
                    }
                    else if (mode == 1)
                    {
                        foreach (string one in src)
                        {
                            List<string> got = new List<string>();
                            // Split passes a list for PdfOps to fill with the pieces it wrote; all
                            // of them join outs.
                            if (PdfOps.Split(one, chunk, outDir, got, out w)) { outs.AddRange(got); LogLine("拆分 " + Path.GetFileName(one) + " → " + got.Count + " 个文件"); if (!string.IsNullOrEmpty(w)) LogLine("提示：" + w); }
                            else { fail++; LogLine("拆分失败 " + Path.GetFileName(one) + "：" + w); }
                        }
                    }
                    else if (mode == 2)
                    {
                        foreach (string one in src)
                        {
                            string o = PdfOps.Unique(Path.Combine(outDir, Path.GetFileNameWithoutExtension(one) + "-提取页.pdf"));
                            if (PdfOps.Extract(one, ranges, o, out w)) { outs.Add(o); LogLine("提取完成：" + Path.GetFileName(o)); if (!string.IsNullOrEmpty(w)) LogLine("提示：" + w); }
                            else { fail++; LogLine("提取失败 " + Path.GetFileName(one) + "：" + w); }
                        }
                    }
                    else if (mode == 3)
                    {
                        foreach (string one in src)
                        {
                            string o = PdfOps.Unique(Path.Combine(outDir, Path.GetFileNameWithoutExtension(one) + "-删页.pdf"));
                            if (PdfOps.DeletePages(one, ranges, o, out w)) { outs.Add(o); LogLine("删页完成：" + Path.GetFileName(o)); if (!string.IsNullOrEmpty(w)) LogLine("提示：" + w); }
                            else { fail++; LogLine("删页失败 " + Path.GetFileName(one) + "：" + w); }
                        }
                    }
                    else if (mode == 4)
                    {
                        foreach (string one in src)
                        {
                            string o = PdfOps.Unique(Path.Combine(outDir, Path.GetFileNameWithoutExtension(one) + "-旋转.pdf"));
                            if (PdfOps.Rotate(one, rotAngle, o, out w)) { outs.Add(o); LogLine("已旋转 " + Path.GetFileName(one) + " → " + Path.GetFileName(o)); if (!string.IsNullOrEmpty(w)) LogLine("提示：" + w); }
                            else { fail++; LogLine("旋转失败 " + Path.GetFileName(one) + "：" + w); }
                        }
                    }
                    else
                    {
                        foreach (string one in src)
                        {
                            string o = PdfOps.Unique(Path.Combine(outDir, Path.GetFileNameWithoutExtension(one) + "-加密.pdf"));
                            if (PdfOps.Protect(one, pwd, o, out w)) { outs.Add(o); LogLine("已加密 " + Path.GetFileName(one) + " → " + Path.GetFileName(o)); if (!string.IsNullOrEmpty(w)) LogLine("提示：" + w); }
                            else { fail++; LogLine("加密失败 " + Path.GetFileName(one) + "：" + w); }
                        }
                    }

                    // 水印 / 页码：先生成，再改名覆盖原文件。加密模式不加水印。
                    if (stamp && mode != 5 && outs.Count > 0)
                    {
                        // The loop iterates a copy of outs; a file whose stamping fails stays in
                        // outs unstamped and is not counted in fail.
                        foreach (string f in outs.ToArray())
                        {
                            // The temp file sits beside the output, for example
                            // "a-旋转.pdf.tmp.pdf".
                            string tmp = f + ".tmp.pdf";
                            string err = "";
                            if (PdfOps.Stamp(f, tmp, so, out err))
                            {
                                // The original is deleted first because File.Move will not
                                // overwrite an existing file.
                                try { File.Delete(f); File.Move(tmp, f); LogLine("已加水印/页码：" + Path.GetFileName(f)); }
                                catch (Exception e2) { LogLine("替换失败：" + e2.Message); }
                                if (!string.IsNullOrEmpty(err)) LogLine("提示：" + err);
                            }
                            else LogLine("加水印失败 " + Path.GetFileName(f) + "：" + err);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the whole run; files after the one that threw are not
                    // processed, and it counts as one failure.
                    fail++;
                    LogLine("出错：" + ex.Message);
                }
                // Finish is queued onto the UI thread with BeginInvoke, so it runs after the
                // LogLine calls already queued from this thread. A window closed mid-run gets no
                // Finish.
                try { BeginInvoke((MethodInvoker)delegate { Finish(outs, fail); }); } catch (InvalidOperationException) { }
            });
            // The worker uses an STA apartment, and as a background thread it doesn't keep the
            // process alive on exit.
            trd.SetApartmentState(ApartmentState.STA);
            trd.IsBackground = true;
            trd.Start();
        }

        /// <summary>
        /// Runs on the UI thread: unlocks the form, logs and shows the summary, then offers the
        /// batch-print handoff or opens the output folder.
        /// </summary>
        private void Finish(List<string> outs, int fail)
        {
            SetBusy(true);
            LogLine("处理结束：生成 " + outs.Count + " 个文件" + (fail > 0 ? "，失败 " + fail : ""));
            string msg = "处理完成：生成 " + outs.Count + " 个文件" + (fail > 0 ? "，失败 " + fail + " 个" : "") + "。";
            // The handoff prompt appears only when something was produced and the box is ticked;
            // otherwise a plain summary is shown.
            if (chkToBatch.Checked && outs.Count > 0)
            {
                DialogResult r = MessageBox.Show(this, msg + "\n\n要继续进入「批量打印」窗口吗？", "处理完成",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                {
                    // Answering Yes stores the outputs and closes the form, skipping the
                    // open-folder step.
                    ToBatch = outs.ToArray();
                    Close();
                    return;
                }
            }
            else
                MessageBox.Show(this, msg, "处理完成", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Opens the folder of the first output in Explorer; any failure is ignored.
            if (chkOpenOut.Checked && outs.Count > 0)
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(outs[0]) + "\""); } catch { }
        }

        #endregion

        /// <summary>
        /// The ordered file list; its order is the merge order and matches the ListView rows.
        /// </summary>
        private readonly List<string> files = new List<string>();
        private CardPanel cardPv;
        private PreviewBox pvBox;
        private System.Windows.Forms.Timer pvTimer;
        /// <summary>
        /// The rendered first page of pvPath, owned by UpdatePreview, which disposes it before
        /// replacing or clearing it.
        /// </summary>
        private Bitmap pvSrc;
        private string pvPath = "";
    }
}
