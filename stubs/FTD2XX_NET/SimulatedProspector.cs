// Stand-in for the device: one simulated Prospector behind every FTDI object of this stand-in.
// It decodes each frame as low_level_protocol.send_data builds it (0xAA, length, command, data,
// checksum; 0xAA and 0x55 escaped as 55 01 and 55 00) and answers as recive_data reads it
// (0xAA, length, status, command, data, checksum, escaped the same way). Its public fields are
// the device's state, with plain defaults that a test may set. FTDI_NO_DEVICE=1 starts it unplugged.
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
    public static class SimulatedProspector
    {
        public const string UsbSerialNumber = "PROSPECTOR1";

        const byte STATUS_OK = 0;
        const byte STATUS_REFUSED = 1;

        public static volatile bool Plugged = Environment.GetEnvironmentVariable("FTDI_NO_DEVICE") != "1";

        // set by the turn-off command: the device is gone once its answer has been read
        internal static volatile bool TurningOff = false;

        public static byte[] StateBits = new byte[2];
        public static string ShutterId = "JL shutter";
        public static float TubeCaseTemperature = 25.5f;
        public static float DetectorCaseTemperature = 31.25f;
        public static bool CuvettePresent = false;

        public static byte WorkMode = 0;
        public static uint Pwm1 = 1000;
        public static uint Pwm2 = 2000;
        public static uint CurrentPwm = 1000;
        public static uint Timeout = 500;
        public static string SerialNumber = "";
        public static byte Collimator = 0;
        public static byte Filter = 0;

        // Takes one written frame and gives back the escaped answer; a broken frame gets none.
        internal static byte[] Answer(byte[] frame)
        {
            List<byte> raw = new List<byte>();

            if (frame.Length == 0 || frame[0] != 0xAA) return new byte[0];

            for (int i = 1; i < frame.Length; i++)
            {
                if (frame[i] == 0x55 && i + 1 < frame.Length) raw.Add(frame[++i] == 1 ? (byte)0xAA : (byte)0x55);
                else raw.Add(frame[i]);
            }

            byte sum = 0;
            foreach (byte b in raw) sum += b;

            if (raw.Count < 3 || raw[0] != raw.Count || sum != 0) return new byte[0];

            byte command = raw[1];
            byte[] data = raw.GetRange(2, raw.Count - 3).ToArray();
            byte[] reply = new byte[0];
            byte status = STATUS_OK;

            switch (command)
            {
                case 0xA5: // connect
                    break;

                case 0x1A: // device state
                    reply = new byte[20];
                    Array.Copy(StateBits, reply, 2);
                    break;

                case 0x60: // set collimator
                    Collimator = data[0];
                    break;

                case 0x0A: // filter changer: the filter byte is echoed
                    Filter = data[0];
                    reply = new byte[] { data[0] };
                    break;

                case 0x64: // turn off
                    TurningOff = true;
                    break;

                case 0x65: // JL shutter set
                    status = ShutterSet(data);
                    break;

                case 0x66: // JL shutter get
                    reply = ShutterGet(data[0]);
                    if (reply == null)
                    {
                        reply = new byte[0];
                        status = STATUS_REFUSED;
                    }
                    break;

                default:
                    status = STATUS_REFUSED;
                    break;
            }

            return Frame(status, command, reply);
        }

        static byte ShutterSet(byte[] data)
        {
            uint value = BitConverter.ToUInt32(data, 1);

            switch (data[0])
            {
                case 0: // position 1 or 2
                    if (data[1] == 1) CurrentPwm = Pwm1;
                    else if (data[1] == 2) CurrentPwm = Pwm2;
                    else return STATUS_REFUSED;
                    break;
                case 1:
                    WorkMode = data[1];
                    break;
                case 2: // position by PWM
                    CurrentPwm = value;
                    break;
                case 3:
                    Pwm1 = value;
                    break;
                case 4:
                    Pwm2 = value;
                    break;
                case 5:
                    Timeout = value;
                    break;
                case 6: // the shutter keeps 8 characters
                    SerialNumber = Encoding.ASCII.GetString(data, 1, 8).TrimEnd('\0');
                    break;
                default:
                    return STATUS_REFUSED;
            }
            return STATUS_OK;
        }

        static byte[] ShutterGet(byte subcommand)
        {
            byte[] reply;

            switch (subcommand)
            {
                case 9: // id
                    reply = new byte[128];
                    Encoding.ASCII.GetBytes(ShutterId, 0, ShutterId.Length, reply, 0);
                    return reply;
                case 10: // work state, end stop 1, end stop 2, cuvette
                    return new byte[] { 0, (byte)(CurrentPwm == Pwm1 ? 1 : 0), (byte)(CurrentPwm == Pwm2 ? 1 : 0), (byte)(CuvettePresent ? 1 : 0) };
                case 11:
                    return BitConverter.GetBytes(Pwm1);
                case 12:
                    return BitConverter.GetBytes(Pwm2);
                case 13:
                    return BitConverter.GetBytes(Timeout);
                case 14: // serial number
                    reply = new byte[8];
                    Encoding.ASCII.GetBytes(SerialNumber, 0, SerialNumber.Length, reply, 0);
                    return reply;
                case 16: // temperatures: tube case at offset 2, detector case at offset 6
                    reply = new byte[10];
                    BitConverter.GetBytes(TubeCaseTemperature).CopyTo(reply, 2);
                    BitConverter.GetBytes(DetectorCaseTemperature).CopyTo(reply, 6);
                    return reply;
            }
            return null;
        }

        static byte[] Frame(byte status, byte command, byte[] data)
        {
            List<byte> raw = new List<byte>();
            raw.Add((byte)(data.Length + 4));
            raw.Add(status);
            raw.Add(command);
            raw.AddRange(data);

            byte sum = 0;
            foreach (byte b in raw) sum += b;
            raw.Add((byte)-sum);

            List<byte> escaped = new List<byte>();
            escaped.Add(0xAA);
            foreach (byte b in raw)
            {
                if (b == 0xAA) escaped.AddRange(new byte[] { 0x55, 1 });
                else if (b == 0x55) escaped.AddRange(new byte[] { 0x55, 0 });
                else escaped.Add(b);
            }
            return escaped.ToArray();
        }
    }
}
