#!/usr/bin/env python3
# Stand-in for the game server: accepts TCP connections on HOST PORT, logs each
# one, and keeps it open until the other side closes. Usage: gameserver.py HOST PORT
import socket
import sys
import threading
import time


def log(text):
    sys.stdout.write(time.strftime("%Y-%m-%d %H:%M:%S ") + text + "\n")
    sys.stdout.flush()


def serve(conn, addr):
    with conn:
        received = 0
        while True:
            data = conn.recv(4096)
            if not data:
                break
            received += len(data)
    log("closed %s:%d after %d bytes" % (addr[0], addr[1], received))


host, port = sys.argv[1], int(sys.argv[2])
listener = socket.socket()
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind((host, port))
listener.listen()
log("game server listening on %s:%d" % (host, port))
while True:
    conn, addr = listener.accept()
    log("connection from %s:%d" % addr)
    threading.Thread(target=serve, args=(conn, addr), daemon=True).start()
