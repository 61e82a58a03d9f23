#!/usr/bin/env python3
# Stand-in for an ELM327 v1.5 OBD-II adapter with a car behind it, for tests on machines without one:
# serves a pseudo-terminal linked at LINK that the driver opens as its serial port.
import argparse, os, pty, tty

ap = argparse.ArgumentParser()
ap.add_argument('link')
ap.add_argument('--rpm', type=int, default=800)
ap.add_argument('--temp', type=int, default=90)
ap.add_argument('--dtc', action='append', default=[])
ap.add_argument('--protocol', type=int, choices=(6, 3), default=6)
args = ap.parse_args()
names = {6: 'ISO 15765-4 (CAN 11/500)', 3: 'ISO 9141-2'}

master, slave = pty.openpty()  # the slave stays open so that the driver can close and reopen it
tty.setraw(slave)
if os.path.lexists(args.link):
    os.remove(args.link)
os.symlink(os.ttyname(slave), args.link)
print(args.link, flush=True)

codes = args.dtc
exists_b, exists_c = 0b111, 0x65  # readiness monitors the car has
todo_b, todo_d = 0b001, 0x21  # of those, the ones whose test is not complete
mode, searched = {'E': True, 'L': False}, False  # echo and line feeds


def hexes(data):
    return ' '.join('%02X' % b for b in data)


def stored():
    pairs = []
    for c in codes:
        v = 'PCBU'.index(c[0]) << 14 | int(c[1]) << 12 | int(c[2:], 16)
        pairs += [v >> 8, v & 255]
    if args.protocol == 3:
        pairs += [0] * (-len(pairs) % 6 if pairs else 6)
        return ['43 ' + hexes(pairs[i:i + 6]) for i in range(0, len(pairs), 6)]
    data = [0x43, len(codes)] + pairs
    if len(codes) <= 2:
        return [hexes(data)]
    count = len(data)
    data += [0] * ((6 - count) % 7)
    frames = [data[:6]] + [data[i:i + 7] for i in range(6, len(data), 7)]
    return ['%03X' % count] + ['%X: %s' % (n % 16, hexes(f)) for n, f in enumerate(frames)]


def answer(cmd):
    global searched, codes, todo_b, todo_d
    if cmd.startswith('AT'):
        at = cmd[2:]
        if at == 'Z':
            mode['E'], mode['L'], searched = True, False, False
            return ['ELM327 v1.5']
        if at[:1] in ('E', 'L') and at[1:] in ('0', '1'):
            mode[at[0]] = at[1] == '1'
            return ['OK']
        if at == 'SP0':
            return ['OK']
        if at == 'DP':
            return ['AUTO, ' + names[args.protocol]]
        if at == 'DPN':
            return ['A%d' % args.protocol]
        return ['?']
    if cmd == '0100':
        lines = [] if searched else ['SEARCHING...']
        searched = True
        return lines + ['41 00 88 10 00 00']
    if cmd == '0101':
        return ['41 01 ' + hexes([(0x80 if codes else 0) | len(codes), exists_b | todo_b << 4, exists_c, todo_d])]
    if cmd == '010C':
        return ['41 0C ' + hexes(divmod(args.rpm * 4, 256))]
    if cmd == '0105':
        return ['41 05 ' + hexes([args.temp + 40])]
    if cmd == '03':
        return stored()
    if cmd == '04':
        codes, todo_b, todo_d = [], exists_b, exists_c
        return ['44']
    return ['NO DATA']


pending = b''
while True:
    pending += os.read(master, 256)
    while b'\r' in pending:
        line, pending = pending.split(b'\r', 1)
        cmd = line.decode('ascii', 'replace').replace(' ', '').replace('\n', '').upper()
        end = '\r\n' if mode['L'] else '\r'
        out = cmd + end if mode['E'] else ''
        out += ''.join(l + end for l in answer(cmd)) + end + '>'
        os.write(master, out.encode('ascii'))
