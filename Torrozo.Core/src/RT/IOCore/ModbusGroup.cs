/*
 * Keeps one PLC's I/O items in step with the device over Modbus TCP. A scan thread started by the
 * constructor reads each item list every period, with one request spanning the list's lowest to
 * highest address. Writes update an item's cached value only after the PLC replies. Request opens
 * the socket on first use and holds one lock for the whole exchange, so the scan thread and
 * writers on other threads never interleave frames. After any failure the scan closes the socket
 * and waits the reconnect time, and the next request reconnects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.IOCore
{
    /// <summary>
    /// One PLC reached over Modbus TCP. DO are coils, DI discrete inputs, AI input registers and AO
    /// holding registers; an analog value is a 32-bit float in two registers at twice its address.
    /// Connect numbers: scan period ms, unit id, connect/response timeout ms, reconnect wait ms.
    /// </summary>
    internal class ModbusGroup
    {
        private readonly string _name;
        private readonly string _host;
        private readonly int _port;
        private readonly int _scanMs;
        private readonly byte _unit;
        private readonly int _timeoutMs;
        private readonly int _reconnectMs;
        private readonly object _locker = new object();
        private TcpClient _client;
        private ushort _transaction;
        private volatile bool _running = true;

        public List<IoItem<bool>> DI = new List<IoItem<bool>>();
        public List<IoItem<bool>> DO = new List<IoItem<bool>>();
        public List<IoItem<double>> AI = new List<IoItem<double>>();
        public List<IoItem<double>> AO = new List<IoItem<double>>();

        public bool IsConnected { get; private set; }

        public ModbusGroup(string name, string address, int[] connectParams)
        {
            _name = name;
            var parts = address.Split(':');
            _host = parts[0];
            // "plc1:503" gives host plc1 and port 503, while "plc1" alone gives the Modbus TCP
            // port 502; connectParams needs at least four entries.
            _port = parts.Length > 1 ? int.Parse(parts[1]) : 502;
            _scanMs = connectParams[0];
            _unit = (byte)connectParams[1];
            _timeoutMs = connectParams[2];
            _reconnectMs = connectParams[3];
            new Thread(Scan) { Name = "IO " + name, IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
            Close();
        }

        private void Scan()
        {
            while (_running)
            {
                try
                {
                    ReadBits(2, DI);
                    ReadBits(1, DO);
                    ReadFloats(4, AI);
                    ReadFloats(3, AO);
                    Thread.Sleep(_scanMs);
                }
                catch (Exception ex)
                {
                    // Only a drop from a live connection is logged, so repeated failed reconnects
                    // stay silent.
                    if (IsConnected)
                        LOG.Error($"PLC {_name} {_host}:{_port} lost, reconnecting", ex);
                    Close();
                    Thread.Sleep(_reconnectMs);
                }
            }
        }

        private void Close()
        {
            lock (_locker)
            {
                IsConnected = false;
                _client?.Close();
                _client = null;
            }
        }

        private byte[] Request(byte function, params int[] words)
        {
            lock (_locker)
            {
                if (_client == null)
                {
                    var client = new TcpClient { ReceiveTimeout = _timeoutMs, SendTimeout = _timeoutMs };
                    if (!client.ConnectAsync(_host, _port).Wait(_timeoutMs))
                    {
                        client.Close();
                        throw new IOException($"PLC {_host}:{_port} does not answer");
                    }
                    _client = client;
                    IsConnected = true;
                    LOG.Info($"PLC {_name} connected to {_host}:{_port}");
                }
                // Each word goes big-endian, so Request(1, 10, 3) builds 01 00 0A 00 03.
                var pdu = new List<byte> { function };
                foreach (var w in words)
                {
                    pdu.Add((byte)(w >> 8));
                    pdu.Add((byte)w);
                }
                // Write Multiple Registers needs a byte count after function, start and quantity,
                // at index 5. The words after the first two are register values of two bytes each,
                // so WriteFloat's four words give 4.
                if (function == 16)
                    pdu.Insert(5, (byte)(2 * (words.Length - 2)));
                var id = ++_transaction;
                // MBAP header: transaction id, protocol 0, then the length of unit id plus PDU.
                var frame = new List<byte> { (byte)(id >> 8), (byte)id, 0, 0, (byte)((pdu.Count + 1) >> 8), (byte)(pdu.Count + 1), _unit };
                frame.AddRange(pdu);
                var stream = _client.GetStream();
                stream.Write(frame.ToArray(), 0, frame.Count);
                var header = ReadExactly(stream, 7);
                // The length field counts the unit byte already read, hence minus one. A Modbus
                // exception reply carries the function with its high bit set and the exception
                // code in its second byte.
                var reply = ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
                if (reply[0] != function)
                    throw new IOException($"PLC {_name} refused function {function}, code {reply[1]}");
                return reply;
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            // A stream read may return fewer bytes than asked, so reading repeats until count;
            // zero bytes means the peer closed.
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new IOException("PLC closed the connection");
            return buffer;
        }

        private void ReadBits(byte function, List<IoItem<bool>> items)
        {
            if (items.Count == 0)
                return;
            int start = items.Min(x => x.Address), count = items.Max(x => x.Address) - start + 1;
            var reply = Request(function, start, count);
            foreach (var item in items)
            {
                int bit = item.Address - start;
                // Reply bytes 0 and 1 are function and byte count, and bits pack low bit first.
                // With start 10, address 19 is bit 9, which is bit 1 of reply[3].
                item.Value = (reply[2 + bit / 8] & (1 << (bit % 8))) != 0;
            }
        }

        private void ReadFloats(byte function, List<IoItem<double>> items)
        {
            if (items.Count == 0)
                return;
            int start = items.Min(x => x.Address), count = items.Max(x => x.Address) - start + 1;
            // Item address n occupies registers 2n and 2n+1, so address 5 is registers 10 and 11.
            var reply = Request(function, 2 * start, 2 * count);
            foreach (var item in items)
            {
                int i = 2 + 4 * (item.Address - start);
                // The PLC sends the high word first, each big-endian; reversing the four bytes
                // gives the little-endian layout BitConverter reads on little-endian hosts. With
                // start 3, address 5 reads from reply[10].
                item.Value = BitConverter.ToSingle(new[] { reply[i + 3], reply[i + 2], reply[i + 1], reply[i] }, 0);
            }
        }

        public void WriteCoil(IoItem<bool> item, bool value)
        {
            Request(5, item.Address, value ? 0xFF00 : 0);
            // Set only after the reply; a failed write throws first and leaves the cached value.
            item.Value = value;
        }

        public void WriteFloat(IoItem<double> item, double value)
        {
            var b = BitConverter.GetBytes((float)value);
            // Splits the float's bytes into high and low words in the order ReadFloats expects;
            // the value is narrowed to float.
            Request(16, 2 * item.Address, 2, (b[3] << 8) | b[2], (b[1] << 8) | b[0]);
            item.Value = value;
        }
    }
}
