#!/usr/bin/env python3
# 替身：授权服务器（/lic/my、/redeem、/claim，一律拒绝）、反馈服务器（/feedback，存成文件）
# 和更新服务器（/version.json）。用法：python3 server.py [端口，默认 8765] [反馈目录，默认 stubs/feedback]
import datetime, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
FEEDBACK = sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "feedback")
REFUSE = "这是本地替身服务器，不查询、不签发授权：请把机器码发给客服，用授权码离线激活。"
count = 0


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, data, ctype="application/json; charset=utf-8"):
        if not isinstance(data, bytes):
            # 紧凑写法、中文原样：程序只认 "key":value 这种写法，也不解转义
            data = json.dumps(data, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/lic/my":
            self.reply(200, {"ok": False, "msg": REFUSE})
        elif path == "/version.json":
            with open(os.path.join(HERE, "version.json"), "rb") as f:
                self.reply(200, f.read())
        else:
            self.send_error(404)

    def do_POST(self):
        global count
        path = self.path.split("?")[0]
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path in ("/redeem", "/claim"):
            self.reply(200, {"ok": False, "msg": REFUSE})
        elif path == "/feedback":
            try:
                # strict=False：程序只转义了引号、反斜杠和 \r\n\t，其他控制字符原样放在字符串里
                d = json.loads(body.decode("utf-8"), strict=False)
                ok = isinstance(d, dict) and str(d.get("content") or "").strip() != ""
            except ValueError:
                ok = False
            if not ok:
                self.reply(200, {"ok": False, "msg": "反馈内容为空或不是 JSON，没有保存。"})
                return
            os.makedirs(FEEDBACK, exist_ok=True)
            count += 1
            name = datetime.datetime.now().strftime("%Y%m%d-%H%M%S") + "-%d.json" % count
            with open(os.path.join(FEEDBACK, name), "wb") as f:
                f.write(body)
            self.reply(200, {"ok": True})
        else:
            self.send_error(404)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
