# A plain stand-in for SQL Server that lets the program run here: it answers the TDS messages that
# System.Data.SqlClient and tsql send (see shared/tds.md) and keeps query notifications and dbo.MyQueue.
import re, socket, struct, threading

subs, queue, cv, tx = [], [], threading.Condition(), struct.pack('<Q', 1)
done = b'\xfd' + bytes(12)

def table(name):
    return name.lower().split('.')[-1]

def envchange(kind, new, old):
    return b'\xe3' + struct.pack('<HB', len(new + old) + 1, kind) + new + old + done

def answer(kind, body):
    if kind == 0x12:
        return b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes(6) + b'\x02'
    if kind == 0x10:
        ack = b'\x01\x74\x00\x00\x04\x01' + 'S'.encode('utf-16le') + bytes(4)
        return b'\xad' + struct.pack('<H', len(ack)) + ack + done
    size = struct.unpack_from('<I', body)[0]
    if kind == 0x0E:
        return envchange(8, b'\x08' + tx, b'\x00') if body[size] == 5 else envchange(9, b'\x00', b'\x08' + tx)
    sql, i = body[size:].decode('utf-16le'), 4
    read = re.search(r'\bfrom\s+([\w.]+)', sql, re.I)
    change = re.match(r'\s*(insert|update|delete)\s+(?:into\s+|from\s+)?([\w.]+)', sql, re.I)
    with cv:
        while i < size:
            # The query notification header's notify id is the request's UserData: keep it until the table changes.
            length, header, n = struct.unpack_from('<IHH', body, i)
            if header == 1:
                subs.append((body[i + 8:i + 8 + n].decode('utf-16le'), table(read[1])))
            i += length
        if change:
            for sub in [s for s in subs if s[1] == table(change[2])]:
                subs.remove(sub)
                queue.append('<qn:QueryNotification xmlns:qn="http://schemas.microsoft.com/SQL/Notifications/'
                              'QueryNotification" type="change" source="data" info="%s"><qn:Message>%s'
                              '</qn:Message></qn:QueryNotification>' % (change[1].lower(), sub[0]))
            cv.notify_all()
        if re.search(r'\breceive\b', sql, re.I):
            cv.wait_for(lambda: queue)
            xml = queue.pop(0).encode('utf-16le')
            return (b'\x81\x01\x00' + bytes(6) + b'\xf1\x00\x00\xd1' + struct.pack('<QI', len(xml), len(xml))
                    + xml + bytes(4) + done)
    return done

def serve(conn):
    with conn:
        while head := conn.recv(8, socket.MSG_WAITALL):
            reply = answer(head[0], conn.recv(struct.unpack('>H', head[2:4])[0] - 8, socket.MSG_WAITALL))
            conn.sendall(b'\x04\x01' + struct.pack('>HHBB', len(reply) + 8, 0, 1, 0) + reply)

def resolve():
    # SQL Server Resolution Protocol: `.\sqldev01` asks here for the instance's TCP port.
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(('127.0.0.1', 1434))
    info = b'ServerName;%s;InstanceName;SQLDEV01;IsClustered;No;Version;15.0.2000.5;tcp;1433;;' % socket.gethostname().encode()
    while True:
        peer = udp.recvfrom(256)[1]
        udp.sendto(b'\x05' + struct.pack('<H', len(info)) + info, peer)

threading.Thread(target=resolve, daemon=True).start()
server = socket.create_server(('127.0.0.1', 1433))
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
