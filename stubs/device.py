#!/usr/bin/env python3
"""Stand-in for the controller's serial bootloader.

Usage: python3 stubs/device.py COM5 [flash size in KiB, 64 by default]

Opens a pseudo-terminal, links the given name in the working folder to it (Mono's SerialPort("COM5")
opens the file COM5 there) and serves the wire that ISPHost describes until it is ended. The flash
starts as 0x00, the old firmware; after each write it is saved to <name>.bin. Each request is logged
on stdout, one line each.
"""
import os
import sys
import tty

SYNC, ACK, NAK = 0x55, 0x06, 0x15
IDLE, BUSY = 0, 1
TARGETS = {0: "main", 1: "touch panel", 2: "HUD"}


def main():
    name = sys.argv[1]
    flash = bytearray(int(sys.argv[2]) * 1024 if len(sys.argv) > 2 else 64 * 1024)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(name):
        os.remove(name)
    os.symlink(os.ttyname(slave), name)
    print("device: %s is %s, flash %d bytes" % (name, os.ttyname(slave), len(flash)), flush=True)

    def read(count):
        data = b""
        while len(data) < count:
            data += os.read(master, count - len(data))
        return data

    erased = None
    while True:
        if read(1)[0] != SYNC:
            continue
        command, length = read(2)
        payload = read(length)
        if (command + length + sum(payload)) & 0xFF != read(1)[0]:
            log("bad sum for command %d" % command)
            os.write(master, bytes([NAK]))
            continue
        if command == 0x01 and length == 1:
            log("CONNECT %s" % TARGETS.get(payload[0], payload[0]))
            answer = [ACK]
        elif command == 0x02:
            log("ERASE")
            erased = 0
            answer = [ACK]
        elif command == 0x03:
            if erased is None:
                answer = [ACK, IDLE, 100]
            else:
                quarter = len(flash) // 4
                flash[erased * quarter:(erased + 1) * quarter] = b"\xff" * quarter
                erased += 1
                answer = [ACK, BUSY, erased * 25]
                if erased == 4:
                    erased = None
            log("STATUS %s %d%%" % ("busy" if answer[1] == BUSY else "idle", answer[2]))
        elif command == 0x04 and length > 4:
            address = int.from_bytes(payload[:4], "little")
            data = payload[4:]
            fits = address + len(data) <= len(flash) and all(b == 0xFF for b in flash[address:address + len(data)])
            log("WRITE 0x%08X %d bytes%s" % (address, len(data), "" if fits else " refused"))
            if fits:
                flash[address:address + len(data)] = data
                with open(name + ".bin", "wb") as f:
                    f.write(flash)
            answer = [ACK if fits else NAK]
        elif command == 0x05 and length == 1:
            log("RESET %s" % TARGETS.get(payload[0], payload[0]))
            answer = [ACK]
        else:
            log("unknown command %d" % command)
            answer = [NAK]
        os.write(master, bytes(answer))


def log(text):
    print("device: " + text, flush=True)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
