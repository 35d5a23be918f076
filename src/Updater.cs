/*
 * Fetches a JSON version file over HTTP and records the outcome in public static fields that the
 * rest of the app reads. CheckAsync runs Check once on a background thread. Check reads the "ver",
 * "notes" and "url" string fields with JStr and compares "ver" with the running version through
 * Cmp, which compares up to three numeric parts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PdfBatchPrinter
{
    // 检查新版本。
    public static class Updater
    {
        /// <summary>
        /// Used by Url whenever the updateurl setting is missing or blank.
        /// </summary>
        private const string DefaultUrl = "https://pdf.pdftool.example/version.json";

        // 可在配置里用 updateurl 改；为空时用默认地址
        public static string Url()
        {
            string u = AppSettings.Get("updateurl", DefaultUrl);
            if (u == null || u.Trim() == "")
                u = DefaultUrl;
            return u.Trim();
        }

        // ---------- 版本比较：按 x.y.z，缺的当 0 ----------
        private static int[] Parse(string v)
        {
            // Missing or non-numeric parts stay 0 and parts beyond the third are ignored: "1.5"
            // gives [1,5,0], "2.x.7" gives [2,0,7].
            int[] a = new int[3];
            if (string.IsNullOrEmpty(v)) return a;
            string[] p = v.Trim().Split('.');
            for (int i = 0; i < p.Length && i < 3; i++)
            {
                int n;
                if (int.TryParse(p[i], out n)) a[i] = n;
            }
            return a;
        }
        private static int Cmp(string a, string b)
        {
            int[] x = Parse(a), y = Parse(b);
            for (int i = 0; i < 3; i++)
            {
                // Parts are compared as numbers, so "1.10" is newer than "1.9" because 10 > 9; the
                // result is 1, -1 or 0.
                if (x[i] != y[i]) return x[i] > y[i] ? 1 : -1;
            }
            return 0;
        }

        // ---------- 取一个简单 JSON 字符串字段 ----------
        private static string JStr(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            int k = json.IndexOf("\"" + key + "\":");
            if (k < 0) return "";
            k += key.Length + 3;
            while (k < json.Length && (json[k] == ' ' || json[k] == '\t' || json[k] == '\r' || json[k] == '\n')) k++;
            // Only string values are read; a number or boolean after the colon gives an empty
            // string.
            if (k >= json.Length || json[k] != '"') return "";
            int e = json.IndexOf('"', k + 1);
            if (e < 0) return "";
            return json.Substring(k + 1, e - k - 1);
        }

        // ---------- 不阻塞启动：后台检查一次 ----------
        public static void CheckAsync()
        {
            Action run = delegate
            {
                // Check already catches its own errors; this outer catch keeps anything else from
                // escaping the worker thread.
                try { Check(); } catch { }
            };
            // BeginInvoke runs the delegate on a thread-pool thread; EndInvoke in the callback
            // completes the call.
            run.BeginInvoke(delegate (IAsyncResult r) { try { run.EndInvoke(r); } catch { } }, null);
        }

        // ---------- 真正的检查：有新版才返回 true ----------
        public static bool Check()
        {
            // These flags are written from the background thread. A failed check leaves HasNew and
            // LatestVer at their earlier values. Checked is set only once the reply is in.
            Failed = false;
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                var req = (HttpWebRequest)WebRequest.Create(Url());
                req.Method = "GET";
                // Eight-second timeouts keep a slow server from holding the background check for
                // long.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "PDFOfficeTool/" + AboutForm.Ver;
                string text;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = sr.ReadToEnd();
                string latest = JStr(text, "ver");
                // A reply without a string "ver" counts as failed and leaves the earlier values in
                // place.
                if (latest == "") { Failed = true; return false; }
                LatestVer = latest;
                Notes = JStr(text, "notes");
                DownloadUrl = JStr(text, "url");
                // Only a strictly newer version sets HasNew; an equal or older one clears it.
                HasNew = Cmp(latest, AboutForm.Ver) > 0;
                return HasNew;
            }
            catch
            {
                Failed = true;
                return false;
            }
            finally { Checked = true; }
        }

        // ---------- 开放状态 ----------
        public static bool Checked = false;       // 有没有检查过
        public static bool HasNew = false;        // 有没有新版本
        public static bool Failed = false;        // 检查失败（没网 / 服务没启用）
        public static string LatestVer = "";      // 服务器上的最新版号
        public static string Notes = "";          // 更新说明
        public static string DownloadUrl = "";    // 下载地址
    }
}
