// Stand-in for NModbus4 (not served by NuGet here): RTU framing with CRC-16 over a serial port.
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus.IO
{
    /// <summary>CRC-16/MODBUS (polynomial 0xA001, start 0xFFFF), sent low byte first.</summary>
    public static class ModbusCrc
    {
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>Appends the CRC to the first count bytes.</summary>
        public static byte[] Append(byte[] data, int count)
        {
            ushort crc = Compute(data, count);
            byte[] frame = new byte[count + 2];
            Array.Copy(data, frame, count);
            frame[count] = (byte)(crc & 0xFF);
            frame[count + 1] = (byte)(crc >> 8);
            return frame;
        }

        public static bool Check(byte[] frame, int count)
        {
            ushort crc = Compute(frame, count - 2);
            return frame[count - 2] == (byte)(crc & 0xFF) && frame[count - 1] == (byte)(crc >> 8);
        }
    }

    public class ModbusSerialTransport
    {
        readonly SerialPort mPort;

        internal ModbusSerialTransport(SerialPort port)
        {
            mPort = port;
        }

        /// <summary>Milliseconds to wait for each part of a reply.</summary>
        public int ReadTimeout
        {
            get => mPort.ReadTimeout;
            set => mPort.ReadTimeout = value;
        }

        /// <summary>
        /// Sends one request (without CRC) and returns the reply's payload after the function code.
        /// A reply that does not come in time throws TimeoutException; a bad CRC, another slave or
        /// function throws IOException; an exception reply throws SlaveException.
        /// </summary>
        internal byte[] Request(byte[] pdu, Func<byte[], int> payloadLength)
        {
            byte[] frame = ModbusCrc.Append(pdu, pdu.Length);
            mPort.DiscardInBuffer();
            mPort.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(3);
            if (head[0] != pdu[0])
            {
                throw new IOException($"Reply from slave {head[0]}, expected {pdu[0]}");
            }
            if (head[1] == (pdu[1] | 0x80))
            {
                byte[] tail = ReadExactly(2);
                byte[] error = { head[0], head[1], head[2], tail[0], tail[1] };
                if (!ModbusCrc.Check(error, error.Length)) throw new IOException("Bad CRC in exception reply");
                throw new SlaveException(head[0], pdu[1], head[2]);
            }
            if (head[1] != pdu[1])
            {
                throw new IOException($"Reply with function {head[1]}, expected {pdu[1]}");
            }
            // head[2] is the byte count for reads, or the first payload byte for writes.
            int length = payloadLength(head);
            byte[] rest = ReadExactly(length + 2 - 1);
            byte[] reply = new byte[2 + length + 2];
            Array.Copy(head, reply, 3);
            Array.Copy(rest, 0, reply, 3, rest.Length);
            if (!ModbusCrc.Check(reply, reply.Length)) throw new IOException("Bad CRC in reply");
            byte[] payload = new byte[length];
            Array.Copy(reply, 2, payload, 0, length);
            return payload;
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                read += mPort.Read(buffer, read, count - read);
            }
            return buffer;
        }
    }

    /// <summary>A slave answered with a Modbus exception code.</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte slave, byte function, byte code)
            : base($"Slave {slave} refused function {function} with exception code {code}")
        {
            SlaveExceptionCode = code;
        }

        public byte SlaveExceptionCode { get; }
    }
}
