/*
 * Speaks a framed serial protocol to the device over an FTDI USB chip through FTD2XX_NET.
 * SearchDevice opens and configures the chip and keeps the first device that answers the connect
 * command. Every later call goes through execute_command, which purges the chip, sends a frame
 * built by send_data, waits 15 ms and parses the reply with recive_data. Frames start with 170 and
 * carry a size, command, payload and a checksum that makes the bytes after the start sum to zero;
 * 170 and 85 inside the body are escaped. Public getters and setters build shutter subcommand
 * payloads and decode fixed-size replies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FTD2XX_NET;
using System.Diagnostics;
using System.Threading;

namespace prospector_collimator_test
{
    /// <summary>
    /// Calls must not overlap. All of them share one chip handle, and each exchange purges its
    /// buffers, so concurrent calls would mix up replies; device_thread uses it from one thread
    /// only.
    /// </summary>
    class low_level_protocol
    {
        private FTDI chip;
        /// <summary>
        /// Serial number of the device kept by the last successful SearchDevice; until then, the
        /// placeholder text set in the constructor.
        /// </summary>
        private string mPortSerialNumber;

       

        public low_level_protocol()
        {
            chip = new FTDI();
            mPortSerialNumber = "No device";
        }

        private bool disposed = false;

        /// <summary>
        /// Closes the chip on explicit disposal; the flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Close();
                }
                // Индикатор, что объект очищен  
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            // Any exception raised while closing is swallowed, so Dispose does not throw to its
            // caller.
            try
            {
                this.Dispose(true);
            }
            catch (Exception)
            {

            }
        }

        public string PortSerialNumber
        {
            get { return mPortSerialNumber; }
        }


        private void Close()
        {

            if (chip.IsOpen) chip.Close();

        }


        /// <summary>
        /// Enumerates attached FTDI devices and tries each in list order. Returns false when the
        /// count or list query fails or no device is attached.
        /// </summary>
        public bool SearchDevice()
        {
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;
            uint numDevices = 0;

            if (chip.GetNumberOfDevices(ref numDevices) != FTDI.FT_STATUS.FT_OK)
                return false;

            if (numDevices == 0)
                return false;


            ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];

            if (chip.GetDeviceList(ftdiDeviceList) != FTDI.FT_STATUS.FT_OK)
                return false;

            if (ftdiDeviceList == null)
                return false;


            for (UInt32 i = 0; i < numDevices; i++)
            {
                // Closes a handle left open by an earlier candidate or an earlier connection
                // before opening the next one.
                if (chip.IsOpen) chip.Close();

                if (chip.OpenBySerialNumber(ftdiDeviceList[i].SerialNumber) == FTDI.FT_STATUS.FT_OK)
                {

                    // Line settings: 921600 baud, 8 data bits with FTDI's values for one stop bit
                    // and no parity, 50 ms read and write timeouts, and a 2 ms latency timer. Any
                    // failed setting closes the chip.
                    if (chip.SetBaudRate(921600) != FTDI.FT_STATUS.FT_OK)
                    {
                        chip.Close();
                    }

                    if (chip.SetDataCharacteristics(8, 0, 0) != FTDI.FT_STATUS.FT_OK)
                    {
                        chip.Close();
                    }


                    if (chip.SetTimeouts(50,50) != FTDI.FT_STATUS.FT_OK)
                    {
                        chip.Close();
                    }


                    if (chip.SetLatency(2) != FTDI.FT_STATUS.FT_OK)
                    {
                        chip.Close();
                    }


                    // The connect handshake decides. A device that answers with status 0 stays
                    // open and its serial number is recorded; any other is closed and the search
                    // moves on.
                    if (CMD_CONNECT() == true)
                    {
                        mPortSerialNumber = ftdiDeviceList[i].SerialNumber;
                        return true;
                    }

                    chip.Close();
                }
            }

            return false;
        }


        /// <summary>
        /// Sends the connect command with no payload and expects no reply data. Returns true only
        /// when recive_data returns status 0, so both transport errors (-1) and a nonzero device
        /// status count as failure.
        /// </summary>
        private bool CMD_CONNECT()
        {
            int err;

            err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoConnect, 0, null, null);

            if (err != 0) return false;

            return true;
        }


        /// <summary>
        /// Not a cached flag: each read performs a full connect exchange, including the 15 ms wait
        /// in execute_command.
        /// </summary>
        public bool IsConnected
        {
            get { return this.CMD_CONNECT(); }
        }


        /// <summary>
        /// Builds and writes one frame. Unescaped layout: 170, size, command, payload, checksum.
        /// Example with command 5 and no payload: size 3, sum 3+5 = 8, checksum 248, and 3+5+248 =
        /// 256 wraps to 0. Every byte after the start is then escaped, so 170 appears only as the
        /// frame start.
        /// </summary>
        private bool send_data(byte command, byte[] buffer)
        {
            byte[] mas = new byte[512];

            mas[0] = 170;
            // The size counts itself, the command, the payload and the checksum, but not the start
            // byte; it is cast to byte, so a payload over 252 bytes wraps it.
            mas[1] = (byte)(buffer.Length + 3); //size
            mas[2] = command;

            Buffer.BlockCopy(buffer, 0, mas, 3, buffer.Length);


            byte sum = 0;


            for (int i = 1; i < buffer.Length + 3; i++) sum += mas[i];

            // mas is freshly zeroed, so this stores the negation of the sum modulo 256, making all
            // bytes from size through checksum add to 0 modulo 256.
            mas[buffer.Length + 3] -= sum;

            int n = 0;

            int count = buffer.Length + 4;

            byte[] transfer = new byte[1024];

            transfer[n++] = mas[0];

            for (int i = 1; i < count; i++)
            {
                // Escaping: 170 becomes 85,1 and 85 becomes 85,0, so the frame grows by one byte
                // for each such byte. The start byte is copied before the loop and is never
                // escaped.
                switch (mas[i])
                {
                    case 170:

                        transfer[n++] = 85;
                        transfer[n++] = 1;
                        break;

                    case 85:
                        transfer[n++] = 85;
                        transfer[n++] = 0;
                        break;

                    default:
                        transfer[n] = mas[i];
                        n++;
                        break;

                }
            }

            uint size = 0;

            // Fails unless the driver call succeeds and reports that every escaped byte was
            // written.
            if (chip.Write(transfer, n, ref size) != FTDI.FT_STATUS.FT_OK)
                return false;

            if (size != n)
                return false;

            return true;
        }


        const int READ_CMD_BLIND_TIME = 10;

        /// <summary>
        /// Reads length raw bytes and copies them into buffer at offset. Only the driver status
        /// decides success; size is not compared with length.
        /// </summary>
        private bool read_chip(ref byte[] buffer, int offset, UInt32 length)
        {
            uint size = 0;

            byte[] data = new byte[length];

            if (chip.Read(data, length, ref size) != FTDI.FT_STATUS.FT_OK)
                return false;

            Buffer.BlockCopy(data, 0, buffer, offset, (int)length);

            return true;
        }

        /// <summary>
        /// Reads and checks one reply for command. The unescaped reply must be 170, size
        /// (buffer.Length + 4), status, command, buffer.Length payload bytes, then the checksum.
        /// Returns the status byte (0 for success), or -1 on a read, framing, command or checksum
        /// error; buffer holds the payload whenever the frame checks pass.
        /// </summary>
        private int recive_data(byte command, int timeout, ref byte[] buffer)
            {
            
            byte[] data = new byte[1024];
            
            int       bytesToRead = buffer.Length + 5;
            int    bytesReceived = 0;
            byte[] received_data;
            int n;

            // Escaping hides the true raw length, so reading is done in rounds: each 85 in the
            // bytes just read means one more raw byte follows. Example with a 4-byte payload: 9
            // bytes are read; if two of them are 85, 2 more are read; if those hold no 85, the
            // loop stops at 11 raw bytes.
            while (bytesToRead != 0)
            {
                if (read_chip(ref data, bytesReceived, (uint)bytesToRead) == false) return -1;

                n = 0;

                for (int i = bytesReceived; i < bytesReceived + bytesToRead; i++) if (data[i] == 85) n++;

                bytesReceived += bytesToRead;
                bytesToRead = n;
            }

            // check received data
            received_data = new byte[1024];
            n = 0;

            for (int i = 0; i < bytesReceived; i++)
            {

                // Undoes send_data's escaping: 85,0 gives 85 and 85,1 gives 170. An 85 followed by
                // any other byte is dropped along with that byte.
                if (data[i] == 85)
                {
                    i++;
                    switch (data[i])
                    {
                        case 0:
                            received_data[n++] = 85;
                            break;
                        case 1:
                            received_data[n++] = 170;
                            break;
                    }
                }
                else
                    received_data[n++] = data[i];
            }

            // Frame checks, in order: start byte, then a size matching the expected payload
            // length, then the echoed command, then the checksum over every byte after the start,
            // which must total 0 modulo 256.
            if (received_data[0] != 170) return -1;

            if (received_data[1] != (byte)(buffer.Length + 4)) return -1;

            if (received_data[3] != command) return -1;

            byte sum = 0;

            for (int i = 1; i < n; i++) sum += received_data[i];

            if (sum != 0) return -1;


            // Copies exactly buffer.Length bytes, since the size check above fixed
            // received_data[1] at buffer.Length + 4.
            Buffer.BlockCopy(received_data, 4, buffer, 0, (received_data[1] - 4));


            // A nonzero status is logged with the command and status enum names and still
            // returned, so callers see the device's code rather than -1, and the payload has
            // already been copied.
            if(received_data[2]!=0)
                Debug.WriteLine(((TProtocolComandsProspector3)command).ToString() + " " + ((TSyvatoStatus)received_data[2]).ToString());

            return (received_data[2]);
        }


        /// <summary>
        /// The three overloads do the same exchange and differ only in how the reply buffer is
        /// passed. Purge(3) clears the chip's receive and transmit buffers so leftovers cannot be
        /// taken for this reply. The 15 ms sleep gives the device time to answer before reading
        /// starts. The reply buffer's length sets how many payload bytes are expected.
        /// </summary>
        private int execute_command(byte command, int blind_time, byte[] tx_buffer, ref byte[] rx_buffer)
        {
            
            if (tx_buffer == null)
                tx_buffer = new byte[0];

            chip.Purge(3);

            if (!send_data(command, tx_buffer))
                return -1;

            System.Threading.Thread.Sleep(15);           

            return recive_data(command, READ_CMD_BLIND_TIME, ref rx_buffer);
        }



        /// <summary>
        /// The rx array is filled in place, so a caller passing its own array still sees the
        /// payload; null is replaced by an empty array, meaning a reply with no payload is
        /// expected.
        /// </summary>
        private int execute_command(byte command, int blind_time, byte[] tx_buffer, byte[] rx_buffer)
        {
            if (tx_buffer == null)
                tx_buffer = new byte[0];


            if (rx_buffer == null)
                rx_buffer = new byte[0];


            chip.Purge(3);

            if (!send_data(command, tx_buffer))
                return -1;

            System.Threading.Thread.Sleep(15);


            return recive_data(command, READ_CMD_BLIND_TIME, ref rx_buffer);
        }


        /// <summary>
        /// Always expects a reply with no payload.
        /// </summary>
        private int execute_command(byte command, int blind_time, byte[] tx_buffer)
        {
            if (tx_buffer == null)
                tx_buffer = new byte[0];

            byte[] rx_buffer = new byte[0];

            chip.Purge(3);

            if (!send_data(command, tx_buffer))
                return -1;

            System.Threading.Thread.Sleep(15);


            return recive_data(command, READ_CMD_BLIND_TIME, ref rx_buffer);
        }

        /// <summary>
        /// Sends the collimator number as a one-byte payload and expects an empty reply; returns
        /// true only on status 0.
        /// </summary>
        public bool SetCollimator(byte collimator)
        {
            byte[] data = new byte[1];

            data[0] = collimator;

            int err = execute_command((byte)TProtocolComandsProspector3.cmdSyvatoSetCollimator, 0, data);


            if (err != 0) return false;
            return true;
        }


        public bool SetFilter(byte filter)
        {
            byte[] data = new byte[1];
            byte[] rx_data = new byte[1];

            // The position travels as filter + 0x81; filter 2, for example, is sent as 0x83, and
            // the device must echo that same byte for success. The byte cast wraps, so filter 127
            // becomes 0.
            data[0] = (byte)(filter + 0x81);

            int err = execute_command((byte)TProtocolComandsProspector3.cmdSyvatoChangerPosition, 0, data, rx_data);

            if (err != 0) return false;
            if (rx_data[0] != (byte)(filter + 0x81)) return false;

            return true;
        }


        /// <summary>
        /// Reads a 20-byte reply and maps the bits of its first two bytes to flags, lowest bit
        /// first. The flags are assigned even when the exchange fails, from whatever rx_data holds,
        /// so they mean something only when the method returns true.
        /// </summary>
        public  bool GetDeviceState(ref TSyvatoDeviceState state)
        {
            bool Result = true;
            byte[] rx_data = new byte[20];

            if (execute_command((byte)TProtocolComandsProspector3.cmdSyvatoGetDeviceState, 0, null, ref rx_data) != 0) Result = false;

            if ((rx_data[0] & 0x01) == 0x01) state.ShutdownInProgress = true; else state.ShutdownInProgress = false;
            if ((rx_data[0] & 0x02) == 0x02) state.SampleReady = true; else state.SampleReady = false;
            if ((rx_data[0] & 0x04) == 0x04) state.FilterReady = true; else state.FilterReady = false;
            if ((rx_data[0] & 0x08) == 0x08) state.TubePowered = true; else state.TubePowered = false;
            if ((rx_data[0] & 0x10) == 0x10) state.TubeReady = true; else state.TubeReady = false;
            if ((rx_data[0] & 0x20) == 0x20) state.ObjectDetected = true; else state.ObjectDetected = false;
            if ((rx_data[0] & 0x40) == 0x40) state.TriggerDepressed = true; else state.TriggerDepressed = false;
            if ((rx_data[0] & 0x80) == 0x80) state.CapPutOn = true; else state.CapPutOn = false;

            if ((rx_data[1] & 0x01) == 0x01) state.TemperatureOk = true; else state.TemperatureOk = false;
            if ((rx_data[1] & 0x02) == 0x02) state.Collimatorready = true; else state.Collimatorready = false;
            if ((rx_data[1] & 0x04) == 0x04) state.PoweredByBackupBattery = true; else state.PoweredByBackupBattery = false;
            if ((rx_data[1] & 0x08) == 0x08) state.ShutterReady = true; else state.ShutterReady = false;


            return Result;
        }



        /// <summary>
        /// Turns a NUL-padded ASCII field into a string: everything from the first NUL on is
        /// removed, and bytes above 127 come out as '?'.
        /// </summary>
        public static string DecodeString(byte[] data)
        {
            string s = Encoding.ASCII.GetString(data);

            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == 0)
                {
                    s = s.Remove(i, s.Length - i);
                    break;
                }
            }

            while (s.Length > 0)
                if (s[s.Length - 1] == 0) s = s.Remove(s.Length - 1, 1);
                else break;

            return s;
        }


        /// <summary>
        /// The shutter reads share one pattern: a one-byte subcommand payload on the shutter get
        /// command, and a reply whose length must match the rx array exactly; here the id field is
        /// 128 ASCII bytes.
        /// </summary>
        public bool GetShutterId(ref string id)
        {

            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_GET_ID };
            byte[] rx = new byte[128];

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;

            id = DecodeString(rx);

            return true;
        }


        /// <summary>
        /// The result is discarded, so the caller cannot tell whether the device accepted the
        /// power-off.
        /// </summary>
        public void DeviceShutDown()
        {
            this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoTurnOFF, 0, null, null);            
        }

        public bool GetShutterTemperatures(ref TTemperatures temperatures)
        {
            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_READ_TEMPERATURE };
            byte[] rx = new byte[10];

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;

            // The 10-byte reply holds two floats in host byte order at offsets 2 and 6; bytes 0
            // and 1 are not read.
            temperatures.DetectorCase = BitConverter.ToSingle(rx, 6);
            temperatures.TubeCase = BitConverter.ToSingle(rx, 2);

            return true;
        }


        public bool GetShutterStatus(ref TShutterStatuses statuses)
        {
            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_GET_STATUS };
            byte[] rx = new byte[4];

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;
                              
            // Four status bytes: the work state as an enum value, then two end-stop flags and a
            // presence flag, each true for any nonzero byte.
            statuses.WorkState = (TShutterWorkState)rx[0];
            statuses.EndStop1 = Convert.ToBoolean(rx[1]);
            statuses.EndStop2 = Convert.ToBoolean(rx[2]);
            statuses.QuvetePresent = Convert.ToBoolean(rx[3]);

            return true;
        }



        public bool GetShutterPos1PwmData(ref uint data)
        {
            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_READ_POS1_PWM_DATA };
            byte[] rx = new byte[4];


            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;

            // The 4-byte reply is read as a uint in host byte order.
            data = BitConverter.ToUInt32(rx, 0);
            
            return true;
        }

        public bool GetShutterPos2PwmData(ref uint data)
        {
            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_READ_POS2_PWM_DATA };
            byte[] rx = new byte[4];


            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;

            data = BitConverter.ToUInt32(rx, 0);
            
            return true;
        }


        public bool GetShutterTimeoutData(ref uint data)
        {
            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_READ_TIMEOUT_DATA };
            byte[] rx = new byte[4];


            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;

            data = BitConverter.ToUInt32(rx, 0);
            
            return true;
        }


        public bool GetShutterSerialNumber(ref string sn)
        {
            byte[] tx = new byte[1] { (byte)TSHUTTER_SUBCOMMANDS.SC_READ_SN_DATA };
            // The serial number field is 8 bytes, decoded up to its first NUL.
            byte[] rx = new byte[8];


            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterGetCommand, 0, tx, ref rx);

            if (err != 0) return false;

            sn = DecodeString(rx);
            
            return true;
        }


        /// <summary>
        /// Shutter writes always send a 10-byte payload: the subcommand at index 0, the value from
        /// index 1, and the remaining bytes zero.
        /// </summary>
        public bool SetShutterWorkMode(byte mode)
        {
            byte[] data = new byte[10];

            data[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_SET_WORK_MODE;
            data[1] = mode;

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, data, null);

            if (err != 0) return false;
            
            return true;
        }


         public bool SetShutterPosition(byte pos)
        {
            byte[] data = new byte[10];

            data[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_SET_POSITION;
            data[1] = pos;

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, data, null);


            if (err != 0) return false;

            return true;
        }


        public bool SetShutterPositionByPwm(uint pwm)
        {
            byte[] data = new byte[10];

            data[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_POSITION_BY_PWM;

            // The uint goes into bytes 1 to 4 in host byte order, the same order the getters use
            // to decode their replies.
            byte[] d = BitConverter.GetBytes(pwm);

            Buffer.BlockCopy(d, 0, data, 1, 4);

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, data, null);

            if (err != 0) return false;

            return true;
        }


        public bool SetShutterWritePos1PwmData(uint pwm)
        {
            byte[] data = new byte[10];

            data[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_WRITE_POS1_PWM_DATA;

            byte[] d = BitConverter.GetBytes(pwm);

            Buffer.BlockCopy(d, 0, data, 1, 4);

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, data, null);


            if (err != 0) return false;

            return true;
        }


        public bool SetShutterWritePos2PwmData(uint pwm)
        {
            byte[] data = new byte[10];

            data[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_WRITE_POS2_PWM_DATA;

            byte[] d = BitConverter.GetBytes(pwm);

            Buffer.BlockCopy(d, 0, data, 1, 4);

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, data, null);


            if (err != 0) return false;

            return true;
        }


        public bool SetShutterWriteTimeoutData(uint data)
        {
            byte[] d = new byte[10];

            d[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_WRITE_TIMEOUT_DATA;
            
            byte[] tmp = BitConverter.GetBytes(data);

            Buffer.BlockCopy(tmp, 0, d, 1, 4);

            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, d, null);


            if (err != 0) return false;

            return true;
        }


        public bool SetShutterWriteSn(string sn)
        {
            byte[] data = new byte[10];

            data[0] = (byte)TSHUTTER_SUBCOMMANDS.SC_WRITE_SN_DATA;
            
            // The ASCII bytes of sn are copied from index 1, which leaves room for 9 characters. A
            // longer string makes BlockCopy throw ArgumentException, and the bytes after the text
            // stay zero.
            byte[] s = System.Text.Encoding.ASCII.GetBytes(sn);

            Buffer.BlockCopy(s, 0, data, 1, s.Length);


            int err = this.execute_command((byte)TProtocolComandsProspector3.cmdSyvatoJLShutterSetCommand, 0, data, null);

            if (err != 0) return false;

            return true;
        }
    }
}
