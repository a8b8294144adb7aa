#!/usr/bin/env python3
"""Stand-in for the board: a pseudo-terminal that FlashWriter can open as its serial port.

Usage: device.py PORT CAPTURE MODELCODE
  PORT       name to link to the terminal, e.g. /dev/ttyUSB0
  CAPTURE    file every received byte is appended to
  MODELCODE  the board's model check code, 10 hex digits

It answers 78 40 each time the last five bytes received equal MODELCODE, and nothing else.
"""
import os
import select
import signal
import sys
import tty


def main():
    port, capture, code = sys.argv[1], sys.argv[2], bytes.fromhex(sys.argv[3])
    master, slave = os.openpty()
    tty.setraw(slave)
    # The slave end stays open here so the program can close and reopen the port.
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    last = b''
    try:
        with open(capture, 'ab') as out:
            while True:
                select.select([master], [], [])
                data = os.read(master, 4096)
                out.write(data)
                out.flush()
                for b in data:
                    last = (last + bytes([b]))[-5:]
                    if last == code:
                        os.write(master, b'\x78\x40')
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(port)


if __name__ == '__main__':
    main()
