#!/usr/bin/env python3
# Part of the Active Directory stand-in: an LDAP proxy in front of slapd. A simple bind whose name has no '=' (a bare
# account name, as AD accepts it) is sent on with the DN found by sAMAccountName or userPrincipalName; everything else
# passes through. Each LDAP message goes out in one write, with TCP_NODELAY, and an UnbindRequest ends the client's
# connection at once, so that Mono's LDAP reader thread reads the end rather than dying on its disposed connection
# (mono/mono#21106; start.sh also keeps such a thread's death from ending the site).
import socket, subprocess, sys, threading

listen_port, slapd_port, base = int(sys.argv[1]), int(sys.argv[2]), sys.argv[3]


def read_message(sock):
    head = sock.recv(2)
    while 0 < len(head) < 2:
        head += sock.recv(2 - len(head))
    if len(head) < 2:
        return None
    length, extra = head[1], b""
    if length & 0x80:
        extra = read_exact(sock, length & 0x7F)
        length = int.from_bytes(extra, "big")
    return head + extra + read_exact(sock, length)


def read_exact(sock, count):
    data = b""
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            raise ConnectionError("closed")
        data += chunk
    return data


def encode_length(n):
    if n < 0x80:
        return bytes([n])
    raw = n.to_bytes((n.bit_length() + 7) // 8, "big")
    return bytes([0x80 | len(raw)]) + raw


def element(data, i):
    """Tag, start of value and end of the BER element at i."""
    length, i2 = data[i + 1], i + 2
    if length & 0x80:
        count = length & 0x7F
        length, i2 = int.from_bytes(data[i2:i2 + count], "big"), i2 + count
    return data[i], i2, i2 + length


def find_dn(name):
    escaped = "".join("\\%02x" % ord(c) if c in "\\*()\0" else c for c in name)
    out = subprocess.run(["ldapsearch", "-x", "-LLL", "-o", "ldif-wrap=no", "-H", "ldap://127.0.0.1:%d" % slapd_port, "-b", base,
                          "(|(sAMAccountName=%s)(userPrincipalName=%s))" % (escaped, escaped), "1.1"], capture_output=True, text=True).stdout
    lines = [l for l in out.splitlines() if l.startswith("dn: ")]
    return lines[0][4:] if lines else None


def rewrite_bind(message):
    _, body, _ = element(message, 0)
    _, _, after_id = element(message, body)
    tag, op_body, op_end = element(message, after_id)
    if tag != 0x60:
        return message
    _, _, after_version = element(message, op_body)
    name_tag, name_start, name_end = element(message, after_version)
    name = message[name_start:name_end].decode("utf-8", "replace")
    dn = find_dn(name) if name and "=" not in name else None
    if not dn:
        return message
    dn_bytes = dn.encode("utf-8")
    op = message[op_body:after_version] + bytes([0x04]) + encode_length(len(dn_bytes)) + dn_bytes + message[name_end:op_end]
    inner = message[body:after_id] + bytes([0x60]) + encode_length(len(op)) + op + message[op_end:]
    return bytes([0x30]) + encode_length(len(inner)) + inner


def pipe(source, target, rewrite):
    try:
        while True:
            message = read_message(source)
            if message is None:
                break
            target.sendall(rewrite(message) if rewrite else message)
            if rewrite and message[element(message, element(message, 0)[1])[2]] == 0x42:
                source.shutdown(socket.SHUT_RDWR)  # an UnbindRequest: the client's reader sees the end before it closes
                break
    except (ConnectionError, OSError):
        pass
    finally:
        if rewrite:
            target.close()


def serve(client):
    server = socket.create_connection(("127.0.0.1", slapd_port))
    for s in (client, server):
        s.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
    threading.Thread(target=pipe, args=(client, server, rewrite_bind), daemon=True).start()
    threading.Thread(target=pipe, args=(server, client, None), daemon=True).start()


listener = socket.socket()
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind(("127.0.0.1", listen_port))
listener.listen(16)
while True:
    serve(listener.accept()[0])
