# Stand-in for the app's Python service (launcher.py), which is not in this repository: copied by
# the build to dist/launcher.py off Windows and started there by the Launcher through
# runtime/pythonw.exe. Standard library only, with just the routes the desktop window calls.
# Settings (environment variables): APP_PORT, the port on 127.0.0.1 (a free one when unset), and
# APP_WINDOW_ARGS, extra window arguments such as --verify.
# Commands: each line `ACTION {json values}` appended to data/desktop-commands.txt is queued for the
# window; each result is appended to data/desktop-results.txt as one JSON line.
import fcntl
import json
import os
import queue
import secrets
import shlex
import subprocess
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(ROOT, "data")
WINDOW = os.path.join(ROOT, "tools", "desktop", "映仓窗口.exe")
TOKEN = secrets.token_hex(16)
commands = queue.Queue()
actions = {}
state = threading.Lock()


def read_commands(path, offset):
    """Queues every complete line appended to the commands file, each with a fresh id."""
    serial = 0
    while True:
        if os.path.exists(path):
            if os.path.getsize(path) < offset:
                offset = 0
            with open(path, "rb") as stream:
                stream.seek(offset)
                chunk = stream.read()
            end = chunk.rfind(b"\n") + 1
            offset += end
            for line in chunk[:end].decode("utf-8").splitlines():
                action, _, values = line.strip().partition(" ")
                if not action:
                    continue
                serial += 1
                command = {"id": str(serial), "action": action, "values": json.loads(values or "{}")}
                with state:
                    actions[command["id"]] = action
                commands.put(command)
        time.sleep(0.2)


def logged_in(account, since):
    """A non-empty sessionid or sessionid_ss in the account's cookies.txt written at or after since."""
    path = os.path.join(DATA, "native-accounts", os.path.basename(account), "cookies.txt")
    if not os.path.exists(path) or os.path.getmtime(path) < since:
        return False
    with open(path, encoding="utf-8") as stream:
        pairs = [line.strip().partition("=") for line in stream]
    return any(name.strip() in ("sessionid", "sessionid_ss") and value.strip() for name, _, value in pairs)


class Service(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        data = body.encode("utf-8") if isinstance(body, str) else json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def allowed(self):
        if self.path.startswith("/api/") and self.headers.get("X-App-Token") != TOKEN:
            self.answer(403, {"error": "forbidden"})
            return False
        return True

    def do_GET(self):
        if not self.allowed():
            return
        if self.path == "/":
            self.answer(200, '<!doctype html><meta charset="utf-8"><meta name="app-token" content="%s"><title>映仓</title>' % TOKEN, "text/html")
        elif self.path == "/health":
            self.answer(200, {"name": "映仓", "pid": os.getpid()})
        elif self.path == "/api/desktop/commands":
            polled = []
            try:
                polled.append(commands.get(timeout=20))
                while True:
                    polled.append(commands.get_nowait())
            except queue.Empty:
                pass
            self.answer(200, {"commands": polled})
        else:
            self.answer(404, {"error": "not found"})

    def do_POST(self):
        if not self.allowed():
            return
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if self.path == "/api/desktop/result":
            with state:
                line = {"id": body.get("id"), "action": actions.pop(body.get("id"), None), "result": body.get("result"), "error": body.get("error")}
                with open(os.path.join(DATA, "desktop-results.txt"), "a", encoding="utf-8") as stream:
                    stream.write(json.dumps(line, ensure_ascii=False) + "\n")
            self.answer(200, {"ok": True})
        elif self.path == "/api/account" and body.get("action") in ("sync-login", "check"):
            self.answer(200, {"finished": True, "confirmed": logged_in(str(body.get("account", "")), float(body.get("since") or 0))})
        elif self.path == "/api/config":
            path = os.path.join(DATA, "config.json")
            config = json.load(open(path, encoding="utf-8")) if os.path.exists(path) else {}
            config["close_action"] = body.get("action")
            with open(path, "w", encoding="utf-8") as stream:
                json.dump(config, stream)
            self.answer(200, {"ok": True})
        elif self.path == "/api/quit":
            self.answer(200, {"ok": True})
            threading.Thread(target=self.server.shutdown).start()
        else:
            self.answer(404, {"error": "not found"})

    def log_message(self, format, *args):
        pass


def main():
    os.makedirs(DATA, exist_ok=True)
    lock = open(os.path.join(DATA, "instance.lock"), "a+b")
    fcntl.lockf(lock, fcntl.LOCK_EX | fcntl.LOCK_NB, 1, 0)
    server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("APP_PORT") or 0)), Service)
    server.daemon_threads = True
    path = os.path.join(DATA, "desktop-commands.txt")
    offset = os.path.getsize(path) if os.path.exists(path) else 0
    threading.Thread(target=read_commands, args=(path, offset), daemon=True).start()
    url = "http://127.0.0.1:%d/" % server.server_address[1]
    window = subprocess.Popen(["mono", WINDOW, url] + shlex.split(os.environ.get("APP_WINDOW_ARGS", "")), cwd=ROOT)

    def watch():
        window.wait()
        server.shutdown()

    threading.Thread(target=watch, daemon=True).start()
    server.serve_forever()
    server.server_close()
    sys.exit(0)


if __name__ == "__main__":
    main()
