#!/usr/bin/env python3
# Stands in for the serial instruments (Apex, CEL-35X, Apex2, Vapex, Vortex3, dBadge2): speaks one
# instrument's protocol on stdin/stdout, for attaching to a pseudo-terminal with socat.
#
# Usage: simulator.py KIND key=value ...   (KIND: apex, cel35x, apex2, vapex, vortex3, dbadge2)
# Keys: serial (7 hex characters), model (as the instrument reports it, '_' for a space),
# cel35x: lcd=9626|10032, battery=250|330; dbadge2: bluetooth=0|1, audio=0|1 (0 is on),
# battery=250|330; apex2, vapex, vortex3, dbadge2: locked=1 refuses the download password, so
# writes are answered ERR,Locked; busy=1 answers every command ERR,Busy; apex: locked=1 refuses
# the serial number write; apex, apex2, vapex, vortex3: nomodel=1 leaves the model query unanswered.

import os
import sys

ASCII_KINDS = {
    'apex2': ('99673551', ['Apex2 Std', 'Apex2 Plus', 'Apex2 Pro', 'Apex2 Mining']),
    'vapex': ('99673551', ['Vapex Std', 'Vapex Pro']),
    'vortex3': ('99673551', ['Vortex3 Std', 'Vortex3 Pro']),
    'dbadge2': ('84428682', ['dBadge2', 'dBadge2 Plus', 'dBadge2 Pro', 'dBadge2 Lite']),
}
APEX_MODELS = ['500', '501', '510', '511']

# CEL-35X header bytes per model: (model byte 2, 350L flag 89, manufacturer 100, IS 123)
CEL35X_MODELS = {
    '35X': (255, 0, 0, 0), '350': (0, 0, 0, 0), '352': (1, 0, 0, 0), '350L': (0, 1, 0, 0),
    '354': (2, 0, 0, 0), '4448-A-001': (0, 0, 1, 1), '4448-B-001': (1, 0, 1, 1),
    '4448-A-002': (0, 0, 1, 2), '4448-B-002': (1, 0, 1, 2),
}
# Model ids written by SET_MODEL; the IS byte is left to SET_IS.
CEL35X_IDS = {255: '35X', 0: '350', 1: '352', 10: '350L', 2: '354',
              40: '4448-A-001', 60: '4448-B-001', 41: '4448-A-002', 61: '4448-B-002'}
BATTERY = {'250': bytes([0x1C, 0x69, 0x00, 0x0A]), '330': bytes([0x20, 0x78, 0x00, 0x0C])}

DEFAULT_MODEL = {'apex': '500', 'cel35x': '350', 'apex2': 'Apex2 Std', 'vapex': 'Vapex Std',
                 'vortex3': 'Vortex3 Std', 'dbadge2': 'dBadge2'}

CRC_TABLE = []
for i in range(256):
    c = i << 8
    for _ in range(8):
        c = ((c << 1) ^ 0x1021) if c & 0x8000 else (c << 1)
    CRC_TABLE.append(c & 0xFFFF)


def crc16(data):
    crc = 0
    for b in data:
        crc = ((crc << 8) & 0xFFFF) ^ CRC_TABLE[(crc >> 8) ^ b]
    return crc


def check_sum(data):
    # Two's complement of the sum of little-endian 16-bit words.
    total = sum(data[i] + data[i + 1] * 256 for i in range(0, len(data), 2))
    return (65536 - total) & 0xFFFF


def apex_block_size(code):
    code &= 0x0F
    return code if code <= 8 else {9: 16, 10: 32}.get(code, 64)


def apex_reply(ok, text=''):
    payload = text.encode('latin-1')
    size = len(payload) if len(payload) <= 8 else 16 if len(payload) <= 16 else 32 if len(payload) <= 32 else 64
    code = size if size <= 8 else {16: 9, 32: 10, 64: 11}[size]
    frame = bytes([0x54, 0x02 if ok else 0x03, 0x40 | code]) + payload.ljust(size, b'\0')
    crc = crc16(frame[1:])
    return frame + bytes([crc >> 8, crc & 0xFF])


def cel_reply(error):
    block = bytes([0xD7, 0xB5, 11, error]) + bytes(16)
    cs = check_sum(block)
    return block + bytes([cs & 0xFF, cs >> 8])


