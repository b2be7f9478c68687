#!/usr/bin/env python3
"""Stand-in for the factory MES servers (JC lot service and the SELDELIN web api).

Keeps the lots of lots.json and answers, from what it is sent:
  JC        POST /WIP/GetLotByLot, /API/WIP/CheckIn (a new batch id each time), /API/WIP/CheckOut
  SELDELIN  GET /api/mes/GetRecipeByMultipleLot, POST /api/mes/SaveMachineErrorRecord,
            POST /api/mes/SaveMachineStatusRecord
The JC client's fixed URLs reach it as an HTTP proxy (http_proxy). Saved records are appended
to saved.jsonl beside this file, with each check-in and check-out.
"""
import json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, 'lots.json'), encoding='utf-8') as f:
    LOTS = json.load(f)
BATCHES = {}
LOCK = threading.Lock()


def lot_reply(lot):
    info = LOTS.get(lot)
    if info is None:
        return {'Success': False, 'IsSuccess': False, 'Message': 'lot %s not found' % lot, 'Data': None}
    return {'Success': True, 'IsSuccess': True, 'Message': '', 'Data': {
        'Lot': {'Lot': lot, 'DeviceName': info['device'], 'OperationName': info['operation'],
                'Status': 'Wait', 'Quantity': len(info['components']), 'RuncardRecipe': info['recipe'], 'TAG': info['tag']},
        'Components': [{'ComponentID': c, 'ComponentQuantity': 1, 'CreateLot': lot} for c in info['components']]}}


def check_in(form):
    lots = [l for l in form.get('sLots', '').split(',') if l]
    missing = [l for l in lots if l not in LOTS]
    if not lots or missing:
        return {'Success': False, 'IsSuccess': False, 'Message': 'unknown lots %s' % missing, 'data': None}
    with LOCK:
        batch = 'B%05d' % (len(BATCHES) + 1)
        BATCHES[batch] = {'lots': lots, 'user': form.get('userID'), 'open': True}
    keep('checkin', dict(form, batchID=batch))
    return {'Success': True, 'IsSuccess': True, 'UserId': form.get('userID'), 'data': {
        'BATCHID': batch, 'LOTS': ','.join(lots), 'COMPONENTS': form.get('sComponents', ''), 'PCS': str(len(lots))}}


def check_out(form):
    batch = BATCHES.get(form.get('batchID'))
    if batch is None or not batch['open']:
        return {'Success': 'false', 'IsSuccess': 'false', 'Message': 'no open batch %s' % form.get('batchID')}
    batch['open'] = False
    keep('checkout', form)
    return {'Success': 'true', 'IsSuccess': 'true', 'data': {'BatchID': form.get('batchID')}}


def recipes(query):
    data = []
    for item in json.loads(query):
        info = LOTS.get(item.get('LotId'))
        if info is not None:
            data.append({'LotId': item['LotId'], 'DeviceName': info['device'], 'RecipeName': info['recipe'],
                         'ComponentQty': len(info['components']), 'Operation': info['operation']})
    return {'Message': 'ok' if data else 'no lot found', 'Status': 1 if data else 0, 'Data': data}


def keep(kind, record):
    with LOCK, open(os.path.join(HERE, 'saved.jsonl'), 'a', encoding='utf-8') as f:
        f.write(json.dumps({'kind': kind, 'record': record}, ensure_ascii=False) + '\n')


def save(kind, body):
    records = json.loads(body)
    for r in records:
        keep(kind, r)
    return {'Message': 'saved %d' % len(records), 'Status': 1}


class Handler(BaseHTTPRequestHandler):
    def reply(self, obj, code=200):
        body = json.dumps(obj, ensure_ascii=False).encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.endswith('/api/mes/GetRecipeByMultipleLot'):
            return self.reply(recipes(parse_qs(url.query)['strQuery'][0]))
        self.reply({'Message': 'not found'}, 404)

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        form = {k: v[0] for k, v in parse_qs(body).items()}
        if path.endswith('/WIP/GetLotByLot'):
            return self.reply(lot_reply(form.get('lot')))
        if path.endswith('/WIP/CheckIn'):
            return self.reply(check_in(form))
        if path.endswith('/WIP/CheckOut'):
            return self.reply(check_out(form))
        if path.endswith('/api/mes/SaveMachineErrorRecord'):
            return self.reply(save('error', body))
        if path.endswith('/api/mes/SaveMachineStatusRecord'):
            return self.reply(save('status', body))
        self.reply({'Message': 'not found'}, 404)

    def log_message(self, fmt, *args):
        sys.stderr.write('mes: ' + fmt % args + '\n')


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 18080), Handler).serve_forever()
