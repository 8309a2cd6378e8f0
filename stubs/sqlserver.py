#!/usr/bin/env python3
"""Stand-in for SQL Server and its SQL Browser, for machines that have no SQL Server: bound to loopback only.
Speaks TDS 7.4 as Mono's System.Data.SqlClient does (PRELOGIN without encryption, LOGIN7 as sa, SQL batches, RPC calls
of sp_executesql), keeps the data in SQLite and executes the launcher's SQL there, with the three-part names mapped to
tables and T-SQL's string + to ||.
  sqlserver.py --password PWD [--port N] [--browser] [--module FILE VERSION APL [CULTURE [TOKEN]]]...
Prints "listening on 127.0.0.1:PORT" once it accepts connections."""
import argparse, os, re, socket, socketserver, sqlite3, struct, threading, zlib

INSTANCE = "NORTEDOR"
COLLATION = b"\x09\x04\xd0\x00\x34"
SCHEMA = """CREATE TABLE nortedor.module_net (id INTEGER PRIMARY KEY, Name TEXT COLLATE NOCASE, Version TEXT, ext TEXT,
	apl TEXT, Culture TEXT COLLATE NOCASE DEFAULT '', PublicKeyToken TEXT COLLATE NOCASE DEFAULT '', bin BLOB);
CREATE TABLE master.dm_exec_sessions (session_id INTEGER PRIMARY KEY, login_name TEXT COLLATE NOCASE,
	program_name TEXT COLLATE NOCASE, is_user_process INTEGER);"""

db = sqlite3.connect(":memory:", check_same_thread=False)
for name in ("nortedor", "master"):
	db.execute("ATTACH ':memory:' AS " + name)
db.executescript(SCHEMA)
lock = threading.Lock()


def translate(sql):
	parts = re.split(r"('(?:[^']|'')*')", sql)
	for i in range(0, len(parts), 2):
		part = re.sub(r"\b(\w+)\.(?:dbo|sys)\.", r"\1.", parts[i], flags=re.I)
		if i > 0:
			part = re.sub(r"^(\s*)\+", r"\1||", part)
		if i + 1 < len(parts):
			part = re.sub(r"\+(\s*)$", r"||\1", part)
		parts[i] = part
	return "".join(parts)


def b_varchar(s):
	return bytes([len(s)]) + s.encode("utf-16le")


def token(kind, body):
	return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(status=0, count=0):
	return b"\xfd" + struct.pack("<HHQ", status | (0x10 if count >= 0 else 0), 0xC1, max(count, 0))


def error(number, message, cls=16):
	body = struct.pack("<iBB", number, 1, cls) + struct.pack("<H", len(message)) + message.encode("utf-16le")
	return token(0xAA, body + b_varchar(INSTANCE) + b_varchar("") + struct.pack("<i", 1)) + done(0x02, -1)


def read_plp(d, pos):
	total, = struct.unpack_from("<Q", d, pos)
	pos += 8
	if total == 0xFFFFFFFFFFFFFFFF:
		return None, pos
	data = b""
	while True:
		size, = struct.unpack_from("<I", d, pos)
		pos += 4
		if size == 0:
			return data, pos
		data += d[pos:pos + size]
		pos += size


def read_value(d, pos):
	kind = d[pos]
	if kind == 0x26:
		size = d[pos + 2]
		return (int.from_bytes(d[pos + 3:pos + 3 + size], "little", signed=True) if size else None), pos + 3 + size
	if kind not in (0xE7, 0xA5):
		raise ValueError("Parameter type 0x%02X is not supported." % kind)
	maxlen, = struct.unpack_from("<H", d, pos + 1)
	pos += 3 + (5 if kind == 0xE7 else 0)
	if maxlen == 0xFFFF:
		data, pos = read_plp(d, pos)
	else:
		size, = struct.unpack_from("<H", d, pos)
		data, pos = (None, pos + 2) if size == 0xFFFF else (d[pos + 2:pos + 2 + size], pos + 2 + size)
	return (data.decode("utf-16le") if kind == 0xE7 and data is not None else data), pos


def result(cursor):
	rows = cursor.fetchall()
	if cursor.description is None:
		return done(0, cursor.rowcount)
	kinds = []
	for i in range(len(cursor.description)):
		values = [row[i] for row in rows if row[i] is not None]
		kinds.append(type(values[0]) if values else str)
	meta = struct.pack("<H", len(kinds))
	for column, kind in zip(cursor.description, kinds):
		info = {int: b"\x26\x04", bytes: b"\xa5\xff\xff"}.get(kind, b"\xe7\x40\x1f" + COLLATION)
		meta += struct.pack("<IH", 0, 1) + info + b_varchar(column[0])
	out = [b"\x81" + meta]
	for row in rows:
		out.append(b"\xd1")
		for value, kind in zip(row, kinds):
			if kind is int:
				out.append(b"\x00" if value is None else b"\x04" + struct.pack("<i", value))
			elif kind is bytes:
				out.append(b"\xff" * 8 if value is None else struct.pack("<QI", len(value), len(value)) + value + b"\0\0\0\0")
			else:
				text = None if value is None else str(value).encode("utf-16le")
				out.append(b"\xff\xff" if text is None else struct.pack("<H", len(text)) + text)
	return b"".join(out) + done(0, len(rows))


