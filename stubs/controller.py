#!/usr/bin/python3
# Stand-in for the controller on the RS-485 line (see ../shared/protocol.md): a plain model, not
# firmware. It serves a pseudo-terminal linked at the paths given as arguments, keeps its state in
# memory and answers every WAKE command from it. Console lines on stdin:
#   key XX-XX-XX-XX-XX-XX-XX   event CODE [XX-XX-XX-XX-XX-XX-XX]   adc A B C
import argparse, os, select, signal, struct, sys, time, tty

FEND, FESC, TFEND, TFESC = 0xC0, 0xDB, 0xDC, 0xDD
ERASE_STEPS = 4


def crc8(data, crc=0xDE):  # as TWake.Do_Crc8 (Dallas/Maxim, reflected 0x8C)
    for b in data:
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8C if (b ^ crc) & 1 else crc >> 1
            b >>= 1
    return crc


def key_bytes(text):  # "XX-..-XX" = bytes 0..6 of the little-endian uint64
    b = bytes.fromhex(text.replace('-', ''))
    if len(b) != 7:
        raise ValueError('a key is 7 bytes: XX-XX-XX-XX-XX-XX-XX')
    return b + b'\0'


class Controller:
    def __init__(self, address, version, version_bytes=4):
        self.address = address
        self.version = [int(x) for x in version.split('.')]  # major, minor, build
        self.version_bytes = version_bytes  # length of the CMD 6 reply
        self.clock_offset = 0.0
        self.queue, self.log = [], []      # 16-byte event records
        self.log_pos = 0                   # next record for CMD 24
        self.erase_left = 0
        self.keys, self.key_pos, self.wr_keys = [], 0, []   # 8-byte key records
        self.presented = None              # key for CMD 15
        self.adc = [473, 473, 473]         # about 1.8 kOhm on every loop
        self.config = b''
        self.boot = 0                      # 0 program running, 1 boot loader
        self.restarted = False
        self.image, self.image_len = bytearray(), 0

    def clock(self):
        return int(time.time() + self.clock_offset) & 0xFFFFFFFF

    def raise_event(self, code, key=bytes(8)):
        rec = bytes([code, 0, 0, 0]) + struct.pack('<I', self.clock()) + key
        self.queue.append(rec)
        self.log.append(rec)
        del self.log[:-4000]               # the size must fit in uint16
        print('event %d raised (queue %d, log %d)' % (code, len(self.queue), len(self.log)), flush=True)

    def command(self, line):
        w = line.split()
        try:
            if w[0] == 'key':
                self.presented = key_bytes(w[1])
                self.raise_event(0, self.presented)
            elif w[0] == 'event':
                if not 0 <= int(w[1]) <= 255:
                    raise ValueError('a code is 0..255')
                self.raise_event(int(w[1]), key_bytes(w[2]) if len(w) > 2 else bytes(8))
            elif w[0] == 'adc':
                adc = [int(x) for x in w[1:]]
                if len(adc) != 3 or not all(0 <= x <= 1023 for x in adc):
                    raise ValueError('three counts 0..1023')
                self.adc = adc
                print('adc', self.adc, flush=True)
            else:
                raise ValueError('unknown')
        except (ValueError, IndexError) as e:
            print('? %s (%s); use: key XX-XX-XX-XX-XX-XX-XX | event CODE [KEY] | adc A B C' % (line, e), flush=True)

    def answer(self, cmd, d):  # returns the reply data, or None for no reply
        if cmd == 2:
            return self.queue[0] if self.queue else b''
        if cmd == 3:
            self.queue[:1] = []
            return b''
        if cmd == 4:
            return bytes([self.boot])
        if cmd == 5 and len(d) >= 1:
            if self.boot and not d[0]:
                print('left the boot loader: image %d bytes received (announced %d)'
                      % (len(self.image), self.image_len), flush=True)
            self.boot, self.restarted = 1 if d[0] else 0, True
            return b''
        if cmd == 6 and len(d) >= 4:
            self.clock_offset = struct.unpack('<I', d[:4])[0] - time.time()
            return bytes([self.version[2], self.version[1], self.version[0], 0])[:self.version_bytes]
        if cmd == 7:
            print('log saved (%d records)' % len(self.log), flush=True)
            return b''
        if cmd == 8:
            return bytes([2 if self.restarted else 0])
        if cmd == 9 and len(d) >= 5:
            self.image, self.image_len = bytearray(), struct.unpack('<I', d[1:5])[0]
            return b''
        if cmd == 10:
            return bytes([self.address])
        if cmd == 11 and len(d) >= 1:
            self.address = d[0]
            print('address set to', self.address, flush=True)
            return b''
        if cmd == 12:
            self.key_pos, self.wr_keys = 0, []
            return struct.pack('<H', len(self.keys))
        if cmd == 13:
            self.key_pos += 1
            return self.keys[self.key_pos - 1] if self.key_pos <= len(self.keys) else b''
        if cmd == 14 and len(d) >= 8:
            self.wr_keys.append(bytes(d[:8]))
            return b''
        if cmd == 15:
            k, self.presented = self.presented, None
            return k or b''
        if cmd == 16:
            self.keys = self.wr_keys
            print('keys saved: %d' % len(self.keys), flush=True)
            return b''
        if cmd == 17:
            return struct.pack('<3H', *self.adc)
        if cmd == 18:
            return self.config
        if cmd == 19:
            self.config = bytes(d)
            return b''
        if cmd == 20:
            self.erase_left = ERASE_STEPS
            return struct.pack('<H', ERASE_STEPS)
        if cmd == 21:
            if self.erase_left == 0:
                return b'\1'
            self.erase_left -= 1
            if self.erase_left == 0:
                self.log, self.log_pos = [], 0
                print('log erased', flush=True)
            return b'\0'
        if cmd == 22:
            self.image += d
            return b''
        if cmd == 23:
            self.log_pos = 1
            return struct.pack('<H', 16 * len(self.log)) + (self.log[0] if self.log else b'\xff' * 16)
        if cmd == 24:
            recs = self.log[self.log_pos:self.log_pos + 9]
            self.log_pos += len(recs)
            return b''.join(recs)
        return None


