/*
 * Shows the license kind and machine code and offers every way to change the license: pasting a
 * code, claiming one by order number or redeem code, online recovery, or clearing it. Each action
 * ends in Tell, which rereads the state into the form before reporting, so the labels are already
 * current behind the message box. SideUi builds the shared header, cards, buttons, labels and text
 * boxes for this dialog and for the feedback and about dialogs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    /// <summary>
    /// 授权窗口：查看授权与机器码，离线激活、订单激活、兑换、在线找回、清除授权。
    /// </summary>
    public class LicenseForm : Form
    {
        private Label lblKind;
        private TextBox txtMc, txtCode, txtOrder;
        private FlatBtn btnCopy, btnAct, btnOrder, btnRedeem, btnOnline, btnForget, btnClose;

        public LicenseForm()
        {
            SideUi.Setup(this, "授权与激活", "免费版每天 3 次；解锁后不限次数", 560, 422);

            CardPanel cs = SideUi.Card(this, "本机授权", 16, 72, 528, 100);
            SideUi.Lbl(cs, "当前授权", 14, 36, 96);
            lblKind = SideUi.Lbl(cs, "", 112, 36, 300);
            lblKind.ForeColor = UI.Text;
            SideUi.Lbl(cs, "机器码", 14, 66, 96);
            txtMc = SideUi.Box(cs, 112, 64, 220, 25);
            txtMc.ReadOnly = true;
            txtMc.TabStop = false;
            btnCopy = SideUi.Btn(cs, "复制", 340, 62, 70, false);
            // Copies a fresh result of Lic.MachineCode() rather than whatever the text box holds.
            btnCopy.Click += delegate { Clipboard.SetText(Lic.MachineCode()); };

            CardPanel ca = SideUi.Card(this, "激活", 16, 184, 528, 176);
            SideUi.Lbl(ca, "授权码", 14, 36, 96);
            // Height 56 makes this box multiline, since Box turns multiline above 30, so a long
            // pasted code can wrap. The order box, at height 25, stays single-line.
            txtCode = SideUi.Box(ca, 112, 34, 300, 56);
            btnAct = SideUi.Btn(ca, "激活", 420, 34, 94, true);
            btnAct.Click += delegate
            {
                string msg;
                // Passes the raw, untrimmed text. Whatever checking there is happens inside
                // Lic.Activate, and its message is shown either way.
                Tell(Lic.Activate(txtCode.Text, out msg), msg);
            };
            SideUi.Lbl(ca, "订单号 / 兑换码", 14, 106, 96);
            txtOrder = SideUi.Box(ca, 112, 104, 200, 25);
            btnOrder = SideUi.Btn(ca, "订单激活", 320, 102, 94, false);
            // false selects the order-number path and true the redeem-code path; both read the
            // same text box.
            btnOrder.Click += delegate { Claim(false); };
            btnRedeem = SideUi.Btn(ca, "兑换", 420, 102, 94, false);
            btnRedeem.Click += delegate { Claim(true); };
            SideUi.Lbl(ca, "订单号是微店订单页里的「订单编号」；兑换码以 TALDEVIO- 开头。", 14, 140, 500);

            btnOnline = SideUi.Btn(this, "在线找回", 16, 376, 100, false);
            btnOnline.Click += delegate
            {
                string msg;
                Cursor.Current = Cursors.WaitCursor;
                bool ok = Lic.OnlineActivate(out msg);
                Cursor.Current = Cursors.Default;
                Tell(ok, msg);
            };
            btnForget = SideUi.Btn(this, "清除授权", 124, 376, 100, false);
            btnForget.Danger = true;
            btnForget.Click += delegate
            {
                // Nothing is cleared unless the user answers Yes.
                if (MessageBox.Show(this, "清除本机保存的授权码？清除后恢复为免费版。", "清除授权",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Lic.Forget();
                ShowState();
            };
            btnClose = SideUi.Btn(this, "关闭", 444, 376, 100, false);
            btnClose.Click += delegate { Close(); };

            UI.Modernize(this);
            ShowState();
        }

        private void ShowState()
        {
            lblKind.Text = Lic.KindText();
            txtMc.Text = Lic.MachineCode();
        }

        // 订单号或兑换码换来授权码，再交给 Activate 本地校验
        private void Claim(bool redeem)
        {
            string code, msg, info;
            Cursor.Current = Cursors.WaitCursor;
            bool ok = redeem ? Lic.Redeem(txtOrder.Text, out code, out msg) : Lic.ClaimByOrder(txtOrder.Text, out code, out msg);
            Cursor.Current = Cursors.Default;
            if (ok)
            {
                ok = Lic.Activate(code, out info);
                // Combines both messages: a claim message X and activation info Y become "X\nY",
                // and an empty claim message leaves just Y. When the claim fails, Activate is
                // never called and only the claim message is shown.
                msg = msg == "" ? info : msg + "\n" + info;
            }
            Tell(ok, msg);
        }

        private void Tell(bool ok, string msg)
        {
            ShowState();
            MessageBox.Show(this, msg, ok ? "激活成功" : "未能激活", MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }

    // 授权 / 反馈 / 关于 三个小窗口共用的外观：与 PDF 工具窗口同款的品牌条、卡片、按钮、标签。
    static class SideUi
    {
        public static void Setup(Form f, string title, string sub, int w, int h)
        {
            f.Text = UI.AppTitle(title);
            // Uses the same cached font family lookup as the main window, so every dialog resolves
            // to the same face.
            f.Font = new Font(MainForm.UiFontFamily(), 9F);
            // Layout numbers are written for 96 dpi; Dpi scaling enlarges them on higher-dpi
            // screens.
            f.AutoScaleDimensions = new SizeF(96F, 96F);
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ClientSize = new Size(w, h);
            f.BackColor = UI.Bg;
            // Failures while reading the icon are ignored, and the form keeps its default icon.
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Font fTitle = new Font(f.Font.FontFamily, 14F, FontStyle.Bold);
            Panel header = new Panel();
            // The header is sized to the initial width and not anchored. This works because
            // FixedDialog prevents resizing.
            header.Bounds = new Rectangle(0, 0, w, 58);
            header.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = header.ClientRectangle;
                using (LinearGradientBrush lb = new LinearGradientBrush(r, UI.Header1, UI.Header2, LinearGradientMode.Horizontal))
                    g.FillRectangle(lb, r);
                // Title and subtitle are painted directly onto the gradient rather than placed as
                // labels.
                UI.Txt(g, title, fTitle, 18, 8, Color.White);
                UI.Txt(g, sub, f.Font, 18, 33, Color.FromArgb(215, 233, 255));
            };
            f.Controls.Add(header);
        }

        public static CardPanel Card(Form f, string title, int x, int y, int w, int h)
        {
            CardPanel c = new CardPanel();
            c.Title = title;
            c.Bounds = new Rectangle(x, y, w, h);
            f.Controls.Add(c);
            return c;
        }

        /// <summary>按钮：卡片里随卡片底色，窗口底部随窗口底色。</summary>
        public static FlatBtn Btn(Control parent, string text, int x, int y, int w, bool primary)
        {
            FlatBtn b = new FlatBtn();
            b.Text = text;
            b.Bounds = new Rectangle(x, y, w, 30);
            b.Primary = primary;
            // A Form parent means the button sits on the window background; any other parent is
            // treated as a card.
            b.BackColor = parent is Form ? UI.Bg : UI.Card;
            parent.Controls.Add(b);
            return b;
        }

        public static Label Lbl(Control parent, string text, int x, int y, int w)
        {
            Label l = new Label();
            l.Text = text;
            l.Bounds = new Rectangle(x, y, w, 22);
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.ForeColor = UI.Muted;
            l.BackColor = parent is Form ? UI.Bg : UI.Card;
            parent.Controls.Add(l);
            return l;
        }

        public static TextBox Box(Control parent, int x, int y, int w, int h)
        {
            TextBox t = new TextBox();
            t.BorderStyle = BorderStyle.FixedSingle;
            // Anything taller than 30 becomes multiline, because a single-line box auto-sizes and
            // would ignore the requested height.
            t.Multiline = h > 30;
            t.Bounds = new Rectangle(x, y, w, h);
            parent.Controls.Add(t);
            return t;
        }
    }
}
