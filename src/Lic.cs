/*
 * Verifies offline license strings against an embedded RSA-2048 public key and binds each license
 * to a machine code: the first 12 hex characters of a SHA-256 hash over hardware serials, with an
 * older fingerprint variant accepted alongside. The result is cached in _kind, which Load fills
 * lazily on the first Kind read. Load checks the ini setting and then a registry copy, and
 * rewrites whichever store is missing or differs. Activate and Forget write both stores and clear
 * _loaded, so the next read recomputes. Online helpers exchange JSON over HTTP to recover, redeem
 * or claim license strings for Activate, and to send feedback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace PdfBatchPrinter
{
    // 授权码离线校验（RSA-2048 公私钥）：这里只有公钥，无法伪造签名。
    // 授权码包含【机器绑定码】与【到期日】，伪造需私钥。
    public static class Lic
    {
        /// <summary>
        /// Prepended to both fingerprints before hashing, so changing it changes every machine code
        /// and no issued license would match its machine field any more.
        /// </summary>
        private const string SaltMachine = "TALDEVIO-PDFTOOL-2026-MACHINE-9F3A";
        // 公钥 RSA-2048 模数（base64），指数固定为 65537。
        private const string PubMod = "wRk3DATr/SNAtICS+xGU6dbZs3bEvHqITxBg1TGiQsy+Cm0/H6L1W/2zI3zow3eYjZ177FYND/dF1KyEvOgH/qIgPEreu8m0b/EmEkPPvVFF8mlCGiDnB/ZkUtRftef2bmbrfdc3O0MeLt8tZcL2Boi4Ud6ShpOb6klWFHLLef/6aOO97csOY/XVH/Pn+tFNDPWtmvWclhRzvrhOid16/73YJloKX6jcyoYW4tIpdk+1+JhuQCJhgHzS6MXC8e6uDrlLWYh6a+dMUjuvNdoVqrlDXx/lnfakJ31EreqY4sZiVuMRXQfl+YXzyZPACKgHUNIv2F12JAWQzgr7BTVIHw==";

        /// <summary>
        /// First pipe field of every license and the start of the signed payload; CleanLic also
        /// searches for it, with its trailing pipe, to drop pasted text in front.
        /// </summary>
        private const string LicPrefix = "QGLIC1";
        private const string KeyCode = "lic";       // 存到配置里的字段名
        private const string KeyKind = "licby";     // 记住这是哪种授权，方便界面上写清楚

        /// <summary>
        /// Key under HKEY_CURRENT_USER holding a second copy of the cleaned license, read by
        /// LoadReg and written by SaveReg.
        /// </summary>
        private const string RegSub = @"Software\PDFOfficeTool";
        private const string RegVal = "lic";

        /// <summary>
        /// Used by ApiBase whenever the licapi setting is missing, blank or only slashes.
        /// </summary>
        private const string ApiDefault = "https://lic.pdftool.example";

        /// <summary>
        /// Cached kind ("P", "I" or empty); only meaningful after Load has run, which the Kind
        /// getter ensures.
        /// </summary>
        private static string _kind;
        /// <summary>
        /// Set before Load does any work, so a failing load is not retried on every Kind read;
        /// Activate and Forget clear it to force a reload.
        /// </summary>
        private static bool _loaded;

        // ---------- 机器码 ----------
        public static string MachineCode()
        {
            // Hash12 yields 12 uppercase hex characters, split into three groups of four, e.g.
            // "1A2B3C4D5E6F" becomes "1A2B-3C4D-5E6F".
            string h = Hash12(SaltMachine + "|" + RawFingerprint());
            return h.Substring(0, 4) + "-" + h.Substring(4, 4) + "-" + h.Substring(8, 4);
        }
        /// <summary>
        /// The undashed 12-character form is what licenses carry in their machine field, so
        /// comparisons use this rather than MachineCode.
        /// </summary>
        private static string MachineRaw()
        {
            return MachineCode().Replace("-", "");
        }

        // v1 机器码兼容（主板序列号 + UUID + BIOS + CPU）：
        // 新机器码只用主板/UUID/BIOS，旧授权码绑的是 v1 机器码。
        // 双码共存：任一匹配即放行，不强制重签。
        public static string MachineCodeLegacy()
        {
            // Same hashing and grouping as MachineCode, but over the fingerprint that includes the
            // CPU id, so licenses bound to that form keep matching.
            string h = Hash12(SaltMachine + "|" + RawFingerprintLegacy());
            return h.Substring(0, 4) + "-" + h.Substring(4, 4) + "-" + h.Substring(8, 4);
        }
        private static string MachineRawLegacy()
        {
            return MachineCodeLegacy().Replace("-", "");
        }

        private static string RawFingerprint()
        {
        // 机器指纹只用主板序列号 / UUID / BIOS 序列号 —— 这三个插拔 USB 绝对不会变。
        // （以前还要读 CPU，而 CPU 序列号在多数电脑上读不到、取到的值还会随插 USB 变，会让授权码反复失效）
            var list = new List<string>();
            string board = WmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            string uuid = WmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string bios = WmiValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            // The letter tags record which source each value came from, so a machine lacking a
            // board serial does not hash the same as one whose BIOS serial has the same text.
            if (!IsPlaceholder(board)) list.Add("B:" + board);
            // IsPlaceholder misses an all-zero UUID because its dashes survive the zero check, so
            // dashes are removed first: "00000000-0000-..." then leaves nothing and is skipped.
            if (!IsPlaceholder(uuid) && uuid.Replace("-", "").Replace("0", "").Length > 0) list.Add("U:" + uuid);
            if (!IsPlaceholder(bios)) list.Add("S:" + bios);

            // The order is fixed (board, UUID, BIOS), so the joined string and its hash stay the
            // same across runs.
            if (list.Count > 0) return string.Join("|", list.ToArray());

        // 上面读到的都是厂商占位符 → 换 CPU 序列号；还不行就用 C 盘卷序列号
            string cpu = WmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            if (!IsPlaceholder(cpu)) return "P:" + cpu;

            // The volume serial only needs to be non-empty; it is not run through IsPlaceholder.
            string vol = WmiValue("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber");
            if (vol.Length > 0) return "V:" + vol;

            // This last resort depends on the computer name and OS version string, so renaming the
            // machine or an OS update that changes the version string changes the code.
            return Environment.MachineName + "|" + Environment.OSVersion.VersionString;
        }

        // v1 机器码兼容：主板/UUID/BIOS/CPU 一起参与
        private static string RawFingerprintLegacy()
        {
            // Mirrors RawFingerprint, except that the CPU id joins the list instead of being a
            // separate fallback; if all four are placeholders it goes straight to the volume
            // serial.
            var list = new List<string>();
            string board = WmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            string uuid = WmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string bios = WmiValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            string cpu = WmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            if (!IsPlaceholder(board)) list.Add("B:" + board);
            if (!IsPlaceholder(uuid) && uuid.Replace("-", "").Replace("0", "").Length > 0) list.Add("U:" + uuid);
            if (!IsPlaceholder(bios)) list.Add("S:" + bios);
            if (!IsPlaceholder(cpu)) list.Add("P:" + cpu);        // 与旧版算法一致含 CPU
            if (list.Count > 0) return string.Join("|", list.ToArray());
            string vol = WmiValue("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber");
            if (vol.Length > 0) return "V:" + vol;
            return Environment.MachineName + "|" + Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Returns the first row's property, trimmed and upper-cased, or an empty string when the
        /// query throws or yields no rows, so callers never receive null.
        /// </summary>
        private static string WmiValue(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject mo in s.Get())
                    {
                        string v = Convert.ToString(mo[prop]);
                        if (v != null) return v.Trim().ToUpperInvariant();
                    }
            }
            catch { }
            return "";
        }

        // 厂商偷懒塞的占位符：全 0 / 空 / "To be filled by O.E.M." 等 → 不能当机器码用
        private static bool IsPlaceholder(string v)
        {
            if (v == null) return true;
            string u = v.Trim().ToUpperInvariant();
            // Anything shorter than four characters counts as unusable, e.g. "N/A".
            if (u.Length < 4) return true;
            if (u.Replace("0", "").Length == 0) return true;
            if (u.IndexOf("TO BE FILLED") >= 0) return true;
            // Any value that merely contains "OEM" is treated as a placeholder too, not only the
            // full filler phrase.
            if (u.IndexOf("O.E.M") >= 0 || u.IndexOf("OEM") >= 0) return true;
            if (u == "NONE" || u == "UNKNOWN" || u == "DEFAULT STRING" || u == "NOT SPECIFIED" || u == "SYSTEM SERIAL NUMBER") return true;
            return false;
        }

        /// <summary>
        /// Only the first 6 of the 32 SHA-256 bytes are kept, each printed as two uppercase hex
        /// digits, giving 12 characters.
        /// </summary>
        private static string Hash12(string text)
        {
            using (SHA256Managed sha = new SHA256Managed())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Expects prefix|kind|machine|expiry|signature and checks the RSA signature over the first
        /// four fields; the out values are filled as parsing proceeds, so after a false result they
        /// may hold partial values.
        /// </summary>
        private static bool VerifyLic(string text, out string kind, out string mc, out string exp)
        {
            kind = ""; mc = ""; exp = "";
            if (text == null) return false;
            string t = CleanLic(text);
            if (t.StartsWith("{") || t.Length < 40) return false;     // 明显不是一串授权码
            string[] parts = t.Split('|');
            // Exactly five pipe-separated fields are required; Base64 has no pipe character, so
            // any extra pipe makes the code malformed.
            if (parts.Length != 5) return false;
            if (parts[0].Trim().ToUpperInvariant() != LicPrefix) return false;
            // Kind and machine field are upper-cased before the payload is rebuilt, so the
            // signature must cover the upper-case form, and letter case in the pasted text does
            // not matter.
            kind = parts[1].Trim().ToUpperInvariant();
            mc = parts[2].Trim().ToUpperInvariant();
            exp = parts[3].Trim();
            // Only kinds "P" and "I" exist; KindText and Activate map them to their display texts.
            if (kind != "P" && kind != "I") return false;
            byte[] sig;
            // A Base64 decoding error returns false here rather than reaching the RSA block.
            try { sig = Convert.FromBase64String(parts[4].Trim()); }
            catch { return false; }
            if (sig.Length != 256) return false;   // RSA-2048 签名是 256 字节
            try
            {
                // The payload is rebuilt from the trimmed fields, so whitespace around fields in
                // the pasted string does not affect verification.
                string payload = LicPrefix + "|" + kind + "|" + mc + "|" + exp;
                var csp = new CspParameters(24);   // PROV_RSA_AES
                using (var rsa = new RSACryptoServiceProvider(2048, csp))
                {
                    var p = new RSAParameters();
                    p.Modulus = Convert.FromBase64String(PubMod);
                    p.Exponent = new byte[] { 0x01, 0x00, 0x01 };   // 65537
                    rsa.ImportParameters(p);
                    // RSACryptoServiceProvider.VerifyHash checks a PKCS#1 v1.5 signature against
                    // this SHA-256 of the UTF-8 payload.
                    byte[] hash;
                    using (SHA256Managed sha = new SHA256Managed())
                        hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                    return rsa.VerifyHash(hash, "2.16.840.1.101.3.4.2.1", sig); // 用公钥验 SHA-256 签名
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Requires exactly eight characters. "00000000" means no expiry; otherwise all eight must
        /// be digits. Equal-length yyyyMMdd strings sort in calendar order, so an ordinal compare
        /// with today's local date keeps the license valid on its expiry day and rejects it from
        /// the day after.
        /// </summary>
        private static bool ExpOk(string exp)
        {
            if (exp == null || exp.Length != 8) return false;
            if (exp == "00000000") return true;                       // 永久
            for (int k = 0; k < 8; k++) if (exp[k] < '0' || exp[k] > '9') return false;
            return string.CompareOrdinal(DateTime.Now.ToString("yyyyMMdd"), exp) <= 0;
        }

        private static void Load()
        {
            if (_loaded) return;
            // Marked loaded before trying, so even after an exception _kind stays empty until
            // Activate or Forget clear the flag.
            _loaded = true;
            try
            {
                // The ini value is tried first, then the registry; a missing value comes back
                // empty and simply fails VerifyLic.
                foreach (string cand in new string[] { AppSettings.Get(KeyCode, ""), LoadReg() })
                {
                    string k, m, e;
                    if (VerifyLic(cand, out k, out m, out e) && ExpOk(e))
                    {
                        // 双机器码：旧 v1 码绑的机器也放行
                        if (m != MachineRaw() && m != MachineRawLegacy()) continue;
                        _kind = k;
                        // 配置文件（ini）与注册表双保险比一比，丢了就补回去
                        string clean = CleanLic(cand);
                        try
                        {
                            if (AppSettings.Get(KeyCode, "") != clean) AppSettings.Set(KeyCode, clean);
                            // The kind is rewritten on every successful load because it is only a
                            // display hint.
                            AppSettings.Set(KeyKind, k);
                        }
                        catch { }
                        // Sits outside the ini try block, so a failed ini write still lets the
                        // registry copy be repaired.
                        if (LoadReg() != clean) SaveReg(clean);
                        return;
                    }
                }
            }
            catch { }
            // Reached when no candidate passes or an exception occurs; the app then reads as
            // unlicensed unless DevMode is set.
            _kind = "";
        }

        private static string CleanLic(string text)
        {
            if (text == null) return "";
            // Line breaks are removed first so a code wrapped across lines joins back into one
            // string.
            string t = text.Trim().Replace("\r", "").Replace("\n", "");
            // 顺便把回车以及 "QGLIC1|" 前面粘进来的杂质截掉
            int p = t.IndexOf("QGLIC1|", StringComparison.OrdinalIgnoreCase);
            // Trims only when something precedes the prefix; a match at index 0 is left as is.
            if (p > 0) t = t.Substring(p);
            // Base64 签名末尾固定是 "==" —— 把它后面粘进来的杂质全部剪掉，
            // 这样从几乎任何地方复制带过来的完整授权码都能校验通过
            int q = t.LastIndexOf("==", StringComparison.Ordinal);
            if (q > 0) t = t.Substring(0, q + 2);
            // Spaces are removed last, including any inside fields, which VerifyLic would
            // otherwise trim only at field edges.
            return t.Replace(" ", "");
        }

        // ---------- 注册表备份 ----------
        // 授权码在注册表里另存一份，与 ini 互为备份。
        private static void SaveReg(string v)
        {
            try
            {
                // CreateSubKey opens or creates the key; null is stored as an empty string, which
                // Forget uses to blank the copy, and write errors are swallowed.
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegSub))
                    k.SetValue(RegVal, v ?? "", Microsoft.Win32.RegistryValueKind.String);
            }
            catch { }
        }
        /// <summary>
        /// Returns the stored copy, or an empty string when the key or value is absent or cannot be
        /// read.
        /// </summary>
        private static string LoadReg()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegSub))
                {
                    if (k == null) return "";
                    object o = k.GetValue(RegVal);
                    return o == null ? "" : Convert.ToString(o);
                }
            }
            catch { return ""; }
        }

        // ---------- 开放接口 ----------
        public static string Kind { get { Load(); return _kind == null ? "" : _kind; } }

        /// <summary>
        /// DevMode short-circuits, so in developer mode Kind, and with it Load, is not evaluated.
        /// </summary>
        public static bool Licensed { get { return DevMode || Kind != ""; } }

        public static string KindText()
        {
            if (DevMode) return "开发测试模式";
            string k = Kind;
            if (k == "P") return "个人买断授权";
            if (k == "I") return "内部授权";
            return "免费版";
        }

        /// <summary>
        /// Checks signature, then expiry, then machine binding, each failure with its own message,
        /// then persists. An ini write failure aborts before the registry is touched.
        /// </summary>
        public static bool Activate(string text, out string msg)
        {
            string k, m, e;
            if (!VerifyLic(text, out k, out m, out e))
            {
                msg = "授权码校验失败：请确认复制的是完整一整串（以 QGLIC1| 开头，总长约 370 个字符），中间不要漏字符。";
                return false;
            }
            if (!ExpOk(e))
            {
                msg = "这个授权码已过期，请重新获取。";
                return false;
            }
            // 兼容绑定 v1 机器码的旧授权码
            string MachV3 = MachineCode().Replace("-", "");
            string MachV1 = MachineCodeLegacy().Replace("-", "");
            // Either the current or the legacy undashed code may match, the same rule Load
            // applies.
            if (m != MachV3 && m != MachV1)
            {
                msg = "这个授权码是和另一台电脑的机器码绑定的，本机用不了；请把本机机器码发给作者重新签发。";
                return false;
            }
            // The cleaned text is stored rather than the raw paste, so Load later sees the same
            // string in both stores.
            string clean = CleanLic(text);
            try { AppSettings.Set(KeyCode, clean); AppSettings.Set(KeyKind, k); }
            catch { msg = "授权码已校验通过，但写入配置失败，请检查程序目录或用户目录是否可写。"; return false; }
            SaveReg(clean);
            // Clearing _loaded makes the next Kind read re-verify from storage; if that load
            // fails, _kind is reset to empty despite the assignment below.
            _loaded = false;
            _kind = k;
            msg = k == "I" ? "已激活：内部授权，长期可用。" : "已激活：个人买断授权，感谢支持。";
            return true;
        }

        public static void Forget()
        {
            // Clears the ini keys and the registry copy, strips license lines from a separate
            // older ini under local application data, and clears the cache.
            try { AppSettings.Set(KeyCode, ""); AppSettings.Set(KeyKind, ""); } catch { }
            try
            {
                string legacy = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PDF办公小工具", "设置.ini");
                // The older file is only edited when it is a different file from the one
                // AppSettings uses, which was already cleared above.
                if (File.Exists(legacy) && !string.Equals(legacy, AppSettings.IniPath, StringComparison.OrdinalIgnoreCase))
                {
                    var keep = new List<string>(File.ReadAllLines(legacy, Encoding.UTF8));
                    // Drops lines that start, after leading whitespace and ignoring case, with
                    // "lic=" or "licby="; all other lines are kept in order.
                    keep.RemoveAll(l => { var s = l.TrimStart(); return s.StartsWith(KeyCode + "=", StringComparison.OrdinalIgnoreCase) || s.StartsWith(KeyKind + "=", StringComparison.OrdinalIgnoreCase); });
                    // Rewritten with CRLF line ends and a UTF-8 byte order mark; any file error is
                    // swallowed.
                    File.WriteAllText(legacy, string.Join("\r\n", keep.ToArray()) + "\r\n", new UTF8Encoding(true));
                }
            }
            catch { }
            SaveReg("");
            // With the stores blank, the next Kind read runs Load, finds nothing and keeps _kind
            // empty.
            _loaded = false;
            _kind = "";
        }

        public static string SampleCode(string machine, string kind)
        {
            return "";
        }

        // ---------- 在线服务 ----------
        // 地址可在 AppSettings 的 licapi 里改，为空时用默认地址。
        public static string ApiBase()
        {
            string u = AppSettings.Get("licapi", ApiDefault);
            // Trailing slashes are trimmed so callers can append paths such as "/feedback" without
            // doubling the slash.
            if (u != null) u = u.Trim().TrimEnd('/');
            // A setting that is blank, or only slashes, falls back to the default address.
            if (u == null || u.Length == 0) u = ApiDefault;
            return u;
        }

        // 从简单 JSON 里取出一个字符串、数值或 true/false
        private static string JsonStr(string json, string key)
        {
            if (json == null) return "";
            // The key must be followed directly by a colon; a space before the colon means no
            // match.
            int k = json.IndexOf("\"" + key + "\":");
            if (k < 0) return "";
            // Skips the quoted key and colon: for key "ok" in {"ok":true}, IndexOf gives 1, adding
            // 2 + 3 lands on 't', and the result is "true".
            k += key.Length + 3;
            while (k < json.Length && (json[k] == ' ' || json[k] == '\t')) k++;
            if (k >= json.Length) return "";
            if (json[k] == '"')
            {
                // A quoted value runs up to the next double quote character.
                int e = json.IndexOf('"', k + 1);
                return e < 0 ? "" : json.Substring(k + 1, e - k - 1);
            }
            int j = k;
            if (json[j] == 't') return "true";
            if (json[j] == 'f') return "false";
            while (j < json.Length && "0123456789-".IndexOf(json[j]) >= 0) j++;
            return json.Substring(k, j - k);
        }

        // JSON 字符串转义
        private static string JsonEsc(string s)
        {
            if (s == null) return "";
            // Backslashes are escaped first; otherwise the backslashes added for quotes and
            // control characters would be doubled again.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }
        public static bool SubmitFeedback(string kind, string content, string contact, out string msg)
        {
            // Sends no images; the body then carries an empty "images" array.
            return SubmitFeedback(kind, content, contact, null, out msg);
        }
        public static bool SubmitFeedback(string kind, string content, string contact,
            List<FeedbackImage> images, out string msg)
        {
            msg = "";
            string imgArr = "";
            // Image data is inserted without escaping because Base64 has no characters that need
            // it in a JSON string; names go through JsonEsc.
            if (images != null && images.Count > 0)
            {
                var sb = new StringBuilder();
                sb.Append("[");
                for (int i = 0; i < images.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("{\"name\":\"").Append(JsonEsc(images[i].Name))
                      .Append("\",\"data\":\"").Append(images[i].Base64).Append("\"}");
                }
                sb.Append("]");
                imgArr = sb.ToString();
            }
            // Besides the user's text, the body carries the current machine code, app version, OS
            // version, default printer and log tail, so every feedback post reads hardware data
            // and the print log.
            string body = "{\"kind\":\"" + JsonEsc(kind) +
                "\",\"content\":\"" + JsonEsc(content) +
                "\",\"contact\":\"" + JsonEsc(contact) +
                "\",\"mc\":\"" + JsonEsc(MachineCode()) +
                "\",\"ver\":\"" + JsonEsc(AboutForm.Ver) +
                "\",\"os\":\"" + JsonEsc(Environment.OSVersion.VersionString) +
                "\",\"printer\":\"" + JsonEsc(FeedbackPrinter()) +
                "\",\"log\":\"" + JsonEsc(FeedbackLogTail()) +
                "\",\"images\":" + (imgArr == "" ? "[]" : imgArr) + "}";
            try
            {
                // TLS 1.2 is OR-ed into the process-wide protocol set, so it also applies to every
                // later request; a failure here is ignored.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                string resp = HttpPostJson(ApiBase() + "/feedback", body);
                // Only a bare true for "ok" counts as success, and msg then stays empty.
                if (JsonStr(resp, "ok") == "true") return true;
                // 服务端拒绝时把它的提示原样还给界面。
                string serverMsg = JsonStr(resp, "msg");
                msg = serverMsg == "" ? "服务器没接受这条反馈，稍后再试" : serverMsg;
                return false;
            }
            catch (Exception ex)
            {
                // Network failures and HTTP error statuses, which GetResponse raises as
                // exceptions, end here with the exception text.
                msg = "连不上服务器（" + ex.Message + "）";
                return false;
            }
        }

        // 反馈附带默认打印机名和打印日志末尾几行，方便判断问题出在哪台电脑、哪台打印机。
        private static string FeedbackPrinter()
        {
            try
            {
                // A new PrintDocument starts on the system default printer, so this name is the
                // default; an empty name is reported as not set.
                using (var doc = new System.Drawing.Printing.PrintDocument())
                {
                    string p = doc.PrinterSettings.PrinterName;
                    return p == "" ? "未设置默认打印机" : p;
                }
            }
            catch { return "读取失败"; }
        }
        private static string FeedbackLogTail()
        {
            try
            {
                string f = Path.Combine(AppLog.Dir(), "print-detail.txt");
                if (!File.Exists(f)) return "";
                string[] lines = File.ReadAllLines(f);
                // Keeps at most the last five lines; a three-line file returns all three.
                int start = lines.Length > 5 ? lines.Length - 5 : 0;
                string tail = "";
                for (int i = start; i < lines.Length; i++) tail += lines[i] + "\n";
                // Lines are joined with "\n" and trimmed; a missing file or read error gives an
                // empty string.
                return tail.Trim();
            }
            catch { return ""; }
        }

        public static bool OnlineActivate(out string msg)
        {
            msg = "";
            string oid, code;
            // Recovery and activation are chained: a code returned by MyLicense goes through the
            // full Activate checks before the cache changes.
            if (MyLicense(out oid, out code, out msg))
            {
                string info;
                if (Activate(code, out info))
                {
                    // KindText here reflects the kind Activate has just cached.
                    msg = "已找回本机授权：" + KindText();
                    return true;
                }
                msg = info;   // 服务端返回了码但本地验不过（签名/格式问题）→ 把原因原样给客户
                return false;
            }
            return false;    // 查询失败的原因已经在 MyLicense 返回的 msg 里
        }

        /// <summary>
        /// Posts UTF-8 JSON with 15-second timeouts and returns the body; nothing is caught, so
        /// network failures and error statuses reach the caller as exceptions.
        /// </summary>
        private static string HttpPostJson(string url, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "PDFOfficeTool/1.5";
            using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        // GET 请求，返回响应文本。
        private static string HttpGetText(string url)
        {
            // Same timeouts and user agent as HttpPostJson, without a request body.
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.UserAgent = "PDFOfficeTool/1.5";
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        // 在线帮用户找回：用当前机器码去查服务端历史授权记录。
        // ok=true 时返回授权码(可直接 Activate)；否则 msg 给出原因（没有记录 / 网络问题等）。
        public static bool MyLicense(out string oid, out string code, out string msg)
        {
            oid = ""; code = ""; msg = "";
            string baseUrl = ApiBase();
            if (baseUrl == "") { msg = "在线服务未配置，请用授权码离线激活。"; return false; }
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                // Both current and legacy codes are sent, URL-escaped, so the server can match a
                // license bound to either form.
                string resp = HttpGetText(baseUrl + "/lic/my?mc=" + Uri.EscapeDataString(MachineCode()) +
                    "&mc2=" + Uri.EscapeDataString(MachineCodeLegacy()));
                // Spaces are stripped and case ignored before looking for "ok":true, so "ok": true
                // also counts; anything else is a failure carrying the server's msg if present.
                if (resp.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    msg = JsonStr(resp, "msg");
                    if (msg == "") msg = "查询失败，请稍后再试";
                    return false;
                }
                code = JsonStr(resp, "code");
                // An ok reply with an empty code means the server has no record for this machine.
                if (code != "") { oid = JsonStr(resp, "oid"); return true; }
                msg = "本机没有找到历史授权记录。如果确实买过，把本机机器码发到 support@pdftool.example 或公众号，人工核对后补发。";
                return false;
            }
            catch (Exception ex)
            {
                msg = "连不上授权服务器（" + ex.Message + "）";
                return false;
            }
        }

        // 在线兑换：把兑换码换成本机授权码（Base64 串，可直接喂给 Activate）
        // ok=true 时 licCode 即本机授权码；ok=false 时 msg 给出原因。
        public static bool Redeem(string redeemCode, out string licCode, out string msg)
        {
            licCode = ""; msg = "";
            string baseUrl = ApiBase();
            if (baseUrl == "") { msg = "在线服务未配置，请直接用授权码激活。"; return false; }
            string rc = redeemCode == null ? "" : redeemCode.Trim();
            // Only codes with this fixed prefix are sent, ignoring letter case; anything else is
            // rejected locally.
            if (!rc.StartsWith("TALDEVIO-", StringComparison.OrdinalIgnoreCase))
            {
                msg = "格式不对：请粘贴微店订单页里的「订单编号」（一长串数字）";
                return false;
            }
            string body = "{\"code\":\"" + JsonEsc(rc) + "\",\"mc\":\"" + JsonEsc(MachineCode()) +
                "\",\"mc2\":\"" + JsonEsc(MachineCodeLegacy()) + "\"}";
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                string resp = HttpPostJson(baseUrl + "/redeem", body);
                if (resp.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    msg = JsonStr(resp, "msg");
                    if (msg == "") msg = "激活失败，请检查订单编号或稍后再试";
                    return false;
                }
                licCode = JsonStr(resp, "code");
                if (licCode == "") { msg = "服务器返回了空的授权码，请联系客服"; return false; }
                // The success message is whatever the server sent and may be empty.
                msg = JsonStr(resp, "msg");
                return true;
            }
            catch (System.Net.WebException we)
            {
                // HTTP error statuses arrive as WebException; the error body is read to pick up
                // the server's msg.
                try
                {
                    using (var r = we.Response as System.Net.HttpWebResponse)
                    {
                        if (r != null)
                        using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                        {
                            string body2 = sr.ReadToEnd();
                            msg = JsonStr(body2, "msg");
                        }
                    }
                }
                catch { }
                // An empty message, or one containing "not found", is replaced by a generic text
                // naming the HTTP status, or "?" when no response came back.
                if (msg == "" || msg.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
                    msg = "兑换服务暂时不可用（HTTP " + (we.Response == null ? "?" : Convert.ToString(((System.Net.HttpWebResponse)we.Response).StatusCode)) + "）。可改用授权码激活，或把机器码发给客服（公众号：打印工具助手）人工签码。";
                return false;
            }
            catch (Exception ex)
            {
                msg = "兑换出错（" + ex.Message + "）";
                return false;
            }
        }

        // 按「订单编号 + 当前机器码」自助签发授权。
        // ok=true 时 licCode 是本机授权码（Base64 串，可直接喂给 Activate）。
        public static bool ClaimByOrder(string orderNo, out string licCode, out string msg)
        {
            licCode = ""; msg = "";
            string baseUrl = ApiBase();
            if (baseUrl == "") { msg = "在线服务未配置，请用激活码离线激活。"; return false; }
            string ono = orderNo == null ? "" : orderNo.Trim();
            // Trimmed order numbers shorter than 8 characters are rejected without a request.
            if (ono.Length < 8)
            {
                msg = "订单编号太短，请复制微店订单页里完整的「订单编号」（8 位以上）。";
                return false;
            }
            // Only the current machine code is sent, so the issued license is bound to the
            // current-style code.
            string body = "{\"order_no\":\"" + JsonEsc(ono) + "\",\"mc\":\"" + JsonEsc(MachineCode()) + "\"}";
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
                string resp = HttpPostJson(baseUrl + "/claim", body);
                if (resp.Replace(" ", "").IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    msg = JsonStr(resp, "msg");
                    if (msg == "") msg = "激活失败，请核对订单编号或稍后再试";
                    return false;
                }
                licCode = JsonStr(resp, "code");
                if (licCode == "") { msg = "服务器返回了空的授权码，请联系客服"; return false; }
                msg = JsonStr(resp, "msg");
                if (msg == "") msg = "授权已签发";
                return true;
            }
            catch (System.Net.WebException we)
            {
                try
                {
                    using (var r = we.Response as System.Net.HttpWebResponse)
                    {
                        if (r != null)
                        using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                        {
                            string body2 = sr.ReadToEnd();
                            msg = JsonStr(body2, "msg");
                        }
                    }
                }
                catch { }
                // Used when the error body had no msg or there was no response at all.
                if (msg == "")
                    msg = "连不上授权服务器，可改用手机打开 https://lic.pdftool.example/claim 用订单号激活，或在公众号「打印工具助手」留言。";
                return false;
            }
            catch (Exception ex)
            {
                msg = "激活出错（" + ex.Message + "）；可改用手机打开 https://lic.pdftool.example/claim 用订单号激活。";
                return false;
            }
        }

        // true=当前以开发测试模式运行
        public static bool DevMode = false;
    }
}
