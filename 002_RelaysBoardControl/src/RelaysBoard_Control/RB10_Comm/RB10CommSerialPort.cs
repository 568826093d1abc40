/*
 * Talks to the relay board over a COM port whose name is held in TargetDescrFilter. AutoConnect
 * starts a one-second timer poll that opens the port once that name is among the system's ports,
 * and raises ConnectionStateChanged whenever the polled state differs from the last one reported.
 * Start launches a background thread that appends incoming bytes to a shared queue. ReadMessage
 * cuts terminator-ended frames from the front of that queue, holding the same lock as the thread.
 * Write sends bytes straight to the port, and Disconnect stops the poll and closes the port.
 */
using FTDI_Handler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace RelaysBoard_Control.RB10_Comm
{
    public class RB10CommSerialPort : IRB10Comm, INotifyPropertyChanged
    {
        /// <summary>
        /// Lock object shared by the read thread and ReadMessage; every access to rxqueue happens
        /// inside it.
        /// </summary>
        private object rxsync = 1;
        /// <summary>
        /// Bytes received but not yet framed: the read thread appends at the end, and ReadMessage
        /// removes complete frames from the front.
        /// </summary>
        private List<byte> rxqueue;
        // com port
        private SerialPort _serialPort;
        /// <summary>
        /// The poll's current view of the link; only the timer tick changes it.
        /// </summary>
        private ConnectionState 
            _connState = ConnectionState.Disconnected;

        /// <summary>
        /// The state last reported through ConnectionStateChanged, compared by each tick so the
        /// event fires only on a transition.
        /// </summary>
        private ConnectionState
            _connStateLast = ConnectionState.Disconnected;

        private Timer _tmrSerialPortCheck;
        // Set by AutoConnect, cleared by Disconnect; a tick rearms the timer only while it is set.
        private bool _polling;

        // thread for serial listen
        private Thread _tSerialRead;

        /// <summary>
        /// Reads the port directly, so it can differ from the polled state between ticks.
        /// </summary>
        public bool IsTargetConnected
        {
            get
            {
                return _serialPort.IsOpen;
            }
        }

        private string _connectedDescription;
        public string ConnectedDescription
        {
            get { return _connectedDescription; }
            set 
            {
                if (_connectedDescription != value)
                {
                    _connectedDescription = value;
                    OnPropertyChanged("ConnectedDescription");
                }
            }
        }

        public bool Connect(string targetsn)
        {
            throw new NotImplementedException();
        }

        public string ConnectedSN
        {
            get
            {
                return string.Empty;
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Checked by the read thread on every loop pass; clearing it ends the loop after the
        /// current pass.
        /// </summary>
        public bool Started { get; private set; }

        public FTDI_Handler.FTD2XX_Constants.BAUDRATE Baud
        {
            set
            {
                // Casts the enum value to an int and uses it as the baud rate.
                _serialPort.BaudRate = (int)value;
            }
        }

        public FTD2XX_NET.FTDI Ftdi
        {
            get
            {
                return null;
            }
        }

        public event EventHandler<ConnectionState> ConnectionStateChanged;
        public event EventHandler<string> SerialReadFailed;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds the port name, for example "com3", which is compared case-insensitively by
        /// upper-casing both sides.
        /// </summary>
        public string TargetDescrFilter { private get; set; } = string.Empty;

        /// <summary>
        /// Configures 8 data bits, no parity, one stop bit, no handshake and one-second read and
        /// write timeouts; the port name and baud rate are set later.
        /// </summary>
        public RB10CommSerialPort()
        {
            rxqueue = new List<byte>();
            _serialPort = new SerialPort();
            _serialPort.Handshake = Handshake.None;
            _serialPort.DataBits = 8;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.ReadTimeout = 1000;
            _serialPort.WriteTimeout = 1000;
        }

        public void AutoConnect()
        {
            _serialPort.PortName = TargetDescrFilter.ToUpper();

            // Armed only once the field holds the timer, which each tick uses; the first check then
            // runs immediately, then once every 1000 ms.
            _polling = true;
            _tmrSerialPortCheck = new Timer(serialPortAutoCheck_Tick, null, Timeout.Infinite, 1000);
            _tmrSerialPortCheck.Change(0, 1000);

        }

        private void serialPortAutoCheck_Tick(object state)
        {
            // Pauses the timer on entry so a slow Open cannot overlap the next tick; the end of
            // the tick rearms it.
            _tmrSerialPortCheck.Change(Timeout.Infinite, Timeout.Infinite);

            switch (_connState)
            {
                case ConnectionState.Connected:
                    // While connected, the tick only watches for the port closing and then falls
                    // back to Disconnected.
                    if (!_serialPort.IsOpen)
                    {
                        ConnectedDescription = "NOT CONNECTED";
                        _connState = ConnectionState.Disconnected;
                    }
                    break;

                case ConnectionState.Disconnected:
                    // Tries to open only when the name is currently listed, for example "COM3"
                    // matching a listed "com3".
                    if (!SerialPort.GetPortNames().Any(x => x.ToUpper().Equals(TargetDescrFilter.ToUpper())))
                        break;

                    try
                    {
                        // A failed Open, such as a port already in use, is swallowed; the state
                        // stays Disconnected and the next tick tries again.
                        _serialPort.Open();

                        if (_serialPort.IsOpen)
                        {
                            ConnectedDescription = _serialPort.PortName;
                            _connState = ConnectionState.Connected;
                        }
                    }
                    catch { }
                    break;
            }

            // For example, Disconnected to Connected raises the event once, and later ticks that
            // stay Connected raise nothing.
            if (_connStateLast != _connState)
            {
                OnConnectionStateChanged(_connState);
                _connStateLast = _connState;
            }
            // Rearms the one-second poll, unless Disconnect stopped it while this tick ran. The exit
            // paths above use break rather than return, so this always runs.
            lock (_tmrSerialPortCheck)
                if (_polling)
                    _tmrSerialPortCheck.Change(1000, 1000);
        }

        public void Disconnect()
        {
            // Stops polling first so a pending or running tick cannot reopen the port.
            lock (_tmrSerialPortCheck)
            {
                _polling = false;
                _tmrSerialPortCheck.Change(Timeout.Infinite, Timeout.Infinite);
            }
            _serialPort.Close();
            ConnectedDescription = "NOT CONNECTED";
            OnConnectionStateChanged(ConnectionState.Disconnected);
        }

        public bool GetTargets(out List<TargetInfo> targetlist)
        {
            throw new NotImplementedException();
        }

        public RB10RecvStatus ReadMessage(out RB10RecvMSG message)
        {
            // Frames this port's own queue under its own lock.
            return ReadMessage(rxqueue, rxsync, out message);
        }

        /// <summary>
        /// Takes the first packet from a link's receive queue; RB10CommD2XX frames its queue here too.
        /// </summary>
        internal static RB10RecvStatus ReadMessage(List<byte> rxqueue, object rxsync, out RB10RecvMSG message)
        {
            // Created before the lock so the out parameter is set on every return path, including
            // the empty and error results.
            message = new RB10RecvMSG();

            lock (rxsync)
            {
                try
                {
                    if (rxqueue.Count == 0)
                        return RB10RecvStatus.Msg_QueueEmpty;

                    int start = 0;

                    // Frames always start at the head of the queue (start is 0) and end at the first
                    // terminator byte.
                    int end = rxqueue.IndexOf(RB10PacketConst.Terminator, start);

                    // A frame with no terminator yet stays in the queue whole until the rest of it
                    // arrives.
                    if (end == -1)

                        return RB10RecvStatus.Msg_QueueEmpty;

                    // The length includes the terminator: with the terminator at index 5, len is 6
                    // and bytes 0 to 5 are copied.
                    int len = end - start + 1;
                    byte[] msg = new byte[len];

                    if (start >= 0 && end >= 0)
                    {
                        rxqueue.CopyTo(start, msg, 0, len);
                        // Drops the consumed bytes, terminator included, so the next call starts
                        // at the following frame, also after a frame of the wrong length.
                        rxqueue.RemoveRange(0, start + len);

                        // Frames of the wrong size are already removed, so they are dropped and
                        // their Data stays unset.
                        if (len < RB10PacketConst.MinimalPacketLength)
                            return RB10RecvStatus.Msg_ToShort;

                        if (len > RB10PacketConst.MaximumPacketLength)
                            return RB10RecvStatus.Msg_ToLong;
                    }
                    // Decodes the frame as ASCII, keeping the terminator in the string.
                    message.Data = Encoding.ASCII.GetString(msg);
                    message.Timestamp = DateTime.Now;
                    return RB10RecvStatus.Msg_OK;

                }
                catch
                {
                    // Any exception is reported as this status, and the lock statement still
                    // releases rxsync.
                    return RB10RecvStatus.Msg_IllegalOperation;
                }
            }
        }

        public void Start()
        {
            if (Started)
                return;

            // Clears both the queue and the driver buffers so that only bytes arriving after Start
            // get framed.
            rxqueue.Clear();

            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();

            _tSerialRead = new Thread(serialReadThread);
            // Set before the thread starts so the loop's first check sees it true.
            Started = true;
            _tSerialRead.Start();
        }

        public void Stop()
        {
            // Only clears the flag; the thread ends on its next check, and a later Start creates a
            // new thread.
            Started = false;
        }

        public FTDI_CommExitCodes Write(byte[] tx)
        {
            try
            {
                // Blocks for up to the one-second WriteTimeout; a timeout or a closed port returns
                // ERR_WRITE.
                _serialPort.Write(tx, 0, tx.Length);

            }
            catch
            {
                return FTDI_CommExitCodes.ERR_WRITE;
            }

            return FTDI_CommExitCodes.SUCCESS;
        }

        // incoming characters thread
        private void serialReadThread()
        {
            byte[] rxbuffer = new byte[0];

            try
            {
                // check for flag
                while (Started && _serialPort.IsOpen)
                    {
                        // how many bytes are in buffer?
                        rxbuffer = new byte[_serialPort.BytesToRead];

                        if(rxbuffer.Length > 0)
                            _serialPort.Read(rxbuffer, 0, rxbuffer.Length);

                        // Appending under the lock means ReadMessage never sees an AddRange that
                        // is only partly done.
                        lock (rxsync)
                        {
                            if (rxbuffer.Length > 0)
                                rxqueue.AddRange(rxbuffer);
                        }
                    }

            }
            catch (Exception e)
            {
                // Any exception ends the thread and is reported once, prefixed with the thread's
                // name.
                OnSerialReadFailed("serialReadThread: " + e.Message);
            }
        }

        private void OnSerialReadFailed(string e)
        {
            EventHandler<string> handler = SerialReadFailed;
            if (handler != null) { handler(this, e); }
        }

        private void OnConnectionStateChanged(ConnectionState e)
        {
            EventHandler<ConnectionState> handler = ConnectionStateChanged;
            if (handler != null) { handler(this, e); }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
