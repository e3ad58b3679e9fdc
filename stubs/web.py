#!/usr/bin/env python3
"""Stand-in for the IMKeyDelivery web service and for the host that files are downloaded from, on
localhost: each SOAP call is recorded (a JSON line: the path it was sent to and its fields) and
answered true; GET /files/NAME serves stubs/files/NAME. Usage: web.py PORT RECORD-FILE"""
import http.server, json, os, sys, xml.etree.ElementTree as ET

files = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'files')


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, body, kind):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.join(files, self.path[len('/files/'):])
        if not self.path.startswith('/files/') or not os.path.isfile(path):
            return self.send_error(404)
        self.reply(open(path, 'rb').read(), 'application/octet-stream')

    def do_POST(self):
        call = ET.fromstring(self.rfile.read(int(self.headers['Content-Length'])))[0][0]
        method = call.tag.split('}')[1]
        with open(sys.argv[2], 'a') as f:
            f.write(json.dumps(dict([('path', self.path)] + [(e.tag.split('}')[1], e.text or '') for e in call])) + '\n')
        self.reply(('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
                    '<{0}Response xmlns="http://tempuri.org/"><{0}Result>true</{0}Result></{0}Response></soap:Body></soap:Envelope>').format(method).encode(), 'text/xml; charset=utf-8')

    def log_message(self, *args):
        pass


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
