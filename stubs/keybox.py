#!/usr/bin/env python3
"""Stand-in for the KeyBox device (an ATmega32u4 on USB) and its AVR109 bootloader.

Makes a pty and links its slave as the KeyBox's port. When that port is set to 1200 baud (the touch
that resets the KeyBox), the port goes away and a second pty is linked as the bootloader's port, as a
real KeyBox comes back on USB. It answers the AVR109 commands that avrdude sends until E, writes the
flash to FLASH_FILE, links the KeyBox's port again and goes back to waiting for a touch.
Its links are removed when it ends, also on SIGTERM."""
import argparse, os, pty, signal, sys, termios, time, tty

parser = argparse.ArgumentParser()
parser.add_argument("flash_file")
parser.add_argument("--port", default="/dev/ttyACM0")
parser.add_argument("--boot-port", default="/dev/ttyACM1")
parser.add_argument("--no-reset", action="store_true", help="ignore the 1200-baud touch")
opts = parser.parse_args()

BLOCK = 128
flash = bytearray(b"\xff" * 0x8000)
written = 0


def link(name):
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), name)
    links.append(name)
    return master, slave


def read(fd, n):
    data = b""
    while len(data) < n:
        data += os.read(fd, n - len(data))
    return data


def bootloader(fd):
    """Answers avrdude's AVR109 commands until E (leave the bootloader)."""
    global written
    address = 0
    answers = {b"S": b"AVRBOOT", b"V": b"10", b"v": b"?", b"p": b"S", b"a": b"Y",
               b"b": b"Y" + BLOCK.to_bytes(2, "big"), b"t": b"\x44\x00", b"s": b"\x87\x95\x1e",
               b"P": b"\r", b"L": b"\r", b"E": b"\r"}
    while True:
        cmd = read(fd, 1)
        if cmd == b"\x1b":
            continue
        if cmd == b"T":
            read(fd, 1)
            os.write(fd, b"\r")
        elif cmd == b"A":
            address = int.from_bytes(read(fd, 2), "big") * 2
            os.write(fd, b"\r")
        elif cmd in (b"B", b"g"):
            size = int.from_bytes(read(fd, 2), "big")
            read(fd, 1)
            if cmd == b"B":
                flash[address:address + size] = read(fd, size)
                written = max(written, address + size)
                os.write(fd, b"\r")
            else:
                os.write(fd, bytes(flash[address:address + size]))
            address += size
        else:
            os.write(fd, answers.get(cmd, b"?"))
            if cmd == b"E":
                return


signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
links = []
try:
    master, slave = link(opts.port)
    while True:
        time.sleep(0.05)
        attrs = termios.tcgetattr(slave)
        if attrs[5] != termios.B1200 or opts.no_reset:
            continue
        os.remove(links.pop())
        boot, boot_slave = link(opts.boot_port)
        bootloader(boot)
        with open(opts.flash_file, "wb") as f:
            f.write(flash[:written])
        os.remove(links.pop())
        os.close(boot_slave)
        try:
            while os.read(boot, 1):  # until avrdude closes the bootloader's port
                pass
        except OSError:
            pass
        os.close(boot)
        os.close(master)
        os.close(slave)
        master, slave = link(opts.port)
finally:
    for name in links:
        os.remove(name)
