"""Web back-end stand-in: a plain replacement for the JSON API that Welnovel posts to.

Every endpoint the program calls answers in the status / message / data shape its caller reads,
from a JSON data file (users, client limits, clients, financial years, web settings, pending
document requests) and from what was posted. Every posted body is kept, and a GET on the same
path returns the list of bodies posted there, so runs and tests can read back what arrived.
Usage: python3 stubs/backend.py [port] [data.json]   (base address http://127.0.0.1:port/api/)
"""
import json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA, POSTED, LOCK = {}, {}, threading.Lock()


def ok(data=None, message="Success"):
    return 200, {"status": True, "message": message, "data": data, "errorCode": 0}


def fail(message, code=200):
    return code, {"status": False, "message": message, "data": None, "errorCode": 1}


def client(clientmasterid):
    return next((c for c in DATA["clients"] if c["clientmasterid"] == clientmasterid), None)


def login(b):
    user = next((u for u in DATA["users"] if u["username"].lower() == (b.get("Username") or "").lower()), None)
    if user is None or user["password"] != b.get("Password"):
        return fail("Invalid username or password.")
    return ok({"username": user["username"], "name": user["name"], "companymasterid": user["companymasterid"]},
              "Login successful.")


def clients_of(companymasterid):
    return [c for c in DATA["clients"] if c["companymasterid"] == companymasterid]


def limit_check(b):
    company = next((c for c in DATA["companies"] if c["companymasterid"] == b.get("companymasterid")), None)
    if company is None:
        return fail("Unknown company.")
    if len(clients_of(company["companymasterid"])) >= company["clientlimit"]:
        return fail("Client limit of %d reached." % company["clientlimit"])
    return ok(None, "Client can be added.")


def create_client(b):
    name = b.get("tradename") or b.get("tallyname")
    if not name or not b.get("companymasterid"):
        return fail("tradename and companymasterid are required.")
    new = {"clientmasterid": max([c["clientmasterid"] for c in DATA["clients"]] + [0]) + 1,
           "tallyname": name, "companymasterid": b["companymasterid"]}
    DATA["clients"].append(new)
    return ok({"clientmasterid": new["clientmasterid"]}, "Client created.")


def update_client_info(b):
    c = client(b.get("clientmasterid"))
    if c is None:
        return fail("Client not found.", 404)
    c["infojson"] = b.get("infojson")
    return ok(None, "Client info updated.")


def web_settings(b):
    domain = (b.get("domain") or b.get("SettingName") or "").lower()
    return ok([s for s in DATA["websettings"] if s["domain"].lower() == domain])


def pending_documents(b):
    # A request is pending for each client of its Tally company until that client posts its URL.
    rows = [dict(r, clientmasterid=b.get("clientmasterid")) for r in DATA["documentrequests"]
            if b.get("clientmasterid") not in r.setdefault("completedfor", [])
            and r["tallyname"].lower() == (b.get("companyname") or "").lower()]
    return ok({"table": rows})


def document_url(b):
    r = next((r for r in DATA["documentrequests"] if r["documentrequestid"] == b.get("documentrequestid")), None)
    if r is None or not b.get("documenturl"):
        return fail("Document request not found or no URL.", 404)
    r.setdefault("completedfor", []).append(b.get("clientmasterid"))
    return ok(None, "Document URL saved.")


def last_sync(b):
    syncs = [s for s in POSTED.get("/api/WelnoVel/UpdateLastSync", []) if s.get("clientmasterid") == b.get("clientmasterid")]
    return ok({"table": syncs[-1:]})


def stored(message):
    return lambda b: ok(None, message)


ROUTES = {
    "User/Login": login,
    "Client/CreateNewClient": create_client,
    "Company/CheckCompanyClientLimit/": limit_check,
    "Client/LoadClientNameByCompanyId/": lambda b: ok({"table": clients_of(b.get("companymasterid"))}),
    "WebSettings/loadFinancialYearList": lambda b: ok({"table": DATA["financialyears"]}),
    "Websettings/GetWebSettingsValueList": web_settings,
    "DocumentRequest/LoadPendingDocumentRequest/": pending_documents,
    "DocumentRequest/UpdateDocumentUrlById": document_url,
    "Client/UpdateClientInfoById": update_client_info,
    "Job/CreateNewBalancesheet": stored("Balance sheet saved."),
    "Job/CreateNewProfitLoss": stored("Profit and loss saved."),
    "Job/CreateRatioAnalysis": stored("Ratio analysis saved."),
    "Job/CreateNewLedger": stored("Ledger saved."),
    "Job/CreateNewTallyInvoice": stored("Invoices saved."),
    "Job/CreateNewLedgerDoc": stored("Ledger document saved."),
    "WelnoVel/UpdateLastSync": stored("Last sync saved."),
    "WelnoVel/LoadLastSyncByClient": last_sync,
    "WelnoVel/UpdatedVBOpenedat": stored("Opened time saved."),
    "Ticket/CreateNewTicket": stored("Ticket created."),
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        route = ROUTES.get(self.path[len("/api/"):]) if self.path.startswith("/api/") else None
        if route is None:
            return self.reply(*fail("No such endpoint: " + self.path, 404))
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.reply(*fail("Body is not JSON.", 400))
        with LOCK:
            code, obj = route(body)
            if obj["status"]:
                POSTED.setdefault(self.path, []).append(body)
        self.reply(code, obj)

    def do_GET(self):
        with LOCK:
            self.reply(200, POSTED.get(self.path, []))

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "backend_data.json")
    with open(path, encoding="utf-8") as f:
        DATA = json.load(f)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
