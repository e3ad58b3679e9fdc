#!/usr/bin/env python3
"""Stand-in for SQL Server .\\APOLLOMED: the instance query on UDP 1434 and enough TDS 7.4 for
SqlClient (pre-login without encryption, any login, batches, sp_executesql). It runs nothing: it
records each statement and its parameters, keeps the SourceConfig values it is given (@NameN =
@ValueN) and answers a SELECT of one (@Name). Usage: sqlserver.py RECORD [NAME=VALUE ...]"""
import json, socket, socketserver, struct, sys, threading

record, sourceConfig, lock = sys.argv[1], dict(a.split('=', 1) for a in sys.argv[2:]), threading.Lock()
done = lambda count: struct.pack('<BHHQ', 0xFD, 0x10, 0, count)
ucs2 = lambda s: s.encode('utf-16-le')


def prelogin():  # version 11, encryption not supported, instance matches, no MARS
    head, data = b'', b''
    for token, value in [(0, bytes([11, 0, 0, 0, 0, 0])), (1, b'\2'), (2, b'\0'), (4, b'\0')]:
        head += struct.pack('>BHH', token, 21 + len(data), len(value))
        data += value
    return head + b'\xff' + data


def rpc_parameters(body):  # sp_executesql: statement, declarations, then the named values
    pos = 4 if body[:2] == b'\xff\xff' else 2 + 2 * struct.unpack_from('<H', body)[0]
    pos, values = pos + 2, []
    while pos < len(body):
        name = body[pos + 1:pos + 1 + 2 * body[pos]].decode('utf-16-le')
        pos += 2 + 2 * body[pos]
        if body[pos] != 0xE7:
            raise ValueError('parameter %s has type %#x, not nvarchar' % (name, body[pos]))
        maxlen, pos, value = struct.unpack_from('<H', body, pos + 1)[0], pos + 8, b''
        if maxlen == 0xFFFF:  # nvarchar(max): total length, then chunks up to an empty one
            total, pos = struct.unpack_from('<Q', body, pos)[0], pos + 8
            while total != 2 ** 64 - 1:
                size, pos = struct.unpack_from('<I', body, pos)[0], pos + 4
                if not size:
                    break
                value, pos = value + body[pos:pos + size], pos + size
        else:
            size, pos = struct.unpack_from('<H', body, pos)[0], pos + 2
            if size != 0xFFFF:
                value, pos = body[pos:pos + size], pos + size
        values.append((name, value.decode('utf-16-le')))
    return values[0][1], dict(values[2:])


def run(sql, params):
    with lock:
        with open(record, 'a') as f:
            f.write(json.dumps({'sql': sql, 'params': params}) + '\n')
        if not sql.lstrip().upper().startswith('SELECT'):
            sourceConfig.update((v, params['@Value' + n[5:]]) for n, v in params.items() if n.startswith('@Name') and '@Value' + n[5:] in params)
            return done(1)
        value = sourceConfig.get(params.get('@Name'))
    columns = struct.pack('<BHIHBH', 0x81, 1, 0, 1, 0xE7, 8000) + bytes([9, 4, 0xD0, 0, 0x34, 5]) + ucs2('Value')
    return columns + (b'' if value is None else struct.pack('<BH', 0xD1, 2 * len(value)) + ucs2(value)) + done(value is not None)


class TDS(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def handle(self):
        try:
            while True:
                body, status = b'', 0
                while not status & 1:  # packets up to the end of the message
                    kind, status, length = struct.unpack('>BBH', self.read(4))
                    body += self.read(length - 4)[4:]
                if kind == 0x12:
                    reply = prelogin()
                elif kind == 0x10:
                    ack = bytes([1, 0x74, 0, 0, 4, 9]) + ucs2('APOLLOMED') + bytes([11, 0, 0, 0])
                    collation = bytes([0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0])  # the server's collation
                    reply = collation + struct.pack('<BH', 0xAD, len(ack)) + ack + done(0)
                else:
                    body = body[struct.unpack_from('<I', body)[0]:]  # past ALL_HEADERS
                    reply = run(body.decode('utf-16-le'), {}) if kind == 1 else run(*rpc_parameters(body))
                self.request.sendall(struct.pack('>BBHHBB', 4, 1, 8 + len(reply), 0, 1, 0) + reply)
        except EOFError:
            pass


server = socketserver.ThreadingTCPServer(('127.0.0.1', 0), TDS)
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind(('127.0.0.1', 1434))
answer = 'ServerName;%s;InstanceName;APOLLOMED;IsClustered;No;Version;11.0.2100.60;tcp;%d;;' % (socket.gethostname(), server.server_address[1])
threading.Thread(target=server.serve_forever, daemon=True).start()
while True:
    peer = udp.recvfrom(1024)[1]
    udp.sendto(struct.pack('<BH', 5, len(answer)) + answer.encode(), peer)
