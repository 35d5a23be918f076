/*
 * Owner-drawn WinForms controls: a rounded button, a thin progress bar with a count label, and a
 * checkbox with a drawn tick. Each control turns on UserPaint with double buffering and paints its
 * whole client area in OnPaint from a few state fields. Invalidate is called whenever one of those
 * fields changes, so the next paint shows the new state. Colours come from UI members, and the
 * filled shapes are the paths that UI.RoundRect returns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    // ---------- 自绘按钮：圆角 / 悬停 / 按下 ----------
    public class FlatBtn : Button
    {
        /// <summary>
        /// Style switches read in OnPaint: Outline overrides the Primary and Danger colours, and
        /// Danger only changes a button that is not Primary.
        /// </summary>
        public bool Primary, Outline, Danger;
        /// <summary>
        /// Hover and pressed state; leaving the control clears both, so dragging off the button
        /// never leaves it drawn as pressed.
        /// </summary>
        bool hover, down;

        public FlatBtn()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            BackColor = UI.Card;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left mouse button sets the pressed look, but a press of any button triggers a
        /// repaint.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Filling the whole client area first means the area outside the path drawn below
            // shows BackColor.
            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel narrower and shorter than the client area so that the right and bottom
            // edges of the border pen stay visible.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill, border, fore;

            if (Primary)
            {
                fill = down ? UI.PrimaryDark : (hover ? Color.FromArgb(58, 122, 236) : UI.Primary);
                border = fill;
                fore = Color.White;
            }
            else
            {
                fill = down ? Color.FromArgb(222, 230, 242) : (hover ? Color.FromArgb(240, 245, 252) : Color.White);
                border = Color.FromArgb(213, 221, 232);
                fore = Danger ? Color.FromArgb(185, 28, 28) : UI.Text;
                if (Danger) border = Color.FromArgb(232, 190, 190);
            }
            // This runs after the Primary or normal branch, so an outline button replaces all
            // three colours chosen there.
            if (Outline)
            {
                fill = down ? Color.FromArgb(214, 230, 255) : (hover ? Color.FromArgb(233, 243, 255) : Color.White);
                border = UI.Primary;
                fore = UI.Primary;
            }
            // A disabled button keeps its fill and border and only greys its text.
            if (!Enabled) fore = Color.FromArgb(158, 168, 184);

            // Buttons 40 px or taller pass 8 to UI.RoundRect; shorter buttons pass 6.
            int rad = Height >= 40 ? 8 : 6;
            using (GraphicsPath path = UI.RoundRect(r, rad))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(border)) g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // 键盘焦点时画一个内缩的虚线框
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, new Rectangle(4, 4, Width - 9, Height - 9), fore, fill);
        }
    }

    // ---------- 自绘进度条 ----------
    public class SlimProgress : Control
    {
        /// <summary>
        /// The last values given to Set; OnPaint limits the fill to the full bar when done exceeds
        /// total.
        /// </summary>
        int _done, _total;
        public SlimProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = UI.Card;
        }
        /// <summary>
        /// Stores both values and requests a repaint; the text always shows the raw numbers, even
        /// when the fill is limited.
        /// </summary>
        public void Set(int done, int total) { _done = done; _total = total; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            string txt = _done + " / " + _total;
            // Width kept on the right for the count text, with an extra 8 px gap between it and
            // the bar.
            int reserve = 52;
            // The bar is 8 px tall, centred vertically and never narrower than 20 px; for example,
            // Width 252 gives 252 - 52 - 8 = 192 px.
            Rectangle bar = new Rectangle(0, (Height - 8) / 2, Math.Max(20, Width - reserve - 8), 8);

            using (GraphicsPath track = UI.RoundRect(bar, 4))
            using (SolidBrush tb = new SolidBrush(Color.FromArgb(232, 237, 245)))
                g.FillPath(tb, track);

            // A zero total gives an empty bar instead of a division by zero, and ratios above 1
            // are limited to 1. For example, done 3 of total 12 on the 192 px bar gives pct 0.25
            // and w 48.
            double pct = _total > 0 ? (double)_done / _total : 0;
            if (pct > 1) pct = 1;
            int w = (int)(bar.Width * pct);
            // Fills of 2 px or less are not drawn, and fills of 3 to 5 px are widened to 6 px.
            if (w > 2)
            {
                Rectangle fr = new Rectangle(bar.X, bar.Y, Math.Max(6, w), bar.Height);
                using (GraphicsPath fp = UI.RoundRect(fr, 4))
                using (LinearGradientBrush gb = new LinearGradientBrush(fr, UI.Primary, Color.FromArgb(86, 170, 255), LinearGradientMode.Horizontal))
                    g.FillPath(gb, fp);
            }
            // The text starts 4 px into the reserved strip and is centred vertically using the
            // font height.
            using (SolidBrush tb = new SolidBrush(UI.Muted))
                g.DrawString(txt, Font, tb, Width - reserve + 4, (Height - Font.Height) / 2f);
        }
    }

    // ---------- 自绘勾选：无边框 ----------
    public class FlatCheck : CheckBox
    {
        /// <summary>
        /// Hover only changes the border colour of an enabled box that is not checked.
        /// </summary>
        bool hover;
        public FlatCheck()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            BackColor = UI.Card;
            ForeColor = UI.Text;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Changes to Enabled and Checked both alter the drawing, so each one forces a repaint.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int size = 15;
            // A 15 px square placed 1 px from the left and centred vertically.
            Rectangle box = new Rectangle(1, (Height - size) / 2, size, size);

            // A box that is checked but disabled is drawn like an unchecked disabled box, with a
            // white fill and a grey border, plus a grey tick drawn below.
            bool on = Checked && Enabled;
            Color border = on ? UI.Primary : (Enabled ? (hover ? Color.FromArgb(150, 170, 200) : Color.FromArgb(199, 210, 225)) : Color.FromArgb(214, 221, 230));
            using (GraphicsPath bp = UI.RoundRect(box, 4))
            {
                using (SolidBrush b = new SolidBrush(on ? UI.Primary : Color.White))
                    g.FillPath(b, bp);
                using (Pen p = new Pen(border)) g.DrawPath(p, bp);
            }
            if (Checked)
            {
                using (Pen p = new Pen(Enabled ? Color.White : Color.FromArgb(150, 160, 175), 2f))
                {
                    // The tick's three points are offsets inside the box: a start slightly below
                    // the middle on the left, a low vertex, then a line up to near the top-right
                    // corner.
                    PointF a = new PointF(box.X + 3.6f, box.Y + box.Height * 0.55f);
                    PointF m = new PointF(box.X + 6.2f, box.Y + box.Height - 4.2f);
                    PointF b = new PointF(box.X + box.Width - 3.6f, box.Y + 4.0f);
                    g.DrawLine(p, a, m);
                    g.DrawLine(p, m, b);
                }
            }
            // The text starts 7 px to the right of the box, and NoPrefix shows an ampersand
            // literally instead of as a mnemonic underline.
            Rectangle tr = new Rectangle(box.Right + 7, 0, Width - box.Right - 7, Height);
            TextRenderer.DrawText(g, Text, Font, tr, Enabled ? UI.Text : UI.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

            // 仅在键盘聚焦时显示虚线框
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, ClientRectangle, UI.Text, BackColor);
        }
    }
}
