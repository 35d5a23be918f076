/*
 * Keeps program settings as key=value lines in one UTF-8 file. Its folder is chosen once, on the
 * first use of IniPath, and is shared by every reader, writer and the log folder. All access goes
 * through one lock, and Get and Set each reread the file, so there is no in-memory copy that could
 * go stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PdfBatchPrinter
{
    /// <summary>
    /// 设置.ini：每行 key=value（UTF-8）。程序目录可写就放程序旁边，
    /// 否则放 LocalApplicationData\PDF办公小工具\ 下。
    /// </summary>
    public static class AppSettings
    {
        static readonly object gate = new object();
        static string _path;

        public static string IniPath
        {
            get
            {
                lock (gate)
                {
                    if (_path == null) _path = Locate();
                    return _path;
                }
            }
        }

        static string Locate()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Writability is tested by actually creating and deleting a probe file. Any failure,
            // including denied access, switches to the per-user folder, which is created if it is
            // missing.
            try
            {
                string probe = Path.Combine(dir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDF办公小工具");
                Directory.CreateDirectory(dir);
            }
            return Path.Combine(dir, "设置.ini");
        }

        public static string Get(string key, string def)
        {
            lock (gate)
            {
                if (!File.Exists(IniPath)) return def;
                foreach (string line in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    // Splits at the first '=', so a value may contain '=': the line a=x=y yields
                    // x=y. The key is trimmed and the value is not, lines that start with '=' or
                    // have none are skipped, and the first matching line wins.
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == key) return line.Substring(eq + 1);
                }
                return def;
            }
        }

        public static void Set(string key, string value)
        {
            lock (gate)
            {
                List<string> lines = File.Exists(IniPath)
                    ? new List<string>(File.ReadAllLines(IniPath, Encoding.UTF8)) : new List<string>();
                // Line breaks are stripped so a value can never spill into a second row, and null
                // is stored as an empty value. Only the first matching line is replaced, which is
                // the same line Get reads. The file is rewritten whole, with a BOM and CRLF
                // endings.
                string row = key + "=" + (value ?? "").Replace("\r", "").Replace("\n", "");
                int at = lines.FindIndex(delegate (string l) { int eq = l.IndexOf('='); return eq > 0 && l.Substring(0, eq).Trim() == key; });
                if (at >= 0) lines[at] = row; else lines.Add(row);
                File.WriteAllText(IniPath, string.Join("\r\n", lines.ToArray()) + "\r\n", new UTF8Encoding(true));
            }
        }
    }

    public static class AppLog
    {
        /// <summary>日志目录：设置.ini 旁边的「日志」文件夹，用到时才建。</summary>
        public static string Dir()
        {
            string d = Path.Combine(Path.GetDirectoryName(AppSettings.IniPath), "日志");
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
