/*
 * Collects a feedback kind, the text, contact details and any picked image files, then hands them
 * all to Lic.SubmitFeedback in one blocking call. Each image is read into Base64 as soon as it is
 * added. The images list and the list box grow together, one name per entry, and nothing is ever
 * removed from either. On success the form closes; on failure it stays open with everything
 * entered, so the user can send again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    /// <summary>反馈附带的一张图片：文件名和文件内容的 Base64。</summary>
    public class FeedbackImage
    {
        public string Name;
        public string Base64;
    }

    /// <summary>
    /// 意见反馈：类型、内容、联系方式和截图，提交给 Lic.SubmitFeedback。
    /// </summary>
    public class FeedbackForm : Form
    {
        private ComboBox cbKind;
        private TextBox txtContent, txtContact;
        private ListBox lstImg;
        private FlatBtn btnImg, btnSend, btnClose;
        private List<FeedbackImage> images = new List<FeedbackImage>();

        public FeedbackForm()
        {
            SideUi.Setup(this, "意见反馈", "遇到问题或有想法，写下来发给作者", 560, 462);

            CardPanel c = SideUi.Card(this, "反馈内容", 16, 72, 528, 330);
            SideUi.Lbl(c, "类型", 14, 36, 96);
            cbKind = new FlatCombo();
            cbKind.DropDownStyle = ComboBoxStyle.DropDownList;
            cbKind.Location = new Point(112, 34);
            cbKind.Size = new Size(160, 25);
            cbKind.Items.AddRange(new object[] { "问题反馈", "功能建议", "其他" });
            // Index 0 preselects the first kind. Because the style is DropDownList, cbKind.Text is
            // always one of the three items when Send reads it.
            cbKind.SelectedIndex = 0;
            c.Controls.Add(cbKind);

            SideUi.Lbl(c, "内容", 14, 68, 96);
            txtContent = SideUi.Box(c, 112, 66, 402, 130);
            txtContent.ScrollBars = ScrollBars.Vertical;
            SideUi.Lbl(c, "联系方式", 14, 208, 96);
            txtContact = SideUi.Box(c, 112, 206, 220, 25);
            SideUi.Lbl(c, "QQ / 微信 / 电话，方便回复", 340, 208, 174);

            SideUi.Lbl(c, "图片", 14, 240, 96);
            lstImg = new ListBox();
            lstImg.BorderStyle = BorderStyle.FixedSingle;
            lstImg.IntegralHeight = false;
            lstImg.Location = new Point(112, 240);
            lstImg.Size = new Size(290, 76);
            c.Controls.Add(lstImg);
            btnImg = SideUi.Btn(c, "添加图片", 410, 240, 104, false);
            btnImg.Click += delegate
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Multiselect = true;
                dlg.Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*";
                // Several files can be picked at once; cancelling the dialog adds nothing.
                if (dlg.ShowDialog(this) == DialogResult.OK) AddImages(dlg.FileNames);
            };

            btnSend = SideUi.Btn(this, "提交", 336, 416, 100, true);
            btnSend.Click += delegate { Send(); };
            btnClose = SideUi.Btn(this, "关闭", 444, 416, 100, false);
            btnClose.Click += delegate { Close(); };

            UI.Modernize(this);
        }

        private void AddImages(string[] paths)
        {
            foreach (string p in paths)
            {
                FeedbackImage im = new FeedbackImage();
                im.Name = Path.GetFileName(p);
                // The whole file is loaded and encoded now rather than at send time, so later
                // changes to the file on disk are not picked up.
                im.Base64 = Convert.ToBase64String(File.ReadAllBytes(p));
                images.Add(im);
                lstImg.Items.Add(im.Name);
            }
        }

        private void Send()
        {
            // Text made only of whitespace counts as empty; contact details and images are
            // optional.
            if (txtContent.Text.Trim() == "")
            {
                MessageBox.Show(this, "请先写下反馈内容。", "提示");
                return;
            }
            string msg;
            Cursor.Current = Cursors.WaitCursor;
            // The call blocks the UI thread, and the wait cursor is the only sign of progress.
            // Content and contact are sent trimmed, and msg is shown only when ok is false.
            bool ok = Lic.SubmitFeedback(cbKind.Text, txtContent.Text.Trim(), txtContact.Text.Trim(), images, out msg);
            Cursor.Current = Cursors.Default;
            if (!ok)
            {
                MessageBox.Show(this, msg, "提交失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(this, "反馈已提交，谢谢！", "提交成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
