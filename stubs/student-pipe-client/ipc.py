#!/usr/bin/env python3
# Stand-in for the student app (004, WPF), the service's pipe client, which cannot run here.
# Sends commands to the service's IPC pipe in the order given, on one connection, and prints every
# frame that comes back (handshake, replay, events, replies) as one JSON line.
#
#   python3 ipc.py [--pipe alvato.v1] [--listen SECONDS] METHOD 'JSON-PARAMS' [METHOD 'JSON-PARAMS' ...]
#
# The frames are the service's own (AlvaTo.Common.Ipc.PipeFrame + RpcEnvelope): a 4-byte
# big-endian length, then the UTF-8 JSON envelope {id, kind, method, params}. A .NET named pipe is a
# Unix socket named <temp>/CoreFxPipe_<pipe> here. --listen keeps printing events after the last reply.
import json, socket, struct, sys, tempfile, time, uuid

def read_frame(sock):
    def exact(n):
        data = b''
        while len(data) < n:
            chunk = sock.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data
    header = exact(4)
    return None if header is None else json.loads(exact(struct.unpack('>i', header)[0]))

def main(argv):
    pipe, listen = 'alvato.v1', 0.0
    while argv and argv[0].startswith('--'):
        if argv[0] == '--pipe': pipe = argv[1]
        elif argv[0] == '--listen': listen = float(argv[1])
        argv = argv[2:]
    sock = socket.socket(socket.AF_UNIX)
    sock.connect(f'{tempfile.gettempdir()}/CoreFxPipe_{pipe}')
    for method, params in zip(argv[0::2], argv[1::2]):
        envelope = {'id': uuid.uuid4().hex, 'kind': 'command', 'method': method, 'params': json.loads(params)}
        body = json.dumps(envelope).encode()
        sock.sendall(struct.pack('>i', len(body)) + body)
        while (frame := read_frame(sock)) is not None:
            print(json.dumps(frame), flush=True)
            if frame['id'] == envelope['id']:
                break
    sock.settimeout(0.5)
    deadline = time.monotonic() + listen
    while time.monotonic() < deadline:
        try:
            frame = read_frame(sock)
        except socket.timeout:
            continue
        if frame is None:
            break
        print(json.dumps(frame), flush=True)

if __name__ == '__main__':
    main(sys.argv[1:])