def show(data):  # bytes for the console, long ones shortened
    return '[%s%s]' % (data[:16].hex(' '), ' .. %d bytes' % len(data) if len(data) > 16 else '')


def frame(adr, cmd, data):
    raw = ([adr] if adr else []) + [cmd, len(data)] + list(data)
    raw.append(crc8([FEND] + raw))
    if adr:
        raw[0] |= 0x80
    out = bytearray([FEND])
    for b in raw:
        out += {FEND: bytes([FESC, TFEND]), FESC: bytes([FESC, TFESC])}.get(b, bytes([b]))
    return bytes(out)


class Receiver:  # unstuffs bytes and returns complete frames as (adr, cmd, data)
    def __init__(self):
        self.buf, self.esc = None, False

    def feed(self, b):
        if b == FEND:
            self.buf, self.esc = [], False
            return None
        if self.buf is None:
            return None
        if self.esc:
            self.esc = False
            if b not in (TFEND, TFESC):
                self.buf = None
                return None
            b = FEND if b == TFEND else FESC
        elif b == FESC:
            self.esc = True
            return None
        f = self.buf
        f.append(b)
        h = 1 if f[0] & 0x80 else 0        # address byte present
        if len(f) == h + 2 and f[h + 1] > 150:
            self.buf = None
        elif len(f) > h + 2 and len(f) == h + 3 + f[h + 1]:
            self.buf = None
            adr = f[0] & 0x7F if h else 0
            crc = crc8([FEND] + ([adr] if h else []) + f[h:-1])
            if f[h] & 0x80 == 0 and crc == f[-1]:
                return adr, f[h], bytes(f[h + 2:-1])
            print('dropped a frame: bad CRC or command byte', flush=True)
        return None


def main():
    ap = argparse.ArgumentParser(description='controller stand-in')
    ap.add_argument('link', nargs='+', help='symlinks to the pseudo-terminal, e.g. ./COM4 /dev/ttyUSB0')
    ap.add_argument('--address', type=int, default=1)
    ap.add_argument('--version', default='1.0.3')
    ap.add_argument('--version-bytes', type=int, default=4, help='bytes of the version reply (CMD 6)')
    a = ap.parse_args()
    dev = Controller(a.address, a.version, a.version_bytes)
    master, slave = os.openpty()           # the slave stays open so reads never fail with EIO
    tty.setraw(slave)
    for link in a.link:
        if os.path.islink(link):
            os.unlink(link)
        try:
            os.symlink(os.ttyname(slave), link)
        except OSError as e:
            print('cannot link %s: %s' % (link, e), flush=True)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print('controller address %d version %s on %s -> %s'
          % (dev.address, a.version, ', '.join(a.link), os.ttyname(slave)), flush=True)
    rx, inputs, text = Receiver(), [master, 0], b''
    try:
        while True:
            for r in select.select(inputs, [], [])[0]:
                if r == 0:
                    chunk = os.read(0, 4096)
                    if not chunk:
                        inputs.remove(0)           # EOF: keep serving the port
                        chunk = b'\n'
                    *lines, text = (text + chunk).split(b'\n')
                    for line in lines:
                        if line.strip():
                            dev.command(line.decode(errors='replace').strip())
                    continue
                for b in os.read(master, 4096):
                    f = rx.feed(b)
                    if f is None:
                        continue
                    adr, cmd, data = f
                    if adr not in (0, dev.address):
                        print('cmd %2d for address %d: not mine' % (cmd, adr), flush=True)
                        continue
                    reply = dev.answer(cmd, data)
                    print('cmd %2d adr %d in %s -> %s' % (cmd, adr, show(data),
                          'no reply' if reply is None else show(reply)), flush=True)
                    if reply is not None:
                        os.write(master, frame(adr, cmd, reply))
    finally:
        for link in a.link:
            if os.path.islink(link) and os.readlink(link) == os.ttyname(slave):
                os.unlink(link)


if __name__ == '__main__':
    main()
