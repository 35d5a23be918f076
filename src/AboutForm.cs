/*
 * Shows the program version, the current license kind, today's quota and the result of the last
 * update check in a small fixed dialog built with SideUi. ShowState reads Lic, Quota and Updater
 * and fills the labels. It runs once when the form is built and again after each manual check, so
 * the dialog shows the state only as of those two moments.
 */
using System;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    /// <summary>
    /// 关于：版本、授权、今日额度和检查更新的结果。
    /// </summary>
    public class AboutForm : Form
    {
        // 授权服务和更新检查的 User-Agent、反馈里的 ver 都用这个版本号
        public const string Ver = "1.5";

        private Label lblKind, lblQuota;
        private TextBox txtUpd;
        private FlatBtn btnCheck, btnClose;

        public AboutForm()
        {
            SideUi.Setup(this, "关于", "PDF办公小工具 " + Ver, 480, 340);

            CardPanel c = SideUi.Card(this, "程序信息", 16, 72, 448, 206);
            SideUi.Lbl(c, "程序", 14, 36, 96);
            SideUi.Lbl(c, "PDF办公小工具 " + Ver, 112, 36, 320).ForeColor = UI.Text;
            SideUi.Lbl(c, "授权", 14, 64, 96);
            lblKind = SideUi.Lbl(c, "", 112, 64, 320);
            lblKind.ForeColor = UI.Text;
            SideUi.Lbl(c, "今日额度", 14, 92, 96);
            lblQuota = SideUi.Lbl(c, "", 112, 92, 320);
            lblQuota.ForeColor = UI.Text;
            SideUi.Lbl(c, "更新", 14, 120, 96);
            // Height 72 is above the multiline threshold in SideUi.Box, so the update text that
            // ShowState joins with CRLF shows as separate lines. Being read-only, borderless and
            // card-coloured, it looks like a label but can still be selected and copied.
            txtUpd = SideUi.Box(c, 112, 120, 322, 72);
            txtUpd.ReadOnly = true;
            txtUpd.TabStop = false;
            txtUpd.BorderStyle = BorderStyle.None;
            txtUpd.BackColor = UI.Card;

            btnCheck = SideUi.Btn(this, "检查更新", 256, 294, 100, true);
            btnCheck.Click += delegate
            {
                Cursor.Current = Cursors.WaitCursor;
                // The check runs on the UI thread, so the dialog stays unresponsive until it
                // returns; the wait cursor is the only sign of progress.
                Updater.Check();
                Cursor.Current = Cursors.Default;
                ShowState();
            };
            btnClose = SideUi.Btn(this, "关闭", 364, 294, 100, false);
            btnClose.Click += delegate { Close(); };

            UI.Modernize(this);
            ShowState();
        }

        private void ShowState()
        {
            lblKind.Text = Lic.KindText();
            lblQuota.Text = Quota.StatusText();
            // 检查失败时 HasNew / LatestVer 还是上一次的值，所以先看 Failed
            if (!Updater.Checked) txtUpd.Text = "还没有检查更新";
            else if (Updater.Failed) txtUpd.Text = "检查更新失败（没网或更新服务没开）";
            else if (!Updater.HasNew) txtUpd.Text = "已是最新版本";
            else txtUpd.Text = "发现新版本 " + Updater.LatestVer + "\r\n" + Updater.Notes + "\r\n下载地址：" + Updater.DownloadUrl;
        }
    }
}
