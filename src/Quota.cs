/*
 * Counts how many times a free user has run a task today. The same "date|count|ticks" record is
 * kept in the app settings, a registry value under the current user, and a hidden file under local
 * app data. TodayUsed reads all three through Collect and keeps the newest date with the highest
 * count, so deleting one copy does not lower the count. Allow is checked before a task and Take
 * after it; Take adds one to the count and Save rewrites all three copies. Reset clears them, and
 * licensed or dev-mode runs skip counting.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PdfBatchPrinter
{
    public static class Quota
    {
        /// <summary>
        /// Free runs per calendar day. Remaining, the clamps in TodayUsed and the cap in Take are
        /// all measured against it.
        /// </summary>
        public const int DailyLimit = 3;
        /// <summary>
        /// Per-run file cap, checked in Allow ahead of everything except dev mode.
        /// </summary>
        public const int FreeFileLimit = 30;

        private const string IniKey = "quota";
        private const string RegPath = @"Software\PDF办公小工具";
        private const string RegKey = "quota";

        // ================= 本地今日额度 =================
        public static string Today()
        {
            // The eight-digit yyyyMMdd form keeps ordinal string order equal to calendar order,
            // which the comparisons in Collect and TodayUsed rely on.
            return DateTime.Now.ToString("yyyyMMdd");
        }

        public static int TodayUsed()
        {
            string today = Today();
            string bestDate = "";
            int bestUsed = 0;
            // Latest timestamp found in any copy; zero means none was recorded.
            long maxTicks = 0;

            // Each source is read in its own try, so a store that fails is skipped and the others
            // still count.
            try { Collect(AppSettings.Get(IniKey, ""), ref bestDate, ref bestUsed, ref maxTicks); }
            catch { }

            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k != null)
                    {
                        object v = k.GetValue(RegKey);
                        if (v != null) Collect(Convert.ToString(v), ref bestDate, ref bestUsed, ref maxTicks);
                    }
                }
            }
            catch { }

            try
            {
                string p = HiddenPath();
                if (File.Exists(p)) Collect(File.ReadAllText(p, Encoding.UTF8), ref bestDate, ref bestUsed, ref maxTicks);
            }
            catch { }

            if (maxTicks > 0)
            {
                long now = DateTime.Now.Ticks;
                // A recorded time more than ten hours ahead of the current clock is taken to mean
                // the clock was set back, and the day is reported as fully used.
                if (maxTicks - now > TimeSpan.TicksPerHour * 10) return DailyLimit;
            }

            if (bestDate == "") return 0;
            // A stored date later than today is handled the same way, so the quota counts as
            // spent.
            if (String.CompareOrdinal(bestDate, today) > 0) return DailyLimit;
            // A record from an earlier day means a new day with nothing used, so a stored count of
            // 2 from yesterday gives 0.
            if (bestDate != today) return 0;
            if (bestUsed < 0) return 0;
            // Keeps the result within 0..DailyLimit so Remaining never goes negative.
            if (bestUsed > DailyLimit) return DailyLimit;
            return bestUsed;
        }

        /// <summary>
        /// Merges one stored value into the running best. A value without '|' is read only as
        /// ticks. Otherwise the later date wins, and on the same date the larger count wins, so
        /// "D|1|t" followed by "D|3|t" leaves 3.
        /// </summary>
        static void Collect(string raw, ref string bestDate, ref int bestUsed, ref long maxTicks)
        {
            if (raw == null || raw.Trim().Length == 0) return;
            string[] p = raw.Split('|');
            if (p.Length < 2)
            {
                long oldTicks = ParseLong(p[0]);
                if (oldTicks > maxTicks) maxTicks = oldTicks;
                return;
            }
            string d = p[0].Trim();
            int u = ParseInt(p[1]);
            if (String.CompareOrdinal(d, bestDate) > 0)
            {
                bestDate = d;
                bestUsed = u;
            }
            else if (d == bestDate && u > bestUsed)
            {
                bestUsed = u;
            }
            if (p.Length >= 3)
            {
                long ticks = ParseLong(p[2]);
                if (ticks > maxTicks) maxTicks = ticks;
            }
        }

        /// <summary>
        /// Text that does not parse yields 0, and negative values are raised to 0.
        /// </summary>
        static int ParseInt(string s)
        {
            int v = 0;
            try { v = Int32.Parse(s.Trim()); } catch { v = 0; }
            return v < 0 ? 0 : v;
        }

        /// <summary>
        /// Text that does not parse yields 0, which TodayUsed treats as no timestamp.
        /// </summary>
        static long ParseLong(string s)
        {
            long v = 0;
            try { v = Int64.Parse(s.Trim()); } catch { v = 0; }
            return v;
        }

        static string HiddenPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFOfficeTool");
            return Path.Combine(dir, "q.dat");
        }

        public static int Remaining()
        {
            // Int32.MaxValue marks unlimited use. For an unlicensed user, 2 used gives 1 left.
            if (Lic.Licensed) return Int32.MaxValue;
            int used = TodayUsed();
            int left = DailyLimit - used;
            return left < 0 ? 0 : left;
        }

        public static string StatusText()
        {
            if (Lic.DevMode) return "开发测试模式 · 不限次数";
            string k = Lic.Kind;
            if (k == "P") return "已解锁 · 个人买断授权";
            if (k == "I") return "已解锁 · 内部授权";
            // Shows a fixed line without reading the stored count.
            if (Program.ShotMode) return "免费版 · 每天 3 次";
            return "免费版 · 今日剩余 " + Remaining() + "/" + DailyLimit + " 次";
        }

        public static bool Allow(Form owner, string task, int fileCount)
        {
            if (Lic.DevMode) return true;
            if (fileCount > FreeFileLimit)
            {
                MessageBox.Show(owner,
                    "免费版单次最多 " + FreeFileLimit + " 个文件，这次选了 " + fileCount + " 个。\n\n" +
                    "可以先分批处理，或解锁后取消这个限制（0.01 元买断）。",
                    "超出单次上限", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (Lic.Licensed) return true;
            if (Remaining() > 0) return true;

            DialogResult r = MessageBox.Show(owner,
                "今天的 " + DailyLimit + " 次免费额度已经用完了。\n\n" +
                "明天 0 点自动恢复；也可以现在解锁，0.01 元买断，不限次数。\n\n" +
                "要现在解锁吗？",
                "今日额度已用完", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return false;

            // The license state is read again after the dialog closes, so unlocking inside the
            // dialog lets the task run at once.
            LicenseForm lf = new LicenseForm();
            lf.ShowDialog(owner);
            lf.Dispose();
            return Lic.Licensed || Remaining() > 0;
        }

        public static void Take()
        {
            // Licensed and dev-mode runs are never written, so the stored count reflects only free
            // use.
            if (Lic.DevMode || Lic.Licensed) return;
            try
            {
                int used = TodayUsed();
                int next = used + 1;
                // Caps the count at DailyLimit, so 3 used stays 3 instead of becoming 4.
                if (next > DailyLimit) next = DailyLimit;
                Save(next);
            }
            catch { }
        }

        static void Save(int used)
        {
            long ticks = DateTime.Now.Ticks;
            // The same record goes to all three stores. The ticks let TodayUsed detect a clock
            // that was set back.
            string val = Today() + "|" + used + "|" + ticks;

            try { AppSettings.Set(IniKey, val); } catch { }

            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (k != null) k.SetValue(RegKey, val, RegistryValueKind.String);
                }
            }
            catch { }

            try
            {
                string p = HiddenPath();
                string dir = Path.GetDirectoryName(p);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Writes UTF-8 without a byte order mark, so the file holds only the record text.
                File.WriteAllText(p, val, new UTF8Encoding(false));
                try { File.SetAttributes(p, File.GetAttributes(p) | FileAttributes.Hidden); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// After all three copies are cleared, TodayUsed finds no date and reports 0.
        /// </summary>
        public static void Reset()
        {
            try { AppSettings.Set(IniKey, ""); } catch { }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath, true))
                {
                    if (k != null) k.DeleteValue(RegKey, false);
                }
            }
            catch { }
            try
            {
                string p = HiddenPath();
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }
    }
}
