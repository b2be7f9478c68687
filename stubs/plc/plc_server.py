#!/usr/bin/env python3
"""Stand-in for the Triton160 PLC: a small Modbus TCP server.

It reads the RT's I/O define file (names, addresses and the "plc" address it listens on) and keeps
DO as coils, DI as discrete inputs, AI as input registers and AO as holding registers (a 32-bit
float in two registers at twice the point's address). Every tick it moves the physical readbacks
plainly: valve, pump and RF feedbacks follow their outputs, MFC flow and RF forward power follow
their setpoints, the throttle valve position follows its setpoint, the chamber pressure falls while
the pump runs with the chamber open to it, rises to atmosphere while the vent valve is open and
creeps up by a small leak while the chamber is closed. Doors read closed and water flow ok.
A test may hold a discrete input (a door, the water flow, a valve's feedback) at a value with the
user function 65 (input address, then 0xFF00 on or 0 off; any other value lets it go).
usage: plc_server.py _ioDefineTriton160.xml
"""
import socketserver, struct, sys, threading, time
import xml.etree.ElementTree as ET

ATMOSPHERE = 760000.0   # mTorr
LEAK = 0.5              # mTorr/s into the closed chamber
PURGE_FLOW = 500.0      # sccm through the chamber purge valve
RATE = 3.0              # 1/s, how fast the pressure approaches where the valves drive it

root = ET.parse(sys.argv[1]).getroot()
HOST, PORT = root.get('plc').split(':')
ADDR = {kind: {x.get('Name'): int(x.get('Address')) for x in root.findall(kind + '_ITEM')} for kind in ('DI', 'DO', 'AI', 'AO')}
coils = [False] * (max(ADDR['DO'].values(), default=-1) + 1)
inputs = [False] * (max(ADDR['DI'].values(), default=-1) + 1)
ir = [0] * 2 * (max(ADDR['AI'].values(), default=-1) + 1)
hr = [0] * 2 * (max(ADDR['AO'].values(), default=-1) + 1)
held = {}                # discrete inputs held by function 65: address -> value sent
lock = threading.Lock()


def get_f(regs, name, kind):
    i = 2 * ADDR[kind][name]
    return struct.unpack('>f', struct.pack('>HH', regs[i], regs[i + 1]))[0]


def set_f(regs, name, kind, value):
    i = 2 * ADDR[kind][name]
    regs[i], regs[i + 1] = struct.unpack('>HH', struct.pack('>f', value))


def do(name):
    return coils[ADDR['DO'][name]]


def set_di(name, value):
    inputs[ADDR['DI'][name]] = value


def tick(dt):
    for name in ADDR['DO']:
        if name.endswith('_valve') or name.startswith('DO_Chamber_isolation'):
            set_di(name.replace('DO_', 'DI_') + '_fb', do(name))
    set_di('DI_Pump_running', do('DO_Pump_on'))
    set_di('DI_Boost_pump_running', do('DO_Boost_pump_on'))
    set_di('DI_RF_on_fb', do('DO_RF_on'))
    for name in ('DI_Chamber_door_closed', 'DI_Back_panel_door_closed', 'DI_Pump_door_closed', 'DI_Water_flow_ok'):
        set_di(name, True)
    for addr, value in held.items():
        if value in (0, 0xFF00):
            inputs[addr] = value == 0xFF00
    flow = 0.0
    for i in range(1, 6):
        sp = get_f(hr, 'AO_MFC%d_flow_sp' % i, 'AO')
        set_f(ir, 'AI_MFC%d_real_flow__fb' % i, 'AI', sp)
        if do('DO_GP%d_valve' % i) and do('DO_Gas_final_valve'):
            flow += sp
    if do('DO_Chamber_purge_valve'):
        flow += PURGE_FLOW
    set_f(ir, 'AI_RF_forward_power_fb', 'AI', get_f(hr, 'AO_RF_power_sp', 'AO') if do('DO_RF_on') else 0.0)
    set_f(ir, 'AI_TV_position_fb', 'AI', get_f(hr, 'AO_TV_position_sp', 'AO'))
    p = get_f(ir, 'AI_Chamber_real_pressure_fb_', 'AI')
    step = min(1.0, RATE * dt)
    pumping = do('DO_Pump_on') and do('DO_Chamber_isolation_open')
    if pumping:
        p += (5.0 + 0.8 * flow - p) * step
    if do('DO_Vent_valve'):
        p += (ATMOSPHERE - p) * step
    if not pumping and not do('DO_Vent_valve'):
        p = min(ATMOSPHERE, p + (LEAK + flow) * dt)
    set_f(ir, 'AI_Chamber_real_pressure_fb_', 'AI', p)
    now = time.localtime()
    set_f(ir, 'AI_PLC_days', 'AI', (time.mktime(now) - time.mktime((2000, 1, 1, 0, 0, 0, 0, 0, now.tm_isdst))) // 86400)
    set_f(ir, 'AI_PLC_seconds', 'AI', now.tm_hour * 3600 + now.tm_min * 60 + now.tm_sec)


def physics():
    last = time.time()
    while True:
        time.sleep(0.05)
        with lock:
            now = time.time()
            tick(now - last)
            last = now


def bits(values, start, count):
    out = bytearray((count + 7) // 8)
    for i in range(count):
        if values[start + i]:
            out[i // 8] |= 1 << (i % 8)
    return bytes([len(out)]) + bytes(out)


def handle(fc, body):
    if fc in (1, 2):
        start, count = struct.unpack('>HH', body[:4])
        return bits(coils if fc == 1 else inputs, start, count)
    if fc in (3, 4):
        start, count = struct.unpack('>HH', body[:4])
        regs = (hr if fc == 3 else ir)[start:start + count]
        if len(regs) != count:
            raise IndexError
        return bytes([2 * count]) + struct.pack('>%dH' % count, *regs)
    if fc == 5:
        addr, value = struct.unpack('>HH', body[:4])
        coils[addr] = value == 0xFF00
        return body[:4]
    if fc == 65:
        addr, value = struct.unpack('>HH', body[:4])
        held[addr] = value
        return body[:4]
    if fc == 16:
        start, count = struct.unpack('>HH', body[:4])
        if start + count > len(hr):
            raise IndexError
        hr[start:start + count] = struct.unpack('>%dH' % count, body[5:5 + 2 * count])
        return body[:4]
    raise NotImplementedError


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            header = self.request.recv(7, socketserver.socket.MSG_WAITALL)
            if len(header) < 7:
                return
            tid, _, length, unit = struct.unpack('>HHHB', header)
            pdu = self.request.recv(length - 1, socketserver.socket.MSG_WAITALL)
            try:
                with lock:
                    reply = bytes([pdu[0]]) + handle(pdu[0], pdu[1:])
            except (IndexError, struct.error):
                reply = bytes([pdu[0] | 0x80, 2])
            except NotImplementedError:
                reply = bytes([pdu[0] | 0x80, 1])
            self.request.sendall(struct.pack('>HHHB', tid, 0, len(reply) + 1, unit) + reply)


if __name__ == '__main__':
    set_f(ir, 'AI_Chamber_real_pressure_fb_', 'AI', ATMOSPHERE)
    threading.Thread(target=physics, daemon=True).start()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer((HOST, int(PORT)), Handler).serve_forever()
