/*
 * Drives a relay board over Modbus RTU on the serial port inherited from Com, with one holding
 * register per output channel. Every operation takes a lock on the instance, gets a master bound
 * to the current port from GetMaster, and sends a request. Successful writes are mirrored into
 * mNumStatus, and failures are counted in TimeoutError. When there is no connection and
 * ImitateMode is set, writes only update the cache. GetNumStatus and GetInputStatus answer from
 * the caches alone and never from the device.
 */
using System;
using System.Collections.Generic;
using Modbus.Device;
using Modbus.IO;

namespace ZenroRel
{
    /// <summary>
    /// 转换开关
    /// </summary>
    public class RelayModule : Com
    {
        /// <summary>
        /// Replaces the base class's baud rate in BeforeConnect.
        /// </summary>
        public const int DEFAULT_BAUD = 38400;
        /// <summary>
        /// Modbus read timeout in milliseconds. Writes keep the port's own write timeout.
        /// </summary>
        public const int TIMEOUT = 500;
        /// <summary>
        /// Slave address used by every request in this class.
        /// </summary>
        public const int ADDR = 1;
        /// <summary>
        /// Channels are numbered 1 to NUM, and OpenAllNum marks all of them on.
        /// </summary>
        public const int NUM = 48;
        /// <summary>
        /// The number of input channels that QueryInput reads.
        /// </summary>
        public const ushort INPUT = 8;

        /// <summary>
        /// Cached together with the port it was created on (mMasterPort), so it is rebuilt only
        /// when Connect has swapped the port.
        /// </summary>
        IModbusSerialMaster mMaster;
        System.IO.Ports.SerialPort mMasterPort;
        IModbusSerialMaster GetMaster()
        {
            // A null result sends callers to their ImitateMode branch or straight to failure.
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
            Port.BaudRate = DEFAULT_BAUD;
        }

        /// <summary>
        /// Last commanded state per channel, not read back from the device. A missing key reads as
        /// off.
        /// </summary>
        Dictionary<int, bool> mNumStatus = new Dictionary<int, bool>();

        /// <summary>
        /// 查询数字开关的状态
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public bool GetNumStatus(int num)
            => mNumStatus.ContainsKey(num)
            && mNumStatus[num];

        /// <summary>
        /// Filled only by QueryInput, with keys 1 to INPUT.
        /// </summary>
        Dictionary<int, bool> mInputStatus = new Dictionary<int, bool>();
        /// <summary>
        /// 获取输入开关状态
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public bool GetInputStatus(int num)
            => mInputStatus.ContainsKey(num)
            && mInputStatus[num];
        /// <summary>
        /// 开关某一路
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public bool OpenNum(int num)
        {
            // Serializes Modbus transactions so that requests from different threads don't
            // interleave on one port. It also guards the dictionaries.
            lock (this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Channel num maps to register num - 1, so channel 1 is register 0.
                        // Writing 1 switches the channel on, and the cache changes only after the
                        // write returns.
                        mMaster.WriteSingleRegister(ADDR, (ushort)(num - 1), 1);
                        mNumStatus[num] = true;
                        ret = true;
                    }
                    catch (Exception)
                    {
                        // Every exception counts here. The cache is left as it was, and the method
                        // returns false.
                        TimeoutError++;
                    }
                }
                else if (ImitateMode)
                {
                    // Without a connection, imitate mode records the state as if the write had
                    // succeeded.
                    mNumStatus[num] = true;
                    ret = true;
                }

                // Reflects only the most recent operation.
                IsFault = !ret;
                return ret;
            }
        }
        /// <summary>
        /// 关闭一路
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public bool CloseNum(int num)
        {
            lock (this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        mMaster.WriteSingleRegister(ADDR, (ushort)(num - 1), 0);
                        mNumStatus[num] = false;
                        ret = true;
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                else if (ImitateMode)
                {
                    mNumStatus[num] = false;
                    ret = true;
                }

                IsFault = !ret;
                return ret;
            }
        }
        /// <summary>
        /// 关闭所有的通道
        /// </summary>
        /// <returns></returns>
        public bool CloseAllNum()
        {
            lock (this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        // One write of 0 to register 0x34 covers every channel. On success the
                        // cache is emptied, which reads as all channels off.
                        mMaster.WriteSingleRegister(ADDR, 0x34, 0);
                        mNumStatus.Clear();
                        ret = true;
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                else if (ImitateMode)
                {
                    mNumStatus.Clear();
                    ret = true;
                }

                IsFault = !ret;
                return ret;
            }
        }
        /// <summary>
        /// 开关所有的通道
        /// </summary>
        /// <returns></returns>
        public bool OpenAllNum()
        {
            lock (this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        mMaster.WriteSingleRegister(ADDR, 0x34, 1);
                        // Marks keys 1 to NUM, so 48 channels after one write of 1 to register
                        // 0x34.
                        for (int i = 0; i < NUM; i++)
                        {
                            mNumStatus[i + 1] = true;
                        }
                        ret = true;
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                else if (ImitateMode)
                {
                    for (int i = 0; i < NUM; i++)
                    {
                        mNumStatus[i + 1] = true;
                    }
                    ret = true;
                }

                IsFault = !ret;
                return ret;
            }
        }

        /// <summary>
        /// 查询单个寄存器状态
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public bool QueryNum(int num)
        {
            lock (this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Reads the channel's register and returns true only when it equals
                        // exactly 1. Unlike the write methods, this leaves mNumStatus and IsFault
                        // as they are.
                        var data = mMaster.ReadHoldingRegisters(ADDR, (ushort)(num - 1), 1);

                        if (data[0] == 1)
                        {
                            ret = true;
                        }
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }
                // False here means off, not connected, or a failed read, and these cases can't be
                // told apart.
                return ret;
            }
        }
        /// <summary>
        /// 查询输入寄存器
        /// </summary>
        /// <returns></returns>
        public bool QueryInput()
        {
            lock (this)
            {
                bool ret = false;
                if (GetMaster() != null)
                {
                    try
                    {
                        // Reads INPUT registers starting at 0, and register i becomes input i + 1.
                        // For example, data[0] == 1 marks input 1 as on, and any other value marks
                        // it off.
                        var data = mMaster.ReadInputRegisters(ADDR, 0, INPUT);

                        for (int i = 0; i < INPUT; i++)
                        {
                            mInputStatus[i + 1] = data[i] == 1;
                        }
                        ret = true;
                    }
                    catch (Exception)
                    {
                        TimeoutError++;
                    }
                }

                IsFault = !ret;
                return ret;
            }
        }

    }
}
