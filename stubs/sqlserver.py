#!/usr/bin/python3
"""Stand-in for the SQL Server that holds ILabDB, for trying and testing on this machine: a TCP
server on 127.0.0.1 that speaks the part of TDS that Mono's SqlClient uses (prelogin, any login,
SQL batches, sp_executesql calls) and hands each statement as it came to SQLite. Types:
uniqueidentifier, datetime, float, bit and nvarchar. No transactions.
Usage: /usr/bin/python3 stubs/sqlserver.py DATABASE-FILE PORT [SQL-FILE ...]"""
import datetime, socketserver, sqlite3, struct, sys, threading, uuid

EPOCH = datetime.datetime(1900, 1, 1)
COLLATION = bytes.fromhex('0904D00034')
sqlite3.register_adapter(uuid.UUID, lambda u: str(u).upper())
sqlite3.register_adapter(datetime.datetime, lambda d: d.isoformat(' ', 'milliseconds'))
sqlite3.register_converter('uniqueidentifier', lambda b: uuid.UUID(b.decode()))
sqlite3.register_converter('datetime', lambda b: datetime.datetime.fromisoformat(b.decode()))
sqlite3.register_converter('bit', lambda b: bool(int(b)))


def datetime_bytes(v):
    d = v - EPOCH
    return struct.pack('<iI', d.days, round(d.seconds * 300 + d.microseconds * 3 / 10000))


# Python type, TYPE_INFO, value encoder, NULL; the last one (nvarchar) also serves all-NULL columns.
KINDS = [(bool, b'\x68\x01', lambda v: bytes([1, v]), b'\0'),
         (uuid.UUID, b'\x24\x10', lambda v: b'\x10' + v.bytes_le, b'\0'),
         (datetime.datetime, b'\x6F\x08', lambda v: b'\x08' + datetime_bytes(v), b'\0'),
         (float, b'\x6D\x08', lambda v: b'\x08' + struct.pack('<d', v), b'\0'),
         (str, b'\xE7\x40\x1F' + COLLATION,
          lambda v: struct.pack('<H', len(v) * 2) + v.encode('utf-16-le'), b'\xFF\xFF')]


def kind(column):
    for v in column:
        if v is not None:
            for k in KINDS:
                if isinstance(v, k[0]):
                    return k
            raise TypeError('%s values are not supported' % type(v).__name__)
    return KINDS[-1]


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def done(status, command=0, count=0):
    return struct.pack('<BHHQ', 0xFD, status, command, count)


def error(message):
    body = (struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le')
            + b_varchar('ILabDB') + b_varchar('') + struct.pack('<i', 1))
    return struct.pack('<BH', 0xAA, len(body)) + body + done(0x02)


PRELOGIN = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2])
ENVCHANGE = b'\x07\x05' + COLLATION + b'\0'
LOGINACK = b'\x01\x74\x00\x00\x04' + b_varchar('ILabDB') + bytes(4)
LOGIN = (struct.pack('<BH', 0xE3, len(ENVCHANGE)) + ENVCHANGE
         + struct.pack('<BH', 0xAD, len(LOGINACK)) + LOGINACK + done(0))


def run(sql, params):
    with LOCK:
        cursor = DB.execute(sql, params)
        rows = cursor.fetchall()
    if cursor.description is None:
        return done(0x10, 0, cursor.rowcount) if cursor.rowcount >= 0 else done(0)
    kinds = [kind(column) for column in zip(*rows)] or [KINDS[-1]] * len(cursor.description)
    reply = struct.pack('<BH', 0x81, len(kinds))
    for column, k in zip(cursor.description, kinds):
        reply += struct.pack('<IH', 0, 1) + k[1] + b_varchar(column[0])
    for row in rows:
        reply += b'\xD1' + b''.join(k[3] if v is None else k[2](v) for v, k in zip(row, kinds))
    return reply + done(0x10, 0xC1, len(rows))


class Reader:
    def __init__(self, data):
        self.data, self.at = data, 0

    def take(self, n):
        self.at += n
        return self.data[self.at - n:self.at]

    def number(self, form):
        return struct.unpack('<' + form, self.take(struct.calcsize('<' + form)))[0]

    def value(self):
        tds_type = self.number('B')
        if tds_type == 0xE7:
            size = self.number('H')
            self.take(5)
            if size == 0xFFFF:  # PLP: total length, then chunks up to one of length 0
                if self.number('Q') == 0xFFFFFFFFFFFFFFFF:
                    return None
                chunks = []
                while chunk := self.number('I'):
                    chunks.append(self.take(chunk))
                return b''.join(chunks).decode('utf-16-le')
            length = self.number('H')
            return None if length == 0xFFFF else self.take(length).decode('utf-16-le')
        self.take(1)
        data = self.take(self.number('B'))
        if not data:
            return None
        if tds_type == 0x24:
            return uuid.UUID(bytes_le=data)
        if tds_type == 0x6F:
            days, ticks = struct.unpack('<iI', data)
            return EPOCH + datetime.timedelta(days=days, milliseconds=ticks * 10 / 3)
        if tds_type == 0x6D:
            return struct.unpack('<d', data)[0]
        if tds_type == 0x68:
            return data != b'\0'
        raise ValueError('TDS type 0x%02X is not supported' % tds_type)


def rpc(data):
    reader = Reader(data)
    reader.take(reader.number('I') - 4)
    if reader.take(4) != b'\xFF\xFF\x0A\x00':
        raise ValueError('only sp_executesql is supported')
    reader.take(2)
    params = []
    while reader.at < len(data):
        name = reader.take(reader.number('B') * 2).decode('utf-16-le')
        reader.take(1)
        params.append((name, reader.value()))
    return run(params[0][1], {name[1:]: value for name, value in params[2:]})


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            data, status = b'', 0
            while not status & 1:
                header = self.rfile.read(8)
                if len(header) < 8:
                    return
                message, status, length = struct.unpack('>BBH', header[:4])
                data += self.rfile.read(length - 8)
            try:
                if message == 0x12:
                    reply = PRELOGIN
                elif message == 0x10:
                    reply = LOGIN
                elif message == 0x01:
                    reply = run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {})
                elif message == 0x03:
                    reply = rpc(data)
                else:
                    reply = done(0x20)
            except Exception as e:
                reply = error(str(e))
            for at in range(0, len(reply), 4088):
                part = reply[at:at + 4088]
                self.wfile.write(struct.pack('>BBHHBB', 4, at + 4088 >= len(reply), len(part) + 8, 0,
                                             (at // 4088 + 1) % 256, 0) + part)


if __name__ == '__main__':
    LOCK = threading.Lock()
    DB = sqlite3.connect(sys.argv[1], detect_types=sqlite3.PARSE_DECLTYPES, isolation_level=None,
                         check_same_thread=False)
    for name in sys.argv[3:]:
        with open(name) as f:
            DB.executescript(f.read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[2])), Handler).serve_forever()
