/*
 * Wraps one serial port so that device classes can connect, reconnect and disconnect it without
 * exceptions escaping. Connect keeps a port that is already open under the configured name.
 * Otherwise it closes the old port, builds a new SerialPort, lets a subclass adjust it in
 * BeforeConnect, applies the name and timeouts, and opens it. Failures are counted in ConnectError
 * and reported through Error. Subclasses reach the port through Port and raise Log through
 * SendLog.
 */
using System;
using System.IO.Ports;

namespace ZenroRel
{
    public class Com
    {
        SerialPort mPort;
        string mPortName;
        protected SerialPort Port { get => mPort; }
        public void SetPortName(string portName)
        {
            mPortName = portName;
        }
        /// <summary>
        /// Applied to both the read and write timeouts of every newly created port, in
        /// milliseconds.
        /// </summary>
        const int PORT_TIMEOUT = 1000;
        const int BAUD_RATE = 9600;
        /// <summary>
        /// Runs on a fresh, unopened port before the name and timeouts are set. Overrides call base
        /// first and then set their own baud rate, so the override's value wins.
        /// </summary>
        protected virtual void BeforeConnect()
        {
            mPort.Parity = Parity.None;
            mPort.BaudRate = BAUD_RATE;
        }
        public string Error { get; set; }
        public int ConnectError { get; set; }
        public int TimeoutError { get; set; }
        public bool ImitateMode { get; set; }
        public void Connect()
        {
            try
            {
                // A name changed through SetPortName takes effect here by forcing a rebuild. An
                // open port with the same name is reused, and Error is left untouched.
                if (mPort == null 
                    || mPort.PortName != mPortName
                    || !mPort.IsOpen)
                {
                    // Releases the old port before a new instance opens a port that may have the
                    // same name.
                    DisConnect();
                    mPort = new SerialPort();
                    BeforeConnect();
                    mPort.PortName = mPortName;
                    mPort.ReadTimeout = PORT_TIMEOUT;
                    mPort.WriteTimeout = PORT_TIMEOUT;
                    mPort.Open();
                    Error = null;
                }
            }
            catch (Exception)
            {
                // Any exception from the setters or from Open is swallowed, so callers must check
                // IsConnect or Error.
                ConnectError++;
                Error = "无法连接";
            }
        }
        public void DisConnect()
        {
            // The SerialPort object is kept after closing, so IsConnect turns false and the next
            // Connect rebuilds it.
            if (mPort != null
                && mPort.IsOpen)
            {
                mPort.Close();
            }
        }

        /// <summary>
        /// 串口是否连接
        /// </summary>
        /// <returns></returns>
        public bool IsConnect => mPort != null && mPort.IsOpen;

        public event Action<string> Log;
        protected void SendLog(string log)
        {
            Log?.Invoke(log);
        }
        /// <summary>
        /// 调试模式
        /// </summary>
        public bool IsDebug { get; set; }

        /// <summary>
        /// 故障
        /// </summary>
        public bool IsFault { get; set; }
    }
}
