#!/bin/bash
# 启动命令：没有构建就先构建；后台起 stubs/server.py（程序退出时结束它）；有 CUPS 就确保 cupsd 在跑、
# 有名为 PDF 的 cups-pdf 打印机（没有默认打印机时设它为默认）；把替身服务器的地址写进程序旁边的
# 设置.ini（保留其他行）；stubs/ 放在 PATH 最前面（rundll32.exe、explorer.exe 替身）；用 mono 运行程序。
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
BIN="$ROOT/src/bin/Debug/net48"
PORT=8765
export PATH="$ROOT/stubs:$PATH:/usr/sbin:/sbin"

[ -f "$BIN/PdfBatchPrinter.exe" ] || dotnet build "$ROOT/src/PdfBatchPrinter.csproj" || exit 1

python3 "$ROOT/stubs/server.py" $PORT &
SERVER=$!
trap 'kill $SERVER' EXIT

if command -v cupsd >/dev/null; then
    pgrep -x cupsd >/dev/null || cupsd
    lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
    LC_ALL=C.UTF-8 lpstat -d | grep -q '^system default' || lpadmin -d PDF
fi

# 设置.ini：UTF-8（带 BOM）、\r\n 换行，和 AppSettings.Set 写的一样
python3 - "$BIN/设置.ini" "http://127.0.0.1:$PORT" <<'PY'
import os, sys
ini, url = sys.argv[1], sys.argv[2]
lines = open(ini, encoding="utf-8-sig").read().splitlines() if os.path.exists(ini) else []
lines = [l for l in lines if "=" not in l or l.split("=", 1)[0].strip() not in ("licapi", "updateurl")]
lines += ["licapi=" + url, "updateurl=" + url + "/version.json"]
open(ini, "w", encoding="utf-8-sig", newline="").write("\r\n".join(lines) + "\r\n")
PY

mono "$BIN/PdfBatchPrinter.exe" "$@"
