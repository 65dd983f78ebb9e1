// Stand-in for the devices (the relay board and the NH3 sensors), for runs and tests off the farm.
// Usage: DeviceSim.exe RELAY_PORT SENSOR_PORT STATE_FILE
// It answers Modbus RTU requests (functions 3, 4 and 6) on two serial lines:
// - relay board, slave 1: holding registers 0..47 are the 48 channels (1 = on), register 0x34
//   switches all 48 at once; input registers 0..7 are the 8 inputs.
// - NH3 line: sensor n starts at address n (n = 1..4); register 0 holds ppm x 100 and register 0x30
//   its address; a write to 0x30 moves the sensor; slave 254 answers 0x30 for sensor 1.
// The inputs and readings come from STATE_FILE, re-read on every request, with lines such as
// "input2=1" and "sensor3=734". Registers that the master writes keep their value.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Modbus.IO;

namespace DeviceSim
{
    class Program
    {
        const byte RELAY_ADDR = 1;
        const int CHANNELS = 48;
        const ushort ALL_CHANNELS = 0x34;
        const ushort SENSOR_ADDR_REGISTER = 0x30;
        const byte BROADCAST = 254;

        static string sStateFile;
        static readonly ushort[] sChannels = new ushort[CHANNELS];
        /// <summary>Current address of sensors 1..4 (index 0 unused).</summary>
        static readonly int[] sSensorAddr = { 0, 1, 2, 3, 4 };

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: DeviceSim.exe RELAY_PORT SENSOR_PORT STATE_FILE");
                return 2;
            }
            sStateFile = args[2];
            var relay = new Thread(() => Serve(args[0], 38400, Relay)) { IsBackground = true };
            var sensors = new Thread(() => Serve(args[1], 9600, Sensors)) { IsBackground = true };
            relay.Start();
            sensors.Start();
            Console.WriteLine("DeviceSim: relay board on {0}, NH3 sensors on {1}, state {2}", args[0], args[1], args[2]);
            relay.Join();
            sensors.Join();
            return 0;
        }

        static Dictionary<string, int> ReadState()
        {
            var state = new Dictionary<string, int>();
            try
            {
                foreach (string line in File.ReadAllLines(sStateFile))
                {
                    string[] kv = line.Split('=');
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out int v)) state[kv[0].Trim()] = v;
                }
            }
            catch (IOException) { }
            return state;
        }

        static int StateValue(string key) => ReadState().TryGetValue(key, out int v) ? v : 0;

        /// <summary>Reads 8-byte requests, dropping bytes until a CRC fits, and writes each reply.</summary>
        static void Serve(string portName, int baud, Func<byte[], byte[]> handle)
        {
            using (var port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One))
            {
                port.Open();
                var buffer = new List<byte>();
                while (true)
                {
                    buffer.Add((byte)port.ReadByte());
                    if (buffer.Count < 8) continue;
                    byte[] request = buffer.ToArray();
                    if (!ModbusCrc.Check(request, 8))
                    {
                        buffer.RemoveAt(0);
                        continue;
                    }
                    buffer.Clear();
                    byte[] reply;
                    lock (sChannels)
                    {
                        reply = handle(request);
                    }
                    Console.WriteLine("{0} <- {1} -> {2}", portName, BitConverter.ToString(request),
                        reply == null ? "(no answer)" : BitConverter.ToString(reply));
                    if (reply != null) port.Write(reply, 0, reply.Length);
                }
            }
        }

        static byte[] Relay(byte[] req)
        {
            if (req[0] != RELAY_ADDR) return null;
            ushort reg = Word(req, 2), value = Word(req, 4);
            switch (req[1])
            {
                case 3:
                    if (reg + value > CHANNELS) return Error(req, 2);
                    return ReadReply(req, value, i => sChannels[reg + i]);
                case 4:
                    if (reg + value > 8) return Error(req, 2);
                    return ReadReply(req, value, i => (ushort)StateValue("input" + (reg + i + 1)));
                case 6:
                    if (reg == ALL_CHANNELS)
                    {
                        for (int i = 0; i < CHANNELS; i++) sChannels[i] = value;
                    }
                    else if (reg < CHANNELS)
                    {
                        sChannels[reg] = value;
                    }
                    else
                    {
                        return Error(req, 2);
                    }
                    return ModbusCrc.Append(req, 6);
                default:
                    return Error(req, 1);
            }
        }

        static byte[] Sensors(byte[] req)
        {
            int sensor = req[0] == BROADCAST ? 1 : Array.IndexOf(sSensorAddr, req[0], 1);
            if (sensor < 1) return null;
            ushort reg = Word(req, 2), value = Word(req, 4);
            if (req[1] == 3 && value == 1 && reg == 0)
            {
                return ReadReply(req, 1, i => (ushort)StateValue("sensor" + sensor));
            }
            if (req[1] == 3 && value == 1 && reg == SENSOR_ADDR_REGISTER)
            {
                return ReadReply(req, 1, i => (ushort)sSensorAddr[sensor]);
            }
            if (req[1] == 6 && reg == SENSOR_ADDR_REGISTER && value >= 1 && value <= 253)
            {
                sSensorAddr[sensor] = value;
                return ModbusCrc.Append(req, 6);
            }
            return Error(req, req[1] == 3 || req[1] == 6 ? (byte)2 : (byte)1);
        }

        static ushort Word(byte[] b, int i) => (ushort)((b[i] << 8) | b[i + 1]);

        static byte[] ReadReply(byte[] req, int count, Func<int, ushort> value)
        {
            byte[] reply = new byte[3 + count * 2];
            reply[0] = req[0];
            reply[1] = req[1];
            reply[2] = (byte)(count * 2);
            for (int i = 0; i < count; i++)
            {
                ushort v = value(i);
                reply[3 + i * 2] = (byte)(v >> 8);
                reply[4 + i * 2] = (byte)v;
            }
            return ModbusCrc.Append(reply, reply.Length);
        }

        static byte[] Error(byte[] req, byte code) => ModbusCrc.Append(new[] { req[0], (byte)(req[1] | 0x80), code }, 3);
    }
}
