// Stand-in for NModbus4 (not served by NuGet here): the RTU master calls that ZenroRel makes.
using System.IO.Ports;
using Modbus.IO;

namespace Modbus.Device
{
    public interface IModbusSerialMaster
    {
        ModbusSerialTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    public class ModbusSerialMaster : IModbusSerialMaster
    {
        const byte READ_HOLDING = 3;
        const byte READ_INPUT = 4;
        const byte WRITE_SINGLE = 6;

        ModbusSerialMaster(SerialPort port)
        {
            Transport = new ModbusSerialTransport(port);
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);

        public ModbusSerialTransport Transport { get; }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => Read(READ_HOLDING, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => Read(READ_INPUT, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            byte[] echo = Transport.Request(Pdu(slaveAddress, WRITE_SINGLE, registerAddress, value), head => 4);
            if (echo[0] != (byte)(registerAddress >> 8) || echo[1] != (byte)registerAddress
                || echo[2] != (byte)(value >> 8) || echo[3] != (byte)value)
            {
                throw new System.IO.IOException("Write reply does not echo the request");
            }
        }

        /// <summary>
        /// Unlike NModbus4, which rejects a numberOfPoints outside 1..125 with an ArgumentException
        /// and retries a failed request, this stub sends any count once and passes the first error
        /// straight to the caller.
        /// </summary>
        ushort[] Read(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] payload = Transport.Request(Pdu(slaveAddress, function, startAddress, numberOfPoints), head => 1 + head[2]);
            if (payload[0] != numberOfPoints * 2)
            {
                throw new System.IO.IOException($"Reply holds {payload[0]} bytes, expected {numberOfPoints * 2}");
            }
            ushort[] values = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                values[i] = (ushort)((payload[1 + i * 2] << 8) | payload[2 + i * 2]);
            }
            return values;
        }

        static byte[] Pdu(byte slave, byte function, ushort address, ushort value)
            => new[] { slave, function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
    }
}
