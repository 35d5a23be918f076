/*
 * Searcher.Get picks Printers or Jobs by the class named after FROM. Each turns lines of CUPS tool
 * output into ManagementObjects whose props back the indexer. InvokeMethod and Delete run commands
 * through Cups.Do, which throws on a non-zero exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

// 替身：Windows 的 WMI（System.Management）。只有程序用到的成员；
// Win32_Printer、Win32_PrintJob 由 CUPS 的命令行工具（lpstat、lpoptions、lpadmin、cancel）回答，
// 其他类一律返回空集合（授权的机器码于是走它自己的后备办法）。
namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        // 只看 FROM 后面的类名
        public ManagementObjectCollection Get()
        {
            // The WHERE clause and selected properties are ignored and every printer or job is
            // returned, unlike System.Management, which evaluates the whole WQL query.
            string[] w = query.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cls = "";
            for (int i = 0; i + 1 < w.Length; i++)
                if (string.Equals(w[i], "FROM", StringComparison.OrdinalIgnoreCase)) { cls = w[i + 1]; break; }
            List<ManagementObject> list = new List<ManagementObject>();
            if (string.Equals(cls, "Win32_Printer", StringComparison.OrdinalIgnoreCase)) Printers(list);
            else if (string.Equals(cls, "Win32_PrintJob", StringComparison.OrdinalIgnoreCase)) Jobs(list);
            return new ManagementObjectCollection(list);
        }

        // lpstat -p：每台打印机一行 "printer NAME is idle. …" / "… now printing …" / "… disabled since …"
        static void Printers(List<ManagementObject> list)
        {
            Dictionary<string, string> uri = new Dictionary<string, string>();
            foreach (string l in Cups.Lines("lpstat", "-v"))
            {
                // device for NAME: URI
                int c = l.IndexOf(": ");
                if (l.StartsWith("device for ") && c > 11) uri[l.Substring(11, c - 11)] = l.Substring(c + 2);
            }
            string def = "";
            foreach (string l in Cups.Lines("lpstat", "-d"))
                if (l.StartsWith("system default destination: ")) def = l.Substring(28).Trim();

            foreach (string l in Cups.Lines("lpstat", "-p"))
            {
                if (!l.StartsWith("printer ")) continue;
                string name = l.Split(' ')[1];
                int status = l.Contains(" disabled since") ? 7 : l.Contains(" now printing") ? 4 : 3;
                string port;
                uri.TryGetValue(name, out port);
                ManagementObject o = new ManagementObject("Win32_Printer");
                o.props["Name"] = name;
                o.props["PortName"] = port ?? "";
                o.props["DriverName"] = MakeModel(name);
                o.props["PrinterStatus"] = status;
                o.props["DetectedErrorState"] = 0;
                o.props["WorkOffline"] = false;
                o.props["Default"] = name == def;
                list.Add(o);
            }
        }

        // lpoptions -p NAME 里的 printer-make-and-model='…'
        static string MakeModel(string name)
        {
            string all = string.Join(" ", Cups.Lines("lpoptions", "-p", name));
            const string key = "printer-make-and-model=";
            int k = all.IndexOf(key);
            if (k < 0) return "";
            k += key.Length;
            if (k < all.Length && (all[k] == '\'' || all[k] == '"'))
            {
                int e = all.IndexOf(all[k], k + 1);
                return e < 0 ? all.Substring(k + 1) : all.Substring(k + 1, e - k - 1);
            }
            int sp = all.IndexOf(' ', k);
            return sp < 0 ? all.Substring(k) : all.Substring(k, sp - k);
        }

        // lpstat -o："PDF-12  root  1024  日期"，Name 按 Windows 的写法 "PDF, 12"
        static void Jobs(List<ManagementObject> list)
        {
            foreach (string l in Cups.Lines("lpstat", "-o"))
            {
                string id = l.Split(' ')[0];
                int d = id.LastIndexOf('-');
                if (d <= 0) continue;
                ManagementObject o = new ManagementObject("Win32_PrintJob");
                o.props["Name"] = id.Substring(0, d) + ", " + id.Substring(d + 1);
                o.props["JobId"] = id;
                list.Add(o);
            }
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject
    {
        string cls;
        internal Dictionary<string, object> props = new Dictionary<string, object>();

        internal ManagementObject(string cls) { this.cls = cls; }

        public object this[string name]
        {
            // An unknown property gives null here, unlike System.Management, which throws
            // ManagementException.
            get { object v; props.TryGetValue(name, out v); return v; }
        }

        // SetDefaultPrinter → lpadmin -d；打印作业的 Delete → cancel
        public object InvokeMethod(string method, object[] args)
        {
            if (cls == "Win32_Printer" && method == "SetDefaultPrinter") Cups.Do("lpadmin", "-d", (string)props["Name"]);
            else if (cls == "Win32_PrintJob" && method == "Delete") Delete();
            else throw new InvalidOperationException("Invalid method");
            // Always returns 0, and other methods throw InvalidOperationException.
            // System.Management returns the method's own result and throws ManagementException.
            return (uint)0;
        }

        public void Delete()
        {
            if (cls != "Win32_PrintJob") throw new InvalidOperationException("Not supported");
            Cups.Do("cancel", (string)props["JobId"]);
        }
    }

    // 运行 CUPS 的命令行工具，输出固定为英文
    static class Cups
    {
        static Process Start(string[] cmd)
        {
            ProcessStartInfo si = new ProcessStartInfo(cmd[0]);
            StringBuilder a = new StringBuilder();
            for (int i = 1; i < cmd.Length; i++) a.Append(i > 1 ? " \"" : "\"").Append(cmd[i].Replace("\"", "\\\"")).Append("\"");
            si.Arguments = a.ToString();
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            si.EnvironmentVariables["LANG"] = "C.UTF-8";
            si.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            return Process.Start(si);
        }

        internal static string[] Lines(params string[] cmd)
        {
            using (Process p = Start(cmd))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return o.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        // 改动类命令失败时抛出，调用方据此判断没做成
        internal static void Do(params string[] cmd)
        {
            using (Process p = Start(cmd))
            {
                p.StandardOutput.ReadToEnd();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(err.Trim());
            }
        }
    }
}
