/*
 * Drives device_thread, and in one test low_level_protocol directly, against the simulated
 * Prospector, whose static fields a test sets before connecting and reads afterwards. Start hooks
 * every event to Report, which queues a name and a payload in arrival order. Next takes the oldest
 * report and checks its name, so each test fixes both the reports it expects and their order.
 * Commands are queued through Send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using FTD2XX_NET;
using Xunit;

// Every test talks to the one simulated Prospector behind the FTD2XX_NET stand-in: none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace prospector_collimator_test.Tests
{
    public class DeviceThreadTests : IDisposable
    {
        static readonly TimeSpan wait = TimeSpan.FromSeconds(5);

        readonly BlockingCollection<KeyValuePair<string, object>> reports = new BlockingCollection<KeyValuePair<string, object>>();
        device_thread device;

        public DeviceThreadTests()
        {
            SimulatedProspector.Plugged = true;
        }

        public void Dispose()
        {
            if (device != null) device.Dispose();
            SimulatedProspector.Plugged = true;
        }

        void Report(string name, object msg)
        {
            reports.Add(new KeyValuePair<string, object>(name, msg));
        }

        void Start()
        {
            device = new device_thread();
            device.DeviceConnectionChange += (s, e) => Report("connection", e.connection_message);
            device.GetDeviceState += (s, e) => Report("state", e.msg);
            device.ShutterGetId += (s, e) => Report("id", e.msg);
            device.GetShutterState += (s, e) => Report("shutter", e.msg);
            device.GetShutterTemperatures += (s, e) => Report("temperatures", e.msg);
            device.GetShutterPwm1 += (s, e) => Report("pwm1", e.msg);
            device.GetShutterPwm2 += (s, e) => Report("pwm2", e.msg);
            device.GetShutterTimeout += (s, e) => Report("timeout", e.msg);
            device.GetShutterSn += (s, e) => Report("sn", e.msg);
        }

        void Connect()
        {
            Start();
            Assert.True(Next<bool>("connection"));
        }

        T Next<T>(string name)
        {
            KeyValuePair<string, object> report;
            // A missing report fails the test after five seconds instead of blocking. The cast
            // unboxes, so T must be the exact payload type, for example uint for the PWM and
            // timeout values.
            Assert.True(reports.TryTake(out report, wait), "no report, waited for " + name);
            Assert.Equal(name, report.Key);
            return (T)report.Value;
        }

        void Send(ThreadCommands command, object data = null)
        {
            DeviceThreadCommands cmd = new DeviceThreadCommands();
            cmd.commands = command;
            cmd.data = data;
            device.AddCommand(cmd);
        }

        void DisposeInTime()
        {
            device_thread stopping = device;
            device = null; // a thread that does not end must fail the test, not hang the run
            Assert.True(Task.Run(() => stopping.Dispose()).Wait(wait), "Dispose did not return");
        }

        [Fact]
        public void ConnectionIsReportedLostAndFoundAgain()
        {
            Connect();

            // Unplugging makes calls on the open handle return FT_IO_ERROR, and plugging back in
            // lets the device be found again. Each change must give the next connection report.
            SimulatedProspector.Plugged = false;
            Assert.False(Next<bool>("connection"));

            SimulatedProspector.Plugged = true;
            Assert.True(Next<bool>("connection"));
        }

        [Fact]
        public void WithoutDeviceDisposeEndsTheThread()
        {
            // With no device, GetNumberOfDevices reports zero. The queued command must then give
            // no report at all and must not keep Dispose from returning.
            SimulatedProspector.Plugged = false;
            Start();
            Send(ThreadCommands.dtsGetShutterId);

            DisposeInTime();
            Assert.Empty(reports);
        }

        [Fact]
        public void DeviceStateDecodesBitsOfBothBytes()
        {
            // 0x82 sets bits 1 and 7 of the first byte and 0x09 sets bits 0 and 3 of the second,
            // four bits in all. This matches the four flags set in the expected state.
            SimulatedProspector.StateBits = new byte[] { 0x82, 0x09 };
            Connect();

            Send(ThreadCommands.dtsGetDeviceState);

            TSyvatoDeviceState expected = new TSyvatoDeviceState();
            expected.SampleReady = true;
            expected.CapPutOn = true;
            expected.TemperatureOk = true;
            expected.ShutterReady = true;
            Assert.Equal(expected, Next<TSyvatoDeviceState>("state"));
        }

        [Fact]
        public void ShutterIdAndTemperaturesAreRead()
        {
            // The simulator pads the id with zero bytes to 128. It puts the tube case temperature
            // at offset 2 and the detector case temperature at offset 6 of a 10-byte reply. The
            // negative value checks that the sign survives.
            SimulatedProspector.ShutterId = "JL shutter rev 7";
            SimulatedProspector.TubeCaseTemperature = 21.5f;
            SimulatedProspector.DetectorCaseTemperature = -3.25f;
            Connect();

            Send(ThreadCommands.dtsGetShutterId);
            Send(ThreadCommands.dtsGetShutterTemperatures);

            Assert.Equal("JL shutter rev 7", Next<string>("id"));
            TTemperatures temperatures = Next<TTemperatures>("temperatures");
            Assert.Equal(21.5f, temperatures.TubeCase);
            Assert.Equal(-3.25f, temperatures.DetectorCase);
        }

        [Fact]
        public void ShutterStateFollowsPositionAndPositionByPwm()
        {
            SimulatedProspector.CuvettePresent = true;
            Connect();

            // Position 2 moves the shutter to Pwm2 (2200), so only end stop 2 is on. A PWM of 1100
            // then equals Pwm1, so only end stop 1 is on.
            Send(ThreadCommands.dtsSetShutterPwm1, 1100u);
            Send(ThreadCommands.dtsSetShutterPwm2, 2200u);
            Send(ThreadCommands.dtsSetShuttetPosition, (byte)2);
            Send(ThreadCommands.dtsGetShutterState);
            Send(ThreadCommands.dtsSetShutterPositioByPwm, 1100u);
            Send(ThreadCommands.dtsGetShutterState);

            TShutterStatuses at_position_2 = Next<TShutterStatuses>("shutter");
            Assert.Equal(TShutterWorkState.Ok, at_position_2.WorkState);
            Assert.False(at_position_2.EndStop1);
            Assert.True(at_position_2.EndStop2);
            Assert.True(at_position_2.QuvetePresent);

            TShutterStatuses at_pwm_1 = Next<TShutterStatuses>("shutter");
            Assert.True(at_pwm_1.EndStop1);
            Assert.False(at_pwm_1.EndStop2);
        }

        [Fact]
        public void WrittenSettingsAreReadBackAcrossBothEscapes()
        {
            Connect();

            // The little-endian bytes of each value hold 0xAA or 0x55, which both directions
            // escape as 55 01 and 55 00. The serial number fills its 8-byte field with several 'U'
            // characters, which are 0x55.
            Send(ThreadCommands.dtsSetShutterPwm1, 0x00AA55AAu);
            Send(ThreadCommands.dtsSetShutterPwm2, 0x55AA0155u);
            Send(ThreadCommands.dtsSetShutterTimeout, 0xAA000055u);
            Send(ThreadCommands.dtsSetShutterSn, "U7AU55aU");
            Send(ThreadCommands.dtsGetShutterPwm1);
            Send(ThreadCommands.dtsGetShutterPwm2);
            Send(ThreadCommands.dtsGetShutterTimeout);
            Send(ThreadCommands.dtsGetShutterSn);

            Assert.Equal(0x00AA55AAu, Next<uint>("pwm1"));
            Assert.Equal(0x55AA0155u, Next<uint>("pwm2"));
            Assert.Equal(0xAA000055u, Next<uint>("timeout"));
            Assert.Equal("U7AU55aU", Next<string>("sn"));
        }

        [Fact]
        public void WorkModeReachesTheDevice()
        {
            Connect();

            // Set commands give no report, so this get only waits until the work mode has been
            // written before the field is checked.
            Send(ThreadCommands.dtsSetShutterWorkMode, (byte)3);
            Send(ThreadCommands.dtsGetShutterState);

            Next<TShutterStatuses>("shutter");
            Assert.Equal(3, SimulatedProspector.WorkMode);
        }

        [Fact]
        public void TurnOffSwitchesTheDeviceOffAndEndsTheThread()
        {
            Connect();

            // The simulator unplugs itself once the turn-off answer has been read. The test
            // expects no report, not even a disconnection.
            Send(ThreadCommands.dtsDeviceShutDown);

            DisposeInTime();
            Assert.False(SimulatedProspector.Plugged);
            Assert.Empty(reports);
        }

        [Fact]
        public void CollimatorAndFilterAreSetAndARefusalGivesFalse()
        {
            // The byte that reaches the device is the filter number plus 0x81, here 0x83. Position
            // 3 is refused because the simulator accepts only positions 1 and 2, and
            // SetShutterPosition returns that refusal as false.
            low_level_protocol protocol = new low_level_protocol();
            Assert.True(protocol.SearchDevice());

            Assert.True(protocol.SetCollimator(4));
            Assert.Equal(4, SimulatedProspector.Collimator);
            Assert.True(protocol.SetFilter(2));
            Assert.Equal(2 + 0x81, SimulatedProspector.Filter);
            Assert.False(protocol.SetShutterPosition(3));

            protocol.Dispose();
        }
    }
}
