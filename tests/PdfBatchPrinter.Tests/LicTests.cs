/*
 * Tests licensing, feedback and update checks against a local HTTP stub. LicSrv starts an
 * HttpListener on a free loopback port and points the "licapi" and "updateurl" settings at it, so
 * Lic, FeedbackForm and Updater all reach the stub. Each request is stored as "METHOD
 * rawurl\nbody" and answered with the current Reply and Status. A test sets Reply before each call
 * and checks Last afterwards; Dispose blanks both settings again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PdfBatchPrinter.Tests
{
    /// <summary>测试里的小授权服务：记下每个请求，按 Reply 回答。</summary>
    class LicSrv : IDisposable
    {
        readonly HttpListener hl = new HttpListener();
        public readonly List<string> Got = new List<string>();
        /// <summary>
        /// Reply and Status are volatile because the listener thread reads them while the test
        /// thread changes them.
        /// </summary>
        public volatile string Reply = "{\"ok\":true}";
        public volatile int Status = 200;

        public LicSrv()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped again so HttpListener
            // can bind that port.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            hl.Prefixes.Add(url + "/");
            hl.Start();
            // A background thread does not keep the test process alive after the run.
            Thread th = new Thread(Loop);
            th.IsBackground = true;
            th.Start();
            AppSettings.Set("licapi", url);
            AppSettings.Set("updateurl", url + "/version.json");
        }

        void Loop()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request comes in; after hl.Close it throws, and
                    // the empty catch ends the thread.
                    HttpListenerContext c = hl.GetContext();
                    string body;
                    using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    // The request is recorded before the reply goes out, so Last already holds it
                    // when the client call returns.
                    lock (Got) Got.Add(c.Request.HttpMethod + " " + c.Request.RawUrl + "\n" + body);
                    byte[] b = Encoding.UTF8.GetBytes(Reply);
                    c.Response.StatusCode = Status;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Throws if no request has arrived yet.
        /// </summary>
        public string Last { get { lock (Got) return Got[Got.Count - 1]; } }

        public void Dispose()
        {
            hl.Close();
            // Blanking the settings means later tests do not reach a listener that is already
            // closed.
            AppSettings.Set("licapi", "");
            AppSettings.Set("updateurl", "");
        }
    }

    public class LicTests
    {
        const string SigMsg = "授权码校验失败：请确认复制的是完整一整串（以 QGLIC1| 开头，总长约 370 个字符），中间不要漏字符。";

        static object F(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void ActivateRefusesForgedCodes()
        {
            string mc = Lic.MachineCode().Replace("-", "");
            // A well-formed base64 block of 256 bytes stands in for a signature that cannot
            // verify.
            string sig = Convert.ToBase64String(new byte[256]);
            string[] bad =
            {
                "QGLIC2|P|" + mc + "|00000000|" + sig,        // 前缀不对
                "QGLIC1|P|" + mc + "|" + sig,                 // 少一段
                "QGLIC1|P|" + mc + "|00000000|" + sig + "|X", // 多一段
                "QGLIC1|P|" + mc + "|00000000|" + sig,        // 签名不对
            };
            // A wrong prefix, a missing field, an extra field and a bad signature all get the same
            // message.
            foreach (string code in bad)
            {
                string msg;
                Assert.False(Lic.Activate(code, out msg));
                Assert.Equal(SigMsg, msg);
            }
            Assert.False(Lic.Licensed);
        }

        [Fact]
        public void OnlineCallsCheckLocallyAndCarryServerMsg()
        {
            using (LicSrv s = new LicSrv())
            {
                string code, msg;
                // Eleven digits fail the format check, and a trimmed seven-digit order number is
                // too short; s.Got staying empty shows these checks run before any request is
                // sent.
                Assert.False(Lic.Redeem("12345678901", out code, out msg));
                Assert.Equal("格式不对：请粘贴微店订单页里的「订单编号」（一长串数字）", msg);
                Assert.False(Lic.ClaimByOrder(" 1234567 ", out code, out msg));
                Assert.StartsWith("订单编号太短", msg);
                Assert.Empty(s.Got);

                s.Reply = "{\"ok\":false,\"msg\":\"订单不存在\"}";
                Assert.False(Lic.ClaimByOrder("12345678", out code, out msg));
                // When the server answers ok:false, its msg is passed through unchanged.
                Assert.Equal("订单不存在", msg);
                // The claim body carries the order number and the machine code with its dashes
                // kept.
                Assert.Contains("POST /claim\n{\"order_no\":\"12345678\",\"mc\":\"" + Lic.MachineCode() + "\"}", s.Last);
                s.Reply = "{\"ok\":false,\"msg\":\"兑换码已用过\"}";
                Assert.False(Lic.Redeem("taldevio-AB12", out code, out msg));
                Assert.Equal("兑换码已用过", msg);
                Assert.Contains("POST /redeem\n{\"code\":\"taldevio-AB12\"", s.Last);

                // ok 但没有授权码：没有记录，不算找回
                s.Reply = "{\"ok\": true, \"code\":\"\"}";
                string oid;
                Assert.False(Lic.MyLicense(out oid, out code, out msg));
                Assert.StartsWith("本机没有找到历史授权记录", msg);
                Assert.StartsWith("GET /lic/my?mc=" + Lic.MachineCode() + "&mc2=", s.Last);
                // OnlineActivate gives the same "no record" message and leaves the program
                // unlicensed.
                Assert.False(Lic.OnlineActivate(out msg));
                Assert.StartsWith("本机没有找到历史授权记录", msg);
                Assert.False(Lic.Licensed);
            }
        }

        [Fact]
        public void SubmitFeedbackAnswers()
        {
            string msg;
            using (LicSrv s = new LicSrv())
            {
                Assert.True(Lic.SubmitFeedback("其他", "a\"b", "qq", out msg));
                // The quote in the content is escaped in the JSON body.
                Assert.Contains("\"kind\":\"其他\",\"content\":\"a\\\"b\",\"contact\":\"qq\"", s.Last);
                Assert.Contains("\"ver\":\"1.5\"", s.Last);
                // With no pictures, an empty images array closes the body.
                Assert.EndsWith("\"images\":[]}", s.Last);
                s.Reply = "{\"ok\":false,\"msg\":\"内容太短\"}";
                Assert.False(Lic.SubmitFeedback("其他", "x", "", out msg));
                Assert.Equal("内容太短", msg);
                // ok:false without a msg falls back to a fixed message.
                s.Reply = "{\"ok\":false}";
                Assert.False(Lic.SubmitFeedback("其他", "x", "", out msg));
                Assert.Equal("服务器没接受这条反馈，稍后再试", msg);
            }
            // Nothing listens on port 1, so the call fails with a connection error; licapi is
            // blanked afterwards.
            AppSettings.Set("licapi", "http://127.0.0.1:1");
            Assert.False(Lic.SubmitFeedback("其他", "x", "", out msg));
            Assert.StartsWith("连不上服务器（", msg);
            AppSettings.Set("licapi", "");
        }

        [Fact]
        public void FeedbackFormSendsContentAndTwoPictures()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lictest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "a.png"), b = Path.Combine(dir, "b.png");
            // These tiny byte files encode to the base64 strings "AQID" and "+vs=" checked below.
            File.WriteAllBytes(a, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(b, new byte[] { 250, 251 });
            using (LicSrv s = new LicSrv())
            using (FeedbackForm f = new FeedbackForm())
            {
                f.Show();
                FlatBtn send = (FlatBtn)F(f, "btnSend");
                Pump.Answer(DialogResult.OK);
                send.PerformClick();
                // Waits up to 10 s for the prompt, which shows that sending with empty content
                // stops before any request.
                Pump.Until(delegate { return Pump.Boxes.Count > 0; }, 10);
                Assert.Equal("提示|请先写下反馈内容。", Pump.Boxes[0]);
                Assert.Empty(s.Got);

                // AddImages is private and is invoked directly in place of the file dialog.
                typeof(FeedbackForm).GetMethod("AddImages", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { new string[] { a, b } });
                ((ComboBox)F(f, "cbKind")).SelectedIndex = 1;
                ((TextBox)F(f, "txtContent")).Text = "打印卡住";
                ((TextBox)F(f, "txtContact")).Text = "微信 abc";
                Pump.Answer(DialogResult.OK);
                send.PerformClick();
                Pump.Until(delegate { return Pump.Boxes.Count > 0; }, 20);
                Assert.Equal("提交成功|反馈已提交，谢谢！", Pump.Boxes[0]);
                Assert.Contains("{\"kind\":\"功能建议\",\"content\":\"打印卡住\",\"contact\":\"微信 abc\"", s.Last);
                // Pictures are sent in the order they were added, each with its bare file name and
                // base64 data.
                Assert.Contains("\"images\":[{\"name\":\"a.png\",\"data\":\"AQID\"},{\"name\":\"b.png\",\"data\":\"+vs=\"}]", s.Last);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UpdateCheckComparesVersionsByNumber()
        {
            using (LicSrv s = new LicSrv())
            using (AboutForm f = new AboutForm())
            {
                // "1.10" is newer than 1.5 when compared by number (10 > 5), although as text it
                // would sort lower.
                s.Reply = "{\"ver\": \"1.10\", \"notes\":\"修复打印\", \"url\":\"http://x/y.zip\"}";
                f.Show();
                ((FlatBtn)F(f, "btnCheck")).PerformClick();
                Assert.True(Updater.HasNew);
                Assert.StartsWith("GET /version.json", s.Last);
                Assert.Equal("发现新版本 1.10\r\n修复打印\r\n下载地址：http://x/y.zip", ((TextBox)F(f, "txtUpd")).Text);

                // "1.5.0" counts as equal to the current version: no update, and not a failure.
                s.Reply = "{\"ver\":\"1.5.0\"}";
                Assert.False(Updater.Check());
                Assert.False(Updater.Failed);
                s.Reply = "{\"ver\":\"1.9\"}";
                Assert.True(Updater.Check());
                // A reply without a "ver" key marks the check as failed and leaves LatestVer at
                // the last good value, 1.9.
                s.Reply = "{\"version\":\"2.0\"}";
                Assert.False(Updater.Check());
                Assert.True(Updater.Failed);
                Assert.Equal("1.9", Updater.LatestVer);
            }
        }
    }
}
