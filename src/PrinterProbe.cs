/*
 * Reads a printer's state through WMI queries on Win32_Printer and Win32_PrintJob, and acts on
 * printers through WMI method calls or by launching rundll32 with printui.dll. Get finds the
 * printer whose name matches without regard to case, copies its port, driver, offline and default
 * flags, and passes the raw status codes to Describe for a label and colour. It then counts that
 * printer's jobs in a second query. ClearJobs and SetDefault run their own queries and report the
 * outcome as a count or a bool, swallowing WMI errors. Nothing is cached, so every call queries
 * the system again.
 */
using System;
using System.Drawing;
using System.Management;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    /// <summary>
    /// Result holder filled by PrinterProbe.Get; when no printer name matches, Port and Driver stay
    /// empty and Status keeps its default label and colour.
    /// </summary>
    public class PrinterStat
    {
        public string Name = "";
        public string Port = "";
        public string Driver = "";
        public int Jobs;
        public string Status = "未知";
        public Color StatusColor = UI.Muted;
        /// <summary>
        /// Only QueryOk has an initializer here, so IsDefault and Offline start false; QueryOk
        /// turns false only when the printer query itself throws, not when no printer matches.
        /// </summary>
        public bool IsDefault, Offline, QueryOk = true;
    }

    // 读取打印机状态 / 清空队列 / 设为默认
    public static class PrinterProbe
    {
        public static PrinterStat Get(string printerName)
        {
            PrinterStat st = new PrinterStat();
            st.Name = printerName ?? "";
            // A null or empty name returns at once without touching WMI, so Jobs stays 0 and
            // QueryOk stays true.
            if (st.Name == "") { st.Status = "未选择打印机"; return st; }

            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                using (ManagementObjectCollection col = s.Get())
                {
                    foreach (ManagementObject o in col)
                    {
                        string name = Convert.ToString(o["Name"]);
                        // Matching ignores case, and the break below makes the first match the
                        // only one used.
                        if (!string.Equals(name, st.Name, StringComparison.OrdinalIgnoreCase)) continue;

                        st.Port = Convert.ToString(o["PortName"]);
                        st.Driver = Convert.ToString(o["DriverName"]);
                        bool offline = false;
                        // Each property read has its own try so that a missing or unconvertible
                        // value leaves just that field at its default instead of aborting the
                        // whole lookup.
                        try { offline = Convert.ToBoolean(o["WorkOffline"]); } catch { }
                        st.Offline = offline;
                        try { st.IsDefault = Convert.ToBoolean(o["Default"]); } catch { }

                        int status = 0, der = 0;
                        try { status = Convert.ToInt32(o["PrinterStatus"]); } catch { }
                        try { der = Convert.ToInt32(o["DetectedErrorState"]); } catch { }

                        // The offline flag is passed separately because it outranks both numeric
                        // codes inside Describe.
                        Describe(st, offline, status, der);
                        break;
                    }
                }
            }
            catch { st.QueryOk = false; }

            // 队列中的待处理作业数
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob"))
                using (ManagementObjectCollection col = s.Get())
                    foreach (ManagementObject o in col)
                    {
                        string n = Convert.ToString(o["Name"]);
                        // A job counts when its Name begins with the printer name followed by a
                        // comma; this query runs even if the printer query failed, and a failure
                        // here leaves the count where it stopped.
                        if (n != null && n.StartsWith(st.Name + ",")) st.Jobs++;
                    }
            }
            catch { }

            return st;
        }

        /// <summary>
        /// Takes the first rule that applies: the offline flag, then DetectedErrorState codes 3 to
        /// 11, then PrinterStatus. For example, offline false with der 8 and ps 3 yields the der 8
        /// label in red, because der is checked first; der 0 with ps 2 or 3 yields the ready label
        /// in green, and any other unlisted ps yields the unknown label.
        /// </summary>
        static void Describe(PrinterStat st, bool offline, int ps, int der)
        {
            if (offline) { st.Status = "脱机（勾选了“脱机使用打印机”）"; st.StatusColor = UI.Red; return; }
            switch (der)
            {
                case 3: st.Status = "纸将尽"; st.StatusColor = UI.Amber; return;
                case 4: st.Status = "缺纸"; st.StatusColor = UI.Red; return;
                case 5: st.Status = "墨粉将尽"; st.StatusColor = UI.Amber; return;
                case 6: st.Status = "缺墨粉"; st.StatusColor = UI.Red; return;
                case 7: st.Status = "机盖未关好"; st.StatusColor = UI.Red; return;
                case 8: st.Status = "卡纸"; st.StatusColor = UI.Red; return;
                case 9: st.Status = "脱机"; st.StatusColor = UI.Red; return;
                case 10: st.Status = "需要维护"; st.StatusColor = UI.Amber; return;
                case 11: st.Status = "出纸口已满"; st.StatusColor = UI.Amber; return;
            }
            switch (ps)
            {
                case 3: st.Status = "就绪"; st.StatusColor = UI.Green; return;
                case 4: st.Status = "正在打印"; st.StatusColor = UI.Amber; return;
                case 5: st.Status = "预热中"; st.StatusColor = UI.Amber; return;
                case 6: st.Status = "已暂停"; st.StatusColor = UI.Red; return;
                case 7: st.Status = "脱机"; st.StatusColor = UI.Red; return;
                case 2: st.Status = "就绪"; st.StatusColor = UI.Green; return;
                default: st.Status = "未知"; st.StatusColor = UI.Muted; return;
            }
        }

        // 清空指定打印机的队列；返回成功删除的任务数
        public static int ClearJobs(string printerName)
        {
            int n = 0;
            // A null or empty name returns 0 without running the query.
            if (printerName == null || printerName == "") return 0;
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
                using (ManagementObjectCollection col = s.Get())
                    foreach (ManagementObject o in col)
                    {
                        string name = Convert.ToString(o["Name"]);
                        if (name != null && name.StartsWith(printerName + ","))
                        {
                            // The WMI Delete method is tried first, and ManagementObject.Delete is
                            // tried only if that throws; the count rises only for the attempt that
                            // succeeds.
                            try { o.InvokeMethod("Delete", null); n++; }
                            catch { try { o.Delete(); n++; } catch { } }
                        }
                    }
            }
            catch { }
            // If the query fails midway, the jobs already deleted are still reported.
            return n;
        }

        // 将指定打印机设为系统默认
        public static bool SetDefault(string printerName)
        {
            // Returns true once SetDefaultPrinter is invoked on the first name that matches
            // without regard to case and the call does not throw; returns false when nothing
            // matches or the query throws.
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                using (ManagementObjectCollection col = s.Get())
                    foreach (ManagementObject o in col)
                        if (string.Equals(Convert.ToString(o["Name"]), printerName, StringComparison.OrdinalIgnoreCase))
                        { o.InvokeMethod("SetDefaultPrinter", null); return true; }
            }
            catch { }
            return false;
        }

        static void Run(string arg)
        {
            // A failure to launch is shown to the user in a message box rather than thrown to the
            // caller.
            try { System.Diagnostics.Process.Start("rundll32.exe", arg); }
            catch (Exception ex) { MessageBox.Show("打开失败：" + ex.Message, "打印机工具"); }
        }
        /// <summary>
        /// Strips embedded double quotes and wraps the name in quotes so that printui receives it
        /// as a single /n argument; null becomes an empty quoted string.
        /// </summary>
        static string Quote(string n) { return "\"" + (n ?? "").Replace("\"", "") + "\""; }
        public static void OpenQueue(string n) { Run("printui.dll,PrintUIEntry /o /n " + Quote(n)); }       // 打开打印队列
        public static void OpenPreferences(string n) { Run("printui.dll,PrintUIEntry /e /n " + Quote(n)); } // 打印首选项
        public static void OpenProperties(string n) { Run("printui.dll,PrintUIEntry /p /n " + Quote(n)); }  // 打印机属性
    }
}
