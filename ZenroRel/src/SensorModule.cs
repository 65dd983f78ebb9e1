/*
 * Reads and readdresses Modbus RTU sensors sharing one serial port inherited from Com. Each call
 * takes a lock on the instance, gets a master bound to the current port from GetMaster, and sends
 * one request to the slave address given. GetValue stores scaled readings in Value and per-address
 * failure flags in Fault. The address methods read and write register 0x30. Every failed request
 * increments TimeoutError.
 */
using System;
using System.Collections.Generic;
using Modbus.Device;
using Modbus.IO;

namespace ZenroRel
{
    /// <summary>
    /// 四合一氨氮传感器
    /// </summary>
    public class SensorModule : Com
    {
        /// <summary>
        /// Modbus read timeout in milliseconds for the master's transport.
        /// </summary>
        public const int TIMEOUT = 500;
        IModbusSerialMaster mMaster;
        System.IO.Ports.SerialPort mMasterPort;
        /// <summary>
        /// 默认串口波特率
        /// </summary>
        public const int DEFAULT_BAUD = 9600;
        /// <summary>
        /// Creates the dictionaries up front so that GetValue can index into them without checks.
        /// </summary>
        public SensorModule()
        {
            Value = new Dictionary<int, double>();
            Fault = new Dictionary<int, bool>();
        }
        /// <summary>
        /// Rebuilds the master only when none exists or Connect has replaced the port.
        /// </summary>
        IModbusSerialMaster GetMaster()
        {
            if (!IsConnect)
            {
                mMaster = null;
                return null;
            }
            // A reconnect can replace the port, so the master follows the current one.
            if (mMaster == null || mMasterPort != Port)
            {
                mMasterPort = Port;
                mMaster = ModbusSerialMaster.CreateRtu(Port);
                mMaster.Transport.ReadTimeout = TIMEOUT;
            }
            return mMaster;
        }
        protected override void BeforeConnect()
        {
            base.BeforeConnect();
            // Equal to the base rate, so this sets the same baud rate again.
            Port.BaudRate = DEFAULT_BAUD;
        }
        /// <summary>
        /// Keyed by slave address, and holds the last successful reading only.
        /// </summary>
        public Dictionary<int, double> Value { get; set; }
        public Dictionary<int, bool> Fault { get; set; }
        public bool GetValue(int addr)
        {
            lock(this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Reads register 0 and divides it by 100, so a raw 1234 is stored as
                        // 12.34.
                        var data = mMaster.ReadHoldingRegisters((byte)addr, 0, 1);
                        Value[addr] = data[0] / 100.0;
                        ret = true;
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                // Fault is kept per address, while IsFault reflects only the latest call.
                Fault[addr] = !ret;
                IsFault = !ret;
                return ret;
            }
        }
        public int QueryAddr()
        {
            lock (this)
            {
                int ret = 0;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Sent to slave address 254 rather than to a given address. It returns 0
                        // when there is no connection or the read fails.
                        var data = mMaster.ReadHoldingRegisters(254, 0x30, 1);
                        ret = data[0];
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                return ret;
            }
        }
        public int QueryAddrOK(int addr)
        {
            lock (this)
            {
                int ret = 0;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Same register as QueryAddr, read from a specific address. A result of 0
                        // also covers failure.
                        var data = mMaster.ReadHoldingRegisters((byte)addr, 0x30, 1);
                        ret = data[0];
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                return ret;
            }
        }
        public bool SetAddr(int addr, int newAddr)
        {
            lock(this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Writes newAddr into register 0x30 of the slave at addr. It returns true
                        // only when no exception was thrown, and IsFault is not touched.
                        mMaster.WriteSingleRegister((byte)addr, 0x30, (ushort)newAddr);
                        ret = true;
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                return ret;
            }
        }


    }
}
