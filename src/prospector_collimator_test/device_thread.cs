/*
 * Runs all device I/O on one background thread. Callers queue DeviceThreadCommands from any
 * thread, and the worker loop first searches for a device. Once connected, each pass confirms the
 * link, takes at most one queued command, runs the matching low_level_protocol call and reports
 * any read result through an event. Events are raised on the worker thread, so subscribers that
 * touch UI must marshal back themselves. The queue is the only state shared with callers and is
 * guarded by locking on it; connection state and reply holders belong to the worker alone. Dispose
 * queues dtsAbort and waits for the thread to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace prospector_collimator_test
{
    /// <summary>
    /// Carries the new link state: true after a device is found, false when a connected device
    /// stops answering.
    /// </summary>
    public class OnDeviceConnectionChangeArgs : EventArgs
    {
        public bool connection_message { get; set; }
    }

    public class OnShutterGetIdArgs : EventArgs
    {
        public string msg { get; set; }
    }

    public class OnGetDeviceStateArgs : EventArgs
    {
        public TSyvatoDeviceState msg { get; set; }
    }

    public class OnGetShutterStateArgs : EventArgs
    {
        public TShutterStatuses msg { get; set; }
    }    

    public class OnGetShutterUint32Args : EventArgs
    {
        public uint msg { get; set; }
    }

    public class OnGetShutterStringArgs : EventArgs
    {
        public string msg { get; set; }
    }

    public class OnGetShutterTemperaturesArgs : EventArgs
    {
        public TTemperatures msg { get; set; }
    }

    /// <summary>
    /// One queued request: commands picks the action, and data holds the argument for set commands.
    /// That argument must be boxed as the exact type the worker casts it back to: uint for PWM and
    /// timeout values, byte for work mode and position, string for the serial number.
    /// </summary>
    public struct DeviceThreadCommands
    {
        public ThreadCommands commands { get; set; }    
        public Object data { get; set; }    
    }


    /// <summary>
    /// Owns the protocol object and the worker thread; protocol is used only from that thread, so
    /// device exchanges never overlap.
    /// </summary>
    class device_thread
    {
        private Thread m_thread;
        private Thread m_one_ms_thread;
        
        
        private low_level_protocol protocol;

        /// <summary>
        /// FIFO of pending requests; AddCommand and the worker lock on this queue instance when
        /// they enqueue or dequeue.
        /// </summary>
        Queue<DeviceThreadCommands> thread_commans = new Queue<DeviceThreadCommands>();

        /// <summary>
        /// Written only by the worker thread; false sends the loop into device search on its next
        /// pass.
        /// </summary>
        bool device_connected=false;
      
     

        /// <summary>
        /// The worker starts at once, so device search begins before any handler can be attached,
        /// and handlers attached later miss events already raised.
        /// </summary>
        public device_thread()
        {
            protocol = new low_level_protocol();

            m_thread = new Thread(this.BaseTask);
            m_thread.Start();
        }

      
        private bool disposed = false;

        /// <summary>
        /// Aborting goes through the queue. On a connected device the worker first finishes
        /// commands queued earlier and only then sees dtsAbort; with no device, the search branch
        /// scans the queue for dtsAbort directly. Join blocks the caller until the loop exits, and
        /// a second call does nothing because disposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    DeviceThreadCommands cmd = new DeviceThreadCommands();
                    cmd.commands = ThreadCommands.dtsAbort;
                    this.AddCommand(cmd);                    
                    m_thread.Join();                   
                }
                // Индикатор, что объект очищен  
                this.disposed = true;
            }
        }  

        public void Dispose()
        {
            this.Dispose(true);
        }


        /// <summary>
        /// Can be called from any thread. The command runs later on the worker in arrival order,
        /// and only while a device is connected; dtsAbort is the exception and is also seen during
        /// search.
        /// </summary>
        public void AddCommand(DeviceThreadCommands cmd)
        {
            lock (thread_commans)
            {
                this.thread_commans.Enqueue(cmd);
            }
        }


        public event EventHandler<OnDeviceConnectionChangeArgs> DeviceConnectionChange;
        protected void OnDeviceConnectionChange(object sender, bool val)
        {
            OnDeviceConnectionChangeArgs e = new OnDeviceConnectionChangeArgs();
            
            // The delegate is copied to a local before the null test, so an unsubscribe on another
            // thread between test and call cannot leave a null to invoke; the other raisers below
            // follow the same pattern.
            EventHandler<OnDeviceConnectionChangeArgs> handler = DeviceConnectionChange;
            if (handler != null)
            {
                e.connection_message = val;
                handler(sender, e);
            }
        }

        public event EventHandler<OnShutterGetIdArgs> ShutterGetId;
        protected void OnShutterGetId(object sender, string msg)
        {
            OnShutterGetIdArgs e = new OnShutterGetIdArgs();

            EventHandler<OnShutterGetIdArgs> handler = ShutterGetId;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetDeviceStateArgs> GetDeviceState;
        protected void OnGetDeviceState(object sender, TSyvatoDeviceState msg)
        {
            OnGetDeviceStateArgs e = new OnGetDeviceStateArgs();

            EventHandler<OnGetDeviceStateArgs> handler = GetDeviceState;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetShutterStateArgs> GetShutterState;
        protected void OnGetShutterState(object sender, TShutterStatuses msg)
        {
            OnGetShutterStateArgs e = new OnGetShutterStateArgs();

            EventHandler<OnGetShutterStateArgs> handler = GetShutterState;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetShutterUint32Args> GetShutterTimeout;
        protected void OnGetShutterTimeout(object sender, uint msg)
        {
            OnGetShutterUint32Args e = new OnGetShutterUint32Args();

            EventHandler<OnGetShutterUint32Args> handler = GetShutterTimeout;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetShutterUint32Args> GetShutterPwm1;
        protected void OnGetShutterPwm1(object sender, uint msg)
        {
            OnGetShutterUint32Args e = new OnGetShutterUint32Args();

            EventHandler<OnGetShutterUint32Args> handler = GetShutterPwm1;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetShutterUint32Args> GetShutterPwm2;
        protected void OnGetShutterPwm2(object sender, uint msg)
        {
            OnGetShutterUint32Args e = new OnGetShutterUint32Args();

            EventHandler<OnGetShutterUint32Args> handler = GetShutterPwm2;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetShutterStringArgs> GetShutterSn;
        protected void OnGetShutterSn(object sender, string msg)
        {
            OnGetShutterStringArgs e = new OnGetShutterStringArgs();

            EventHandler<OnGetShutterStringArgs> handler = GetShutterSn;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

        public event EventHandler<OnGetShutterTemperaturesArgs> GetShutterTemperatures;
        protected void OnGetShutterTemperatures(object sender, TTemperatures msg)
        {
            OnGetShutterTemperaturesArgs e = new OnGetShutterTemperaturesArgs();

            EventHandler<OnGetShutterTemperaturesArgs> handler = GetShutterTemperatures;
            if (handler != null)
            {
                e.msg = msg;
                handler(sender, e);
            }
        }

       
        /// <summary>
        /// Worker loop. Each pass either tries to find a device or, once connected, re-checks the
        /// link and handles one command, then sleeps 1 ms. It exits only when dtsAbort is seen, in
        /// either branch, or after dtsDeviceShutDown.
        /// </summary>
        private void BaseTask()
        {
            DeviceThreadCommands cmd;
                     
            string str = "";
            bool abort = false;
            // Reply holders reused for every command of their kind; after a successful read each
            // event is given the holder's current value.
            TSyvatoDeviceState device_state = new TSyvatoDeviceState();
            TShutterStatuses shatters_statuses = new TShutterStatuses();
            TTemperatures shutter_temperatures=new TTemperatures();

            uint param32 = 0;

            for (; ;)
            {
                if (device_connected == false)
                {
                    // On success the link state is taken from IsConnected, which repeats the
                    // handshake, and handlers are told true.
                    if (protocol.SearchDevice()) 
                    { 
                        device_connected = protocol.IsConnected;
                        OnDeviceConnectionChange(this, true);
                    }
                    else lock (thread_commans) if (thread_commans.Any(c => c.commands == ThreadCommands.dtsAbort)) break; // без устройства dtsAbort тоже останавливает поток.

                    continue; // сразу обрабатывем, потому не спим.
                }
                else // подключились
                {
                    // IsConnected sends a connect command, so every connected pass costs a full
                    // request and reply before any queued command is handled.
                    device_connected = protocol.IsConnected;

                    if (device_connected == false) // действительно не подключились
                    {
                        // After the loss is reported, the next pass returns to device search;
                        // queued commands stay in the queue until a device is found again.
                        OnDeviceConnectionChange(this, false);
                        continue; // обрабатываем сразу.
                    }


                    // At most one command is taken per pass, so a burst of requests drains at one
                    // per loop cycle.
                    if (thread_commans.Count > 0)
                    {
                        lock (thread_commans)
                        {
                            cmd = thread_commans.Dequeue();
                        }

                        switch (cmd.commands)
                        {


                            case ThreadCommands.dtsGetDeviceState:

                                // Read commands raise their event only when the protocol call
                                // returns true; on failure nothing is reported and the command is
                                // dropped.
                                if (protocol.GetDeviceState(ref device_state)) OnGetDeviceState(this, device_state);

                                break;


                            case ThreadCommands.dtsGetShutterState:

                                if (protocol.GetShutterStatus(ref shatters_statuses) == true) OnGetShutterState(this, shatters_statuses);

                                break;

                            case ThreadCommands.dtsGetShutterTemperatures:

                                if (protocol.GetShutterTemperatures(ref shutter_temperatures)) OnGetShutterTemperatures(this, shutter_temperatures);

                                break;


                            case ThreadCommands.dtsGetShutterId:

                                if (protocol.GetShutterId(ref str)) OnShutterGetId(this, str);
                                break;


                            case ThreadCommands.dtsGetShutterPwm1:

                                if (protocol.GetShutterPos1PwmData(ref param32)) OnGetShutterPwm1(this, param32);

                                break;

                            case ThreadCommands.dtsGetShutterPwm2:

                                if (protocol.GetShutterPos2PwmData(ref param32)) OnGetShutterPwm2(this, param32);

                                break;

                            case ThreadCommands.dtsGetShutterTimeout:

                                if (protocol.GetShutterTimeoutData(ref param32)) OnGetShutterTimeout(this, param32);                                

                                break;

                            case ThreadCommands.dtsGetShutterSn:
                                if (protocol.GetShutterSerialNumber(ref str)) OnGetShutterSn(this, str);

                                break;


                            // Set commands unbox cmd.data with an exact-type cast, so a boxed int
                            // where uint is expected throws InvalidCastException on this thread.
                            // Their return values are ignored, so a failed write raises no event.
                            case ThreadCommands.dtsSetShutterPositioByPwm:
                                protocol.SetShutterPositionByPwm((uint)cmd.data);

                                break;


                            case ThreadCommands.dtsSetShutterWorkMode:
                                protocol.SetShutterWorkMode((byte)cmd.data);
                                break;                                

                            case ThreadCommands.dtsSetShuttetPosition:
                                protocol.SetShutterPosition((byte)cmd.data);
                                break;                                


                            case ThreadCommands.dtsSetShutterPwm1:
                                protocol.SetShutterWritePos1PwmData((uint)cmd.data);
                                 break;

                            case ThreadCommands.dtsSetShutterPwm2:
                                protocol.SetShutterWritePos2PwmData((uint)cmd.data);
                                break;


                            case ThreadCommands.dtsSetShutterTimeout:
                                protocol.SetShutterWriteTimeoutData((uint)cmd.data);
                                break;


                            case ThreadCommands.dtsSetShutterSn:
                                protocol.SetShutterWriteSn((string)cmd.data);
                                break;

                                
                            case ThreadCommands.dtsAbort:
                                abort = true;
                                break;

                            // The power-off request is sent and then the loop ends, whatever the
                            // device replied.
                            case ThreadCommands.dtsDeviceShutDown:
                                protocol.DeviceShutDown();
                                abort = true;
                                break;

                        }
                    }
                }

                // Both abort paths in the switch end the loop here; otherwise the 1 ms sleep keeps
                // the connected loop from spinning at full speed.
                if (abort) break;

                Thread.Sleep(1);
            }

        }        
    }
}
