/*
 * Tests for ZenroRel's RelayModule and SensorModule over serial lines to DeviceSim, with port
 * names taken from environment variables through StandIns. StandIns.SetDevice writes the simulated
 * inputs and sensor readings to the state file before or during a test. Each connected test
 * disconnects in finally, which frees the port for the next test. The last three tests cover
 * failures and imitate mode: a port that does not exist, a line that nobody answers, and a relay
 * with no port at all.
 */
using System.Threading;
using Xunit;
using ZenroRel;

namespace Deodorization.Tests
{
    /// <summary>ZenroRel's drivers against DeviceSim over socat serial lines.</summary>
    public class DriverTests
    {
        /// <summary>
        /// The test fails here if Connect did not succeed, with Error as the message.
        /// </summary>
        static RelayModule ConnectRelay()
        {
            var relay = new RelayModule();
            relay.SetPortName(StandIns.CtrlPort);
            relay.Connect();
            Assert.True(relay.IsConnect, relay.Error);
            return relay;
        }

        static SensorModule ConnectSensors()
        {
            var nh3 = new SensorModule();
            nh3.SetPortName(StandIns.SensorPort);
            nh3.Connect();
            Assert.True(nh3.IsConnect, nh3.Error);
            return nh3;
        }

        [Fact]
        public void RelayChannelsSwitchOnTheBoardAndReadBack()
        {
            var relay = ConnectRelay();
            try
            {
                // Turning every channel off first gives a known start for the checks below.
                Assert.True(relay.CloseAllNum());
                Assert.False(relay.QueryNum(3));

                // GetNumStatus checks the module's own state after the switch, while QueryNum
                // reads the channel back from the board.
                Assert.True(relay.OpenNum(3));
                Assert.True(relay.GetNumStatus(3));
                Assert.True(relay.QueryNum(3));
                // Only the addressed channel changes.
                Assert.False(relay.QueryNum(4));

                Assert.True(relay.CloseNum(3));
                Assert.False(relay.GetNumStatus(3));
                Assert.False(relay.QueryNum(3));

                Assert.True(relay.OpenAllNum());
                Assert.True(relay.GetNumStatus(48));
                // Both the first and the 48th channel read back as on after OpenAllNum.
                Assert.True(relay.QueryNum(1) && relay.QueryNum(48));

                Assert.True(relay.CloseAllNum());
                Assert.False(relay.GetNumStatus(48));
                Assert.False(relay.QueryNum(48));
                Assert.False(relay.IsFault);
                // A full run of commands raises no fault and no timeout.
                Assert.Equal(0, relay.TimeoutError);
            }
            finally
            {
                relay.DisConnect();
            }
        }

        [Fact]
        public void RelayInputsReadFromTheBoard()
        {
            // Inputs are set in the simulator before connecting: input 2 on, input 5 off.
            StandIns.SetDevice(("input2", 1), ("input5", 0));
            var relay = ConnectRelay();
            try
            {
                Assert.True(relay.QueryInput());
                Assert.True(relay.GetInputStatus(2));
                Assert.False(relay.GetInputStatus(5));

                // The readings flip while connected; GetInputStatus shows the new states only
                // after another QueryInput.
                StandIns.SetDevice(("input2", 0), ("input5", 1));
                Assert.True(relay.QueryInput());
                Assert.False(relay.GetInputStatus(2));
                Assert.True(relay.GetInputStatus(5));
            }
            finally
            {
                relay.DisConnect();
            }
        }

        [Fact]
        public void SensorValueIsHundredthsOfTheRegister()
        {
            // Register 734 must read as 7.34.
            StandIns.SetDevice(("sensor2", 734));
            var nh3 = ConnectSensors();
            try
            {
                Assert.True(nh3.GetValue(2));
                Assert.Equal(7.34, nh3.Value[2]);
                Assert.False(nh3.Fault[2]);
            }
            finally
            {
                nh3.DisConnect();
            }
        }

        [Fact]
        public void SensorAddressIsFoundAndMoved()
        {
            // The simulated sensor sits at address 4 with register 1500.
            StandIns.SetDevice(("sensor4", 1500));
            var nh3 = ConnectSensors();
            try
            {
                Assert.Equal(1, nh3.QueryAddr());
                // QueryAddrOK returns the address when a sensor answers there and 0 when none
                // does.
                Assert.Equal(4, nh3.QueryAddrOK(4));

                Assert.True(nh3.SetAddr(4, 9));
                Assert.Equal(9, nh3.QueryAddrOK(9));
                Assert.Equal(0, nh3.QueryAddrOK(4));
                Assert.True(nh3.GetValue(9));
                // The reading moves with the sensor to address 9: 1500 reads as 15.0.
                Assert.Equal(15.0, nh3.Value[9]);

                // Moving the sensor back to 4 leaves the simulator as the later tests expect it.
                Assert.True(nh3.SetAddr(9, 4));
                Assert.Equal(4, nh3.QueryAddrOK(4));
            }
            finally
            {
                nh3.DisConnect();
            }
        }

        [Fact]
        public void MissingPortLeavesTheModuleDisconnected()
        {
            var relay = new RelayModule();
            relay.SetPortName("/tmp/no-such-serial-port");
            // Connect on a path that does not exist does not throw; it counts one connect error
            // and sets Error.
            relay.Connect();
            Assert.False(relay.IsConnect);
            Assert.Equal("无法连接", relay.Error);
            Assert.Equal(1, relay.ConnectError);
            // A command on an unconnected module returns false and sets IsFault.
            Assert.False(relay.OpenNum(1));
            Assert.True(relay.IsFault);
        }

        [Fact]
        public void SilentLineTimesOutAndSetsTheFault()
        {
            using (var line = StandIns.OpenSilentLine())
            {
                var relay = new RelayModule();
                relay.SetPortName(line.Port);
                // The pty opens, so Connect succeeds even though no reply will come.
                relay.Connect();
                Assert.True(relay.IsConnect, relay.Error);
                Assert.False(relay.OpenNum(1));
                Assert.False(relay.GetNumStatus(1));
                // The failed open counts a single timeout and leaves channel 1 reading off.
                Assert.Equal(1, relay.TimeoutError);
                Assert.True(relay.IsFault);

                var nh3 = new SensorModule();
                nh3.SetPortName(line.Port);
                // Both modules use the same port, so the relay is closed before the sensor opens
                // it.
                relay.DisConnect();
                nh3.Connect();
                Assert.False(nh3.GetValue(1));
                Assert.True(nh3.Fault[1]);
                Assert.True(nh3.IsFault);
                nh3.DisConnect();
            }
        }

        [Fact]
        public void ImitateModeSwitchesTheCacheWithoutAPort()
        {
            // In imitate mode there is no port and no Connect call, yet every command succeeds and
            // GetNumStatus follows the switches.
            var relay = new RelayModule { ImitateMode = true };
            Assert.True(relay.OpenNum(5));
            Assert.True(relay.GetNumStatus(5));
            Assert.True(relay.OpenAllNum());
            Assert.True(relay.GetNumStatus(48));
            Assert.True(relay.CloseNum(5));
            Assert.False(relay.GetNumStatus(5));
            Assert.True(relay.CloseAllNum());
            Assert.False(relay.GetNumStatus(48));
            Assert.False(relay.IsFault);
        }
    }
}