class Instrument:
    def __init__(self, kind, keys):
        self.kind = kind
        self.serial = keys.get('serial', '1234567')
        self.model = keys.get('model', DEFAULT_MODEL[kind])
        self.unlocked = False
        self.corrupt = keys.get('corrupt') == '1'
        # The Apex pump holds the serial behind a leading '0', as glserial(0NNNNNNN) writes it.
        self.apex_serial = '0' + self.serial
        self.bluetooth = keys.get('bluetooth', '0')
        self.audio = keys.get('audio', '1')
        self.locked = keys.get('locked') == '1'
        self.busy = keys.get('busy') == '1'
        self.nomodel = keys.get('nomodel') == '1'
        self.header = bytearray(128)
        # CEL-35X header: BCD family "350" in bytes 1 and 0, serial in 10-16, LCD in 91,
        # battery in 119-122.
        self.header[0:2] = bytes([0x50, 0x03])
        self.header[10:17] = self.serial.encode('latin-1').ljust(7, b'\0')[:7]
        self.header[91] = 1 if keys.get('lcd') == '10032' else 0
        self.header[119:123] = BATTERY.get(keys.get('battery'), BATTERY['250'])
        fields = CEL35X_MODELS.get(self.model) if kind == 'cel35x' else None
        if fields:
            self.header[2], self.header[89], self.header[100], self.header[123] = fields

    def spoil(self, reply):
        # Key corrupt=1 (apex, cel35x): the CRC or check sum that ends every reply is wrong.
        if reply and self.corrupt:
            reply = reply[:-1] + bytes([reply[-1] ^ 0xFF])
        return reply

    def apex(self, text):
        text = text.rstrip('\r')
        if text == 'glserial':
            return apex_reply(True, self.apex_serial + '\r')
        if text == 'gmodel':
            return None if self.nomodel else apex_reply(True, self.model + '\r')
        if text in ('gtestzl(1)', 'gtestzl(0)'):
            self.unlocked = text == 'gtestzl(1)' and not self.locked
            return apex_reply(True)
        if text.startswith('glserial(') and text.endswith(')'):
            value = text[9:-1]
            ok = self.unlocked and len(value) == 8
            if ok:
                self.apex_serial = value
            return apex_reply(ok)
        # The authorisation code after the model is not checked.
        if text.startswith('gmodel(') and text.endswith(')'):
            value = text[7:-1].split(',')[0]
            ok = value in APEX_MODELS
            if ok:
                self.model = value
            return apex_reply(ok)
        return None

    def cel(self, cmd, data):
        key = bytes(data[0:2])
        if cmd == 0x01:
            block = bytes([0xD7, 0xB5, 67, 0]) + bytes(self.header)
            cs = check_sum(block)
            return block + bytes([cs & 0xFF, cs >> 8])
        if self.kind != 'cel35x':
            return None
        if cmd == 0x67:
            if key != b'\x3B\x4E':
                return cel_reply(1)
            self.header[119:123] = data[2:6]
            return cel_reply(0)
        if cmd == 0x7E:
            if key != b'\x3C\x5E' or data[2] not in CEL35X_IDS:
                return cel_reply(1)
            fields = CEL35X_MODELS[CEL35X_IDS[data[2]]]
            self.header[2], self.header[89], self.header[100] = fields[0:3]
            return cel_reply(0)
        if cmd == 0x66:
            if key != b'\x2D\x4E':
                return cel_reply(1)
            self.header[123] = 2 if data[2] == 1 else 1
            return cel_reply(0)
        if cmd == 0x65:
            if key != b'\x2C\x4E':
                return cel_reply(1)
            self.header[91] = data[2]
            return cel_reply(0)
        if cmd == 0x7A:
            self.header[10:17] = data[0:7]
            return cel_reply(0)
        return None

    def ascii(self, number, value):
        # Settings are written only after the download password; reads need none.
        password, models = ASCII_KINDS[self.kind]
        if self.busy:
            result = 'ERR,Busy'
        elif number == '4' and value == '' and self.nomodel:
            return None
        elif number == '20':
            self.unlocked = value == password and not self.locked
            result = 'OK' if self.unlocked else 'ERR,Format'
        elif number in ('3', '4') or (self.kind == 'dbadge2' and number in ('148', '152')):
            current = {'3': self.serial, '4': self.model, '148': self.bluetooth, '152': self.audio}
            if value == '':
                result = current[number]
            elif not self.unlocked:
                result = 'ERR,Locked'
            elif (number == '3' and len(value) != 7) or (number == '4' and value not in models) \
                    or (number in ('148', '152') and value not in ('0', '1')):
                result = 'ERR,Format'
            else:
                setattr(self, {'3': 'serial', '4': 'model', '148': 'bluetooth', '152': 'audio'}[number], value)
                result = 'OK'
        else:
            return None
        return ('<%s(%s)>' % (number, result)).encode('latin-1')

    def take(self, buf):
        """Handles the first complete command in buf; returns (bytes used, reply or None), or
        (0, None) while the command is incomplete."""
        first = buf[0]
        if self.kind == 'apex' and first == 0x54:
            if len(buf) < 3:
                return 0, None
            size = apex_block_size(buf[2])
            if len(buf) < size + 5:
                return 0, None
            if buf[1] != 0x01 or crc16(buf[1:size + 3]) != buf[size + 3] * 256 + buf[size + 4]:
                return 1, None
            return size + 5, self.spoil(self.apex(bytes(buf[3:size + 3]).rstrip(b'\0').decode('latin-1')))
        if self.kind in ('cel35x', 'dbadge2') and first == 0xE8:
            if len(buf) < 22:
                return 0, None
            if buf[1] != 0xC6 or check_sum(buf[0:20]) != buf[20] + buf[21] * 256:
                return 1, None
            return 22, self.spoil(self.cel(buf[3], buf[4:20]))
        if self.kind in ASCII_KINDS and first == ord('<'):
            end = buf.find(b'>')
            if end < 0:
                return 0, None
            text = bytes(buf[1:end]).decode('latin-1')
            if '(' not in text or not text.endswith(')'):
                return end + 1, None
            number, value = text[:-1].split('(', 1)
            return end + 1, self.ascii(number, value)
        return 1, None


def main():
    kind = sys.argv[1]
    keys = dict(arg.replace('_', ' ').split('=', 1) for arg in sys.argv[2:] if arg)
    instrument = Instrument(kind, keys)
    buf = bytearray()
    while True:
        data = os.read(0, 4096)
        if not data:
            return
        buf += data
        while buf:
            used, reply = instrument.take(buf)
            if used == 0:
                break
            del buf[:used]
            while reply:
                reply = reply[os.write(1, reply):]


if __name__ == '__main__':
    main()