class Session(socketserver.BaseRequestHandler):
	def receive(self):
		data = b""
		while True:
			header = self.read(8)
			kind, status, size = header[0], header[1], struct.unpack(">H", header[2:4])[0]
			data += self.read(size - 8)
			if status & 1:
				return kind, data

	def read(self, size):
		data = b""
		while len(data) < size:
			chunk = self.request.recv(size - len(data))
			if not chunk:
				raise EOFError
			data += chunk
		return data

	def send(self, payload):
		for i in range(0, len(payload), 4088):
			chunk = payload[i:i + 4088]
			last = i + 4088 >= len(payload)
			self.request.sendall(struct.pack(">BBHHBB", 4, last, len(chunk) + 8, self.spid or 0, 1, 0) + chunk)

	def execute(self, sql, params):
		try:
			with lock:
				return result(db.execute(translate(sql), params))
		except (sqlite3.Error, ValueError) as ex:
			return error(102, str(ex))

	def handle(self):
		self.spid = None
		try:
			while True:
				kind, data = self.receive()
				if kind == 0x12:
					self.send(self.prelogin())
				elif kind == 0x10:
					self.send(self.login(data))
				elif self.spid is None:
					return
				elif kind == 0x01:
					self.send(self.execute(data[struct.unpack_from("<I", data)[0]:].decode("utf-16le"), {}))
				elif kind == 0x03:
					self.send(self.rpc(data))
				elif kind == 0x06:
					self.send(done(0x20, -1))
		except (EOFError, OSError):
			pass
		finally:
			if self.spid is not None:
				with lock:
					db.execute("DELETE FROM master.dm_exec_sessions WHERE session_id = ?", (self.spid,))

	def prelogin(self):
		options = [(0, b"\x0f\x00\x07\xd0\x00\x00"), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
		offset, head, body = 5 * len(options) + 1, b"", b""
		for number, value in options:
			head += struct.pack(">BHH", number, offset + len(body), len(value))
			body += value
		return head + b"\xff" + body

	def login(self, d):
		def field(at):
			offset, size = struct.unpack_from("<HH", d, at)
			return d[offset:offset + 2 * size]
		user = field(40).decode("utf-16le")
		password = bytes((b ^ 0xA5) >> 4 | ((b ^ 0xA5) & 0x0F) << 4 for b in field(44)).decode("utf-16le")
		if user.lower() != "sa" or password != args.password:
			return error(18456, "Login failed for user '%s'." % user, 14)
		with lock:
			self.spid = db.execute("INSERT INTO master.dm_exec_sessions (login_name, program_name, is_user_process) VALUES (?, ?, 1)",
				(user, field(48).decode("utf-16le"))).lastrowid
		envchange = token(0xE3, b"\x01" + b_varchar("master") + b_varchar("")) + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
		ack = token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("Microsoft SQL Server") + b"\x0f\x00\x07\xd0")
		return envchange + ack + done()

	def rpc(self, d):
		pos = struct.unpack_from("<I", d)[0]
		size, = struct.unpack_from("<H", d, pos)
		if size == 0xFFFF:
			procedure, pos = struct.unpack_from("<H", d, pos + 2)[0], pos + 6
		else:
			procedure, pos = d[pos + 2:pos + 2 + 2 * size].decode("utf-16le").lower(), pos + 4 + 2 * size
		if procedure not in (10, "sp_executesql"):
			return error(2812, "Could not find stored procedure '%s'." % procedure)
		values = []
		try:
			while pos < len(d):
				name = d[pos + 1:pos + 1 + 2 * d[pos]].decode("utf-16le")
				value, pos = read_value(d, pos + 2 + 2 * d[pos])
				values.append((name.lstrip("@"), value))
		except ValueError as ex:
			return error(8016, str(ex))
		return self.execute(values[0][1], dict(values[2:]))


def browser(port):
	udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
	udp.bind(("127.0.0.1", 1434))
	while True:
		data, peer = udp.recvfrom(1024)
		if data[:1] == b"\x04" and data[1:].rstrip(b"\0").decode("latin-1").upper() == INSTANCE:
			reply = ("ServerName;%s;InstanceName;%s;IsClustered;No;Version;15.0.2000.5;tcp;%d;;" % (socket.gethostname(), INSTANCE, port)).encode("ascii")
			udp.sendto(b"\x05" + struct.pack("<H", len(reply)) + reply, peer)


if __name__ == "__main__":
	parser = argparse.ArgumentParser(description="Stand-in for SQL Server and its SQL Browser")
	parser.add_argument("--password", required=True)
	parser.add_argument("--port", type=int, default=0)
	parser.add_argument("--browser", action="store_true", help="answer the instance query for NORTEDOR on UDP 1434")
	parser.add_argument("--module", nargs="+", action="append", default=[], metavar="FILE VERSION APL [CULTURE [TOKEN]]")
	args = parser.parse_args()
	for path, version, apl, *rest in args.module:
		name, ext = os.path.splitext(os.path.basename(path))
		deflate = zlib.compressobj(9, zlib.DEFLATED, -15)
		with open(path, "rb") as f:
			data = deflate.compress(f.read()) + deflate.flush()
		culture, public_key_token = (rest + ["", ""])[:2]
		db.execute("INSERT INTO nortedor.module_net (Name, Version, ext, apl, Culture, PublicKeyToken, bin) VALUES (?, ?, ?, ?, ?, ?, ?)",
			(name, version, ext.lstrip("."), apl, culture, public_key_token, data))
	socketserver.ThreadingTCPServer.daemon_threads = True
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Session)
	if args.browser:
		threading.Thread(target=browser, args=(server.server_address[1],), daemon=True).start()
	print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
	server.serve_forever()
