/*
 * Lets tests pump WinForms messages and answer message boxes as a user would. Answer picks the
 * result and starts one shared 50 ms timer. A WinForms timer fires only while messages are pumped,
 * so its ticks run inside Until's DoEvents or a box's own modal loop, where they log each visible
 * box to Boxes and close it. All of this state is static and shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfBatchPrinter.Tests
{
    /// <summary>
    /// 测试里操作窗口：抽空处理消息，并像用户一样回答程序弹出的消息框。
    /// </summary>
    public static class Pump
    {
        /// <summary>每个弹出的消息框：标题和正文。</summary>
        public static readonly List<string> Boxes = new List<string>();
        static DialogResult answer = DialogResult.OK;
        static System.Windows.Forms.Timer timer;

        /// <summary>之后弹出的消息框一律以 answer 关闭。</summary>
        public static void Answer(DialogResult r)
        {
            answer = r;
            Boxes.Clear();
            // The timer is created once only; later calls just change the answer and clear Boxes,
            // and the timer never stops.
            if (timer != null) return;
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate { CloseBoxes(); };
            timer.Start();
        }

        static void CloseBoxes()
        {
            // The forms are copied first because closing a box changes Application.OpenForms while
            // it is being walked.
            foreach (Form f in new List<Form>(EnumForms()))
            {
                if (f.GetType().Name != "MessageBoxForm" || !f.Visible) continue;
                FieldInfo fi = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                // Entries read "title|text", with an empty text when the private field is not
                // found.
                Boxes.Add(f.Text + "|" + (fi == null ? "" : fi.GetValue(f)));
                // 模态框的 DialogResult 一设就关，MessageBox.Show 返回它
                f.DialogResult = answer;
            }
        }

        static IEnumerable<Form> EnumForms()
        {
            foreach (Form f in Application.OpenForms) yield return f;
        }

        /// <summary>处理消息直到 cond 成立；超时失败。</summary>
        public static void Until(Func<bool> cond, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!cond())
            {
                // The deadline is checked before each pump, so cond runs at least once, and a cond
                // that is already true returns without any wait.
                if (DateTime.Now > end) throw new TimeoutException("等待超时");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
