/*
 * Converts Word, Excel and PowerPoint files to PDF by driving a locally registered Office or WPS
 * application through late-bound COM. Extension checks route each source path to one converter.
 * That converter takes the first registered ProgID from its list, launches the application hidden,
 * opens the file read-only and tries several export calls in turn. In a finally block it then
 * tries to close the file, quit the application and release the COM object. Success requires the
 * target PDF to exist, and failures come back as a message through an out parameter.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PdfBatchPrinter
{
    /// <summary>
    /// Office / WPS 文件转 PDF 工具。
    /// 调用本机已安装的 Word / Excel / PowerPoint（或 WPS），用后台 COM 自动化把
    /// Word、Excel、PPT 转换成 PDF，供主程序批量打印。
    /// </summary>
    public static class OfficeConv
    {
        // 按优先顺序列出可能用到的应用程序标识（含 WPS）
        static readonly string[] WordIds  = { "Word.Application",      "KWps.Application" };
        static readonly string[] ExcelIds = { "Excel.Application",     "KET.Application"  };
        static readonly string[] PptIds   = { "PowerPoint.Application", "KWpp.Application" };

        // ---------- 文件类型辨识 ----------
        public static bool IsWord(string p)
        {
            // Matching uses only the lower-cased extension, so "Report.DOCX" counts as Word and
            // the content is never inspected; a path without an extension yields an empty string
            // and matches nothing.
            string e = Path.GetExtension(p).ToLower();
            return e == ".doc" || e == ".docx" || e == ".docm" || e == ".rtf" || e == ".wps";
        }

        public static bool IsExcel(string p)
        {
            string e = Path.GetExtension(p).ToLower();
            return e == ".xls" || e == ".xlsx" || e == ".xlsm" || e == ".csv" || e == ".et";
        }

        public static bool IsPpt(string p)
        {
            string e = Path.GetExtension(p).ToLower();
            return e == ".ppt" || e == ".pptx" || e == ".pps" || e == ".ppsx" || e == ".dps";
        }

        /// <summary>
        /// The three extension sets share no entry, so at most one check is true for any path.
        /// </summary>
        public static bool IsDoc(string p)
        {
            return IsWord(p) || IsExcel(p) || IsPpt(p);
        }

        public static string KindText(string p)
        {
            if (IsWord(p)) return "Word";
            if (IsExcel(p)) return "Excel";
            if (IsPpt(p)) return "PPT";
            // The dash is the result for any path none of the checks recognize.
            return "—";
        }

        // ---------- 侦测 ----------
        private static string FirstId(string[] ids)
        {
            // Returns the first ProgID in list order that is registered, so Microsoft Office is
            // preferred over WPS when both exist; a lookup that throws counts as missing. Only
            // registration is checked; nothing is launched.
            foreach (string id in ids) {
                try {
                    if (Type.GetTypeFromProgID(id) != null) return id;
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// 复测本机可用的转换引擎。Microsoft Office 或 WPS 都行。
        /// </summary>
        public static string Summary()
        {
            string w = FirstId(WordIds), x = FirstId(ExcelIds), p = FirstId(PptIds);
            bool anyWps = false;
            // Example: Word found as Word.Application and Excel as KET.Application sets anyWps, so
            // the label reads WPS even though Word is Microsoft Office; the KW prefix covers both
            // KWps and KWpp.
            foreach (string a in new string[] { w, x, p })
                if (a != null && (a.StartsWith("KW") || a.StartsWith("KET"))) anyWps = true;

            if (w == null && x == null && p == null)
                return "未检测到 Office / WPS —— 转换需要本机装有 Microsoft Office 或 WPS";

            // Only engines whose ProgID was found are listed, in Word, Excel, PPT order, e.g.
            // "Word / PPT" when no spreadsheet engine is registered.
            System.Collections.Generic.List<string> l = new System.Collections.Generic.List<string>();
            if (w != null) l.Add("Word");
            if (x != null) l.Add("Excel");
            if (p != null) l.Add("PPT");
            return "转换引擎：" + (anyWps ? "WPS" : "Microsoft Office") +
                   "（可用 " + string.Join(" / ", l.ToArray()) + "）";
        }

        // ---------- 统一转换入口 ----------

        /// <summary>
        /// 把任意 Word / Excel / PPT 文件转换成 PDF。成功返回 true。
        /// </summary>
        public static bool Convert(string src, string dst, out string err)
        {
            // The outer catch turns any exception escaping the checks or a converter, such as from
            // a null path, into a false result carrying its message.
            err = "";
            try {
                if (IsWord(src))  return WordToPdf(src, dst, out err);
                if (IsExcel(src)) return ExcelToPdf(src, dst, out err);
                if (IsPpt(src))   return PptToPdf(src, dst, out err);
                err = "不支持的文件类型";
                return false;
            } catch (Exception ex) {
                err = ex.Message;
                return false;
            }
        }

        // 建立后台 Office 对象，找不到或启动失败时返回 null。
        private static object NewApp(string id)
        {
            // A missing registration and a failed launch both give null, so callers cannot tell
            // them apart.
            try {
                Type t = Type.GetTypeFromProgID(id);
                if (t == null) return null;
                return Activator.CreateInstance(t);
            } catch {
                return null;
            }
        }

        // ---------- Word → PDF ----------
        private static bool WordToPdf(string src, string dst, out string err)
        {
            err = "";
            // If the preferred application is registered but fails to start, the second ProgID is
            // not tried.
            string id = FirstId(WordIds);
            if (id == null) { err = "没检测到 Word / WPS Writer"; return false; }

            object app = NewApp(id);
            if (app == null) { err = "启动 Word / WPS 失败"; return false; }
            dynamic d = app;
            dynamic doc = null;
            bool ok = false;
            try {
                // Each setting has its own try so an engine that rejects one property still gets
                // the others and conversion continues.
                try { d.Visible = false; } catch { }
                try { d.DisplayAlerts = 0; } catch { }
                try { d.AutomationSecurity = 3; } catch { } // 强制禁用宏

                // 打开文档（不确认格式转换、只读）
                doc = d.Documents.Open(src, false, true);

                // 依次尝试 SaveAs2、SaveAs、ExportAsFixedFormat（17 = PDF）
                try { doc.SaveAs2(dst, 17); ok = true; } catch { }
                // Later export calls run only while ok is false, so the first call that returns
                // without throwing wins.
                if (!ok) {
                    try { doc.SaveAs(dst, 17); ok = true; } catch { }
                }
                if (!ok) {
                    // Only this last attempt records its exception text, so err describes the
                    // final failure, not the earlier ones.
                    try { doc.ExportAsFixedFormat(dst, 17); ok = true; } catch (Exception ex) { err = ex.Message; }
                }
            } catch (Exception ex) {
                err = ex.Message; ok = false;
            } finally {
                // The document is closed without saving, the application quit and the COM
                // reference released; each step is guarded so one failure does not skip the rest.
                try { if (doc != null) doc.Close(false); } catch { }
                try { d.Quit(); } catch { }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(app); } catch { }
            }
            // A call that returned without throwing still counts as failure unless the PDF now
            // exists.
            if (ok) ok = File.Exists(dst);
            // The generic message applies only when no exception text was captured.
            if (!ok && err == "") err = "导出 PDF 失败（文档可能被占用、受保护或格式不受支持）";
            return ok;
        }

        // ---------- Excel → PDF ----------
        private static bool ExcelToPdf(string src, string dst, out string err)
        {
            err = "";
            string id = FirstId(ExcelIds);
            if (id == null) { err = "没检测到 Excel / WPS 表格"; return false; }

            object app = NewApp(id);
            if (app == null) { err = "启动 Excel / WPS 失败"; return false; }
            dynamic d = app;
            dynamic wb = null;
            bool ok = false;
            try {
                try { d.Visible = false; } catch { }
                try { d.DisplayAlerts = false; } catch { }
                try { d.AskToUpdateLinks = false; } catch { }

                wb = d.Workbooks.Open(src, 0, true); // 0=不更新，true=只读
                // Exception text from both export attempts is discarded, so a failure here ends
                // with the generic message below.
                try { wb.ExportAsFixedFormat(0, dst); ok = true; } catch { }
                if (!ok) {
                    try { wb.SaveAs(dst, 57); ok = true; } catch { } // xlTypePDF
                }
            } catch (Exception ex) {
                err = ex.Message; ok = false;
            } finally {
                try { if (wb != null) wb.Close(false); } catch { }
                try { d.Quit(); } catch { }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(app); } catch { }
            }
            if (ok) ok = File.Exists(dst);
            if (!ok && err == "") err = "导出 PDF 失败（工作表可能被保护，或分页设置有误）";
            return ok;
        }

        // ---------- PPT → PDF ----------
        private static bool PptToPdf(string src, string dst, out string err)
        {
            err = "";
            string id = FirstId(PptIds);
            if (id == null) { err = "没检测到 PowerPoint / WPS 演示"; return false; }

            object app = NewApp(id);
            if (app == null) { err = "启动 PowerPoint / WPS 失败"; return false; }
            dynamic d = app;
            dynamic pres = null;
            bool ok = false;
            try {
                try { d.Visible = 1; } catch { }

                // Open(路径，只读=-1，Untitled=0，WithWindow=0)
                pres = d.Presentations.Open(src, -1, 0, 0);

                // None of these three attempts records its exception, so when all fail err stays
                // empty until the generic message below.
                try { pres.SaveAs(dst, 32); ok = true; } catch { } // ppSaveAsPDF
                if (!ok) {
                    try { pres.Export(dst, "PDF"); ok = true; } catch { }
                }
                if (!ok) {
                    try { pres.ExportAsFixedFormat(dst, 2); ok = true; } catch { } // ppFixedFormatTypePDF
                }
            } catch (Exception ex) {
                err = ex.Message; ok = false;
            } finally {
                // Close takes no arguments here, unlike the Word and Excel paths.
                try { if (pres != null) pres.Close(); } catch { }
                try { d.Quit(); } catch { }
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(app); } catch { }
            }
            if (ok) ok = File.Exists(dst);
            if (!ok && err == "") err = "导出 PDF 失败（演示文稿可能只读或缺少字体）";
            return ok;
        }
    }
}
