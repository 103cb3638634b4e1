// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET.dll, class FTDI), which needs FTDI's native
// driver and a Prospector on USB. It holds only the members that low_level_protocol calls and
// talks to one SimulatedProspector instead of a chip. On a bench with FTDI's driver, FTDI's own
// FTD2XX_NET.dll replaces this project.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        private bool open = false;

        // what the device has answered and the program has not read yet
        private readonly List<byte> answer = new List<byte>();

        public bool IsOpen
        {
            get { return open; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = SimulatedProspector.Plugged ? 1u : 0u;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (!SimulatedProspector.Plugged || devicelist.Length == 0) return FT_STATUS.FT_DEVICE_NOT_FOUND;

            devicelist[0] = new FT_DEVICE_INFO_NODE();
            devicelist[0].SerialNumber = SimulatedProspector.UsbSerialNumber;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (!SimulatedProspector.Plugged || serialnumber != SimulatedProspector.UsbSerialNumber) return FT_STATUS.FT_DEVICE_NOT_FOUND;

            open = true;
            answer.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            open = false;
            answer.Clear();
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS LinkStatus()
        {
            if (!open) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (!SimulatedProspector.Plugged) return FT_STATUS.FT_IO_ERROR;
            return FT_STATUS.FT_OK;
        }

        // The link settings change nothing on a simulated device: they only need an open chip.
        public FT_STATUS SetBaudRate(uint baudrate)
        {
            return LinkStatus();
        }

        public FT_STATUS SetDataCharacteristics(byte databits, byte stopbits, byte parity)
        {
            return LinkStatus();
        }

        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout)
        {
            return LinkStatus();
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return LinkStatus();
        }

        // mask bit 0 drops what was received, bit 1 what waits to be sent (nothing waits here)
        public FT_STATUS Purge(uint purgemask)
        {
            if ((purgemask & 1) != 0) answer.Clear();
            return LinkStatus();
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS status = LinkStatus();
            if (status != FT_STATUS.FT_OK) return status;

            byte[] frame = new byte[numBytesToWrite];
            Array.Copy(dataBuffer, frame, numBytesToWrite);
            answer.AddRange(SimulatedProspector.Answer(frame));
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            FT_STATUS status = LinkStatus();
            if (status != FT_STATUS.FT_OK) return status;

            // This gives at once whatever the simulated device has answered, which may be fewer
            // bytes than asked. FTDI's Read waits up to the read timeout set by SetTimeouts for
            // the full count.
            int n = Math.Min((int)numBytesToRead, answer.Count);
            answer.CopyTo(0, dataBuffer, 0, n);
            answer.RemoveRange(0, n);
            numBytesRead = (uint)n;

            if (answer.Count == 0 && SimulatedProspector.TurningOff)
            {
                SimulatedProspector.TurningOff = false;
                SimulatedProspector.Plugged = false;
            }
            return FT_STATUS.FT_OK;
        }
    }
}
