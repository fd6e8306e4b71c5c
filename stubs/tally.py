"""Tally stand-in: a plain replacement for the Tally accounting program's XML export over HTTP.

Answers the export requests Welnovel sends (collections of Company, Ledger, Voucher and
StockItem objects, and a Data report built from FIELD/XMLTAG definitions) from the one company
in a JSON data file. Objects are kept under Tally's tag names; a list of strings under X.LIST
becomes <X.LIST><X>..</X></X.LIST>, a list of objects becomes repeated <X.LIST> elements, a key
starting with @ becomes an attribute. Ledger balances are computed from the vouchers that are
not optional.
Usage: python3 stubs/tally.py [port] [data.json]
"""
import json, os, re, sys
import xml.etree.ElementTree as ET
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape, quoteattr

DATA = {}


def render(tag, obj, name_attr=False):
    attrs = "".join(" %s=%s" % (k[1:], quoteattr(str(v))) for k, v in obj.items() if k.startswith("@"))
    if name_attr and "NAME" in obj:
        attrs = " NAME=%s" % quoteattr(obj["NAME"]) + attrs
    inner = []
    for k, v in obj.items():
        if k.startswith("@"):
            continue
        if isinstance(v, list) and all(isinstance(x, str) for x in v):
            item = k[:-5] if k.endswith(".LIST") else k
            inner.append("<%s>%s</%s>" % (k, "".join("<%s>%s</%s>" % (item, escape(x), item) for x in v), k))
        elif isinstance(v, list):
            inner.extend(render(k, x) for x in v)
        else:
            inner.append("<%s>%s</%s>" % (k, escape(str(v)), k))
    return "<%s%s>%s</%s>" % (tag, attrs, "".join(inner), tag)


def tally_date(s):
    return date(int(s[0:4]), int(s[4:6]), int(s[6:8]))


def amount(x):
    return float(str(x).replace(",", "") or 0)


def ledger_balance(ledger, upto, before=True):
    """Opening balance plus every entry for the ledger dated before (or on) upto; optional vouchers
    touch no balance."""
    total = amount(ledger.get("OPENINGBALANCE", 0))
    for v in DATA["vouchers"]:
        d = tally_date(v["DATE"])
        if (d >= upto if before else d > upto) or v.get("ISOPTIONAL") == "Yes":
            continue
        for e in v.get("ALLLEDGERENTRIES.LIST", []):
            if e["LEDGERNAME"].lower() == ledger["NAME"].lower():
                total += amount(e["AMOUNT"])
    return "%.2f" % total


def keep_fields(obj, wanted):
    """Keeps the fields a FETCH / NATIVEMETHOD list names; '*' or an empty list keeps all."""
    if not wanted or "*" in wanted:
        return dict(obj)
    return {k: v for k, v in obj.items()
            if k.startswith("@") or k == "NAME" or k in wanted or k + ".LIST" in wanted or k[:-5] in wanted}


def formula_matches(obj, formula):
    # $Field = "value" terms joined by OR, as the code's SYSTEM Formulae are written.
    terms = re.findall(r'\$(\w+)\s*=\s*"([^"]*)"', formula or "")
    return not terms or any(str(obj.get(f.upper(), "")).lower() == val.lower() for f, val in terms)


def collection(req, svars, company):
    cid = req.findtext("HEADER/ID", "")
    tdl = req.find(".//TDLMESSAGE")
    coll = next((c for c in tdl.iter("COLLECTION") if c.get("NAME") == cid), None) if tdl is not None else None
    if coll is None:
        return ""
    ctype = coll.findtext("TYPE", "").strip().lower()
    wanted = set()
    for f in coll.findall("FETCH"):
        wanted.update(x.strip().upper() for x in f.text.split(",") if x.strip())
    wanted.update(m.text.strip().upper() for m in coll.findall("NATIVEMETHOD"))
    wanted = {w[:w.index(".LIST") + 5] if ".LIST" in w else w for w in wanted}
    formulas = {s.get("NAME"): s.text for s in tdl.iter("SYSTEM")}
    flt = [formulas.get(f.text.strip()) for f in coll.findall("FILTER") + coll.findall("FILTERS")]
    start = tally_date(svars["SVFROMDATE"]) if svars.get("SVFROMDATE") else date.min
    end = tally_date(svars["SVTODATE"]) if svars.get("SVTODATE") else date.max

    if ctype == "company":
        return render("COMPANY", keep_fields(company, wanted), True)
    if ctype == "stockitem":
        return "".join(render("STOCKITEM", keep_fields(s, wanted), True) for s in DATA["stockitems"])
    if ctype == "ledger":
        out = []
        for led in DATA["ledgers"]:
            if not all(formula_matches(led, f) for f in flt):
                continue
            led = dict(led, OPENINGBALANCE=ledger_balance(led, start), CLOSINGBALANCE=ledger_balance(led, end, False))
            out.append(render("LEDGER", keep_fields(led, wanted), True))
        return "".join(out)
    if ctype == "voucher":
        childof = (coll.findtext("CHILDOF") or "").strip().lower()
        out = []
        for v in DATA["vouchers"]:
            d = tally_date(v["DATE"])
            if d < start or d > end or not all(formula_matches(v, f) for f in flt):
                continue
            if childof and v.get("VOUCHERTYPENAME", "").lower() != childof:
                continue
            party = v.get("PARTYLEDGERNAME", "").lower()
            v = dict(v, AMOUNT="%.2f" % sum(amount(e["AMOUNT"]) for e in v.get("ALLLEDGERENTRIES.LIST", [])
                                           if e["LEDGERNAME"].lower() == party))
            out.append(render("VOUCHER", keep_fields(v, wanted)))
        return "".join(out)
    return ""


def report(req, company):
    """A Data report: one row per company, each FIELD's $Method written under its XMLTAG."""
    out = []
    for field in req.iter("FIELD"):
        method = (field.findtext("SET") or "").strip().lstrip("$").upper()
        value = company.get(method, company.get(method + ".LIST", ""))
        for v in value if isinstance(value, list) else [value]:
            if v != "":
                out.append("<%s>%s</%s>" % (field.findtext("XMLTAG"), escape(str(v)), field.findtext("XMLTAG")))
    return "".join(out)


def answer(body):
    req = ET.fromstring(body)
    svars = {e.tag: (e.text or "").strip() for e in req.iter() if e.tag.startswith("SV")}
    company = DATA["company"]
    asked = svars.get("SVCURRENTCOMPANY", "")
    if asked and asked.lower() != company["NAME"].lower():
        return "<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>0</STATUS></HEADER><BODY><DATA>" \
               "<LINEERROR>Could not set 'SVCurrentCompany' to '%s'</LINEERROR></DATA></BODY></ENVELOPE>" % escape(asked)
    if req.findtext("HEADER/TYPE", "").strip().lower() == "data":
        return "<ENVELOPE>%s</ENVELOPE>" % report(req, company)
    return "<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DESC></DESC>" \
           "<DATA><COLLECTION>%s</COLLECTION></DATA></BODY></ENVELOPE>" % collection(req, svars, company)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            reply, code = answer(body), 200
        except ET.ParseError as ex:
            reply, code = "<ENVELOPE><LINEERROR>%s</LINEERROR></ENVELOPE>" % escape(str(ex)), 200
        data = reply.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 9000
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "tally_data.json")
    with open(path, encoding="utf-8") as f:
        DATA = json.load(f)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
