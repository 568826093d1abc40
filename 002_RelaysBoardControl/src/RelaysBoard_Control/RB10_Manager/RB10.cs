/*
 * Drives a relay board over an FTDI D2XX or virtual COM link and mirrors the board's reported
 * state in bindable properties. A thread-pool timer runs while the link reports Connected and
 * stops on any other state. Each tick drains incoming messages and passes each one to
 * processRxMessage, which keeps the latest packet for each command in a shared list and updates
 * the matching properties, raising PropertyChanged. Each Set and Get method writes one ASCII
 * packet and then polls that list, under the same lock, until a packet for the expected command
 * arrives with a timestamp later than the call's start, or the MCU response time runs out.
 * Failures are reported through LastError with a false return, or through the CommunicationFailed
 * event.
 */
using FTD2XX_NET;
using FTDI_Handler;
using RelaysBoard_Control.DataEntities;
using RelaysBoard_Control.RB10_Comm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace RelaysBoard_Control.RB10_Manager
{   
    /// <summary>
    /// When a change comes from a received message, PropertyChanged, McuRebooted and
    /// CommunicationFailed are raised on the timer's thread-pool thread, not on the thread that
    /// called a Set or Get method.
    /// </summary>
    public class RB10 : INotifyPropertyChanged
    {
        /// <summary>
        /// Last states of the eight inputs, backing IN1 to IN8; they are set either from an INA bit
        /// mask or from single IN packets.
        /// </summary>
        RB10_STATE _in1;
        RB10_STATE _in2;
        RB10_STATE _in3;
        RB10_STATE _in4;
        RB10_STATE _in5;
        RB10_STATE _in6;
        RB10_STATE _in7;
        RB10_STATE _in8;

        /// <summary>
        /// Relay states, set from REL packets whose parameter is 1 to 4.
        /// </summary>
        RB10_STATE _rel1;
        RB10_STATE _rel2;
        RB10_STATE _rel3;
        RB10_STATE _rel4;

        /// <summary>
        /// Set from BUS packets, whatever their parameter.
        /// </summary>
        RB10_STATE _bus;

        /// <summary>
        /// USB states come from USB packets with parameter 1 or 2; _btn comes from BTN packets.
        /// </summary>
        RB10_STATE _usb1;
        RB10_STATE _usb2;
        RB10_STATE _btn;
        
        /// <summary>
        /// LED states, set from LED packets whose parameter is 1 to 3.
        /// </summary>
        RB10_STATE _led1;
        RB10_STATE _led2;
        RB10_STATE _led3;

        /// <summary>
        /// Free text of the last VER packet, or "-" after ResetProperties.
        /// </summary>
        string _version;

        /// <summary>
        /// Holds the latest received packet for each command, with a Count of how often that
        /// command arrived. processRxMessage writes it, the Set and Get waits read it, and
        /// StartCommunication clears it, all under _queuesync.
        /// </summary>
        private List<RB10_PACKET> _rb10_recv_packetlist;

        /// <summary>
        /// Created with both times infinite; StartCommunication and StopCommunication switch it on
        /// and off.
        /// </summary>
        Timer _tmrRB10MessagesRead;

        /// <summary>
        /// The link chosen in the constructor; every comm-port member below delegates to it.
        /// </summary>
        IRB10Comm _rb10communication;

        // RB10 events.
        public event EventHandler<string> McuRebooted;
        /// <summary>
        /// Raised for this class's own properties, and also, under the same name, for each property
        /// change the link reports.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        
        

        /// <summary>
        /// Raised with a text when the link reports a read failure, when a tick gets a read status
        /// that ends the session, or when handling a message throws.
        /// </summary>
        public event EventHandler<string> CommunicationFailed;
        /// <summary>
        /// Forwarded only after this class has started or stopped its polling for the new state.
        /// </summary>
        public event EventHandler<ConnectionState> ConnectionStateChanged;

        #region Connected device properties.
        /// <summary>
        /// Every state property follows the same pattern: the setter stores the value and raises
        /// PropertyChanged only when it differs, so assigning the same state again raises nothing.
        /// </summary>
        public RB10_STATE IN1
        {
            get { return _in1; }

            set
            {
                if (_in1 != value)
                {
                    _in1 = value;
                    OnPropertyChanged("IN1");
                }
            }
        }
        public RB10_STATE IN2
        {
            get { return _in2; }

            set
            {
                if (_in2 != value)
                {
                    _in2 = value;
                    OnPropertyChanged("IN2");
                }
            }
        }
        public RB10_STATE IN3
        {
            get { return _in3; }

            set
            {
                if (_in3 != value)
                {
                    _in3 = value;
                    OnPropertyChanged("IN3");
                }
            }
        }
        public RB10_STATE IN4
        {
            get { return _in4; }

            set
            {
                if (_in4 != value)
                {
                    _in4 = value;
                    OnPropertyChanged("IN4");
                }
            }
        }
        public RB10_STATE IN5
        {
            get { return _in5; }

            set
            {
                if (_in5 != value)
                {
                    _in5 = value;
                    OnPropertyChanged("IN5");
                }
            }
        }
        public RB10_STATE IN6
        {
            get { return _in6; }

            set
            {
                if (_in6 != value)
                {
                    _in6 = value;
                    OnPropertyChanged("IN6");
                }
            }
        }
        public RB10_STATE IN7
        {
            get { return _in7; }

            set
            {
                if (_in7 != value)
                {
                    _in7 = value;
                    OnPropertyChanged("IN7");
                }
            }
        }
        public RB10_STATE IN8
        {
            get { return _in8; }

            set
            {
                if (_in8 != value)
                {
                    _in8 = value;
                    OnPropertyChanged("IN8");
                }
            }
        }

        public RB10_STATE REL1
        {
            get { return _rel1; }

            set
            {
                if (_rel1 != value)
                {
                    _rel1 = value;
                    OnPropertyChanged("REL1");
                }
            }
        }
        public RB10_STATE REL2
        {
            get { return _rel2; }

            set
            {
                if (_rel2 != value)
                {
                    _rel2 = value;
                    OnPropertyChanged("REL2");
                }
            }
        }
        public RB10_STATE REL3
        {
            get { return _rel3; }

            set
            {
                if (_rel3 != value)
                {
                    _rel3 = value;
                    OnPropertyChanged("REL3");
                }
            }
        }
        public RB10_STATE REL4
        {
            get { return _rel4; }

            set
            {
                if (_rel4 != value)
                {
                    _rel4 = value;
                    OnPropertyChanged("REL4");
                }
            }
        }

        public RB10_STATE BUS
        {
            get { return _bus; }

            set
            {
                if (_bus != value)
                {
                    _bus = value;
                    OnPropertyChanged("BUS");
                }
            }
        }
        public RB10_STATE USB1
        {
            get { return _usb1; }

            set
            {
                if (_usb1 != value)
                {
                    _usb1 = value;
                    OnPropertyChanged("USB1");
                }
            }
        }
        public RB10_STATE USB2
        {
            get { return _usb2; }

            set
            {
                if (_usb2 != value)
                {
                    _usb2 = value;
                    OnPropertyChanged("USB2");
                }
            }
        }
        public RB10_STATE BTN
        {
            get { return _btn; }

            set
            {
                if (_btn != value)
                {
                    _btn = value;
                    OnPropertyChanged("BTN");
                }
            }
        }

        public RB10_STATE LED1
        {
            get { return _led1; }

            set
            {
                if (_led1 != value)
                {
                    _led1 = value;
                    OnPropertyChanged("LED1");
                }
            }
        }
        public RB10_STATE LED2
        {
            get { return _led2; }

            set
            {
                if (_led2 != value)
                {
                    _led2 = value;
                    OnPropertyChanged("LED2");
                }
            }
        }
        public RB10_STATE LED3
        {
            get { return _led3; }

            set
            {
                if (_led3 != value)
                {
                    _led3 = value;
                    OnPropertyChanged("LED3");
                }
            }
        }

        /// <summary>
        /// Compared by string value, so receiving the same version text again raises no event.
        /// </summary>
        public string Version
        {
            get { return _version; }

            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged("Version");
                }
            }
        }
        #region Comm Port properties

        /// <summary>
        /// Read straight from the link each time; nothing is cached here.
        /// </summary>
        public FTDI Ftdi
        {
            get
            {
                return _rb10communication.Ftdi;
            }
        }

        /// <summary>
        /// Write-only; the value goes straight to the link.
        /// </summary>
        public FTDI_Handler.FTD2XX_Constants.BAUDRATE Baud
        {
            set
            {
                _rb10communication.Baud = value;
            }
        }
        /// <summary>
        /// Write-only and forwarded to the link; ConnectedDescription and ConnectedSN read back the
        /// link's view of the device in use.
        /// </summary>
        public string TargetDescrFilter
        {
            set
            {
                _rb10communication.TargetDescrFilter = value;
            }
        }
        public string ConnectedDescription
        {
            get
            {
                return _rb10communication.ConnectedDescription;
            }
        }

        public string ConnectedSN
        {
            get
            {
                return _rb10communication.ConnectedSN;
            }
        }

        public bool IsTargetConnected
        {
            get
            {
                return _rb10communication.IsTargetConnected;
            }
        }

        /// <summary>
        /// Connecting goes through the link. If the link then reports Connected,
        /// _rb10communication_ConnectionStateChanged starts the polling timer.
        /// </summary>
        public void AutoConnect()
        {
            _rb10communication.AutoConnect();
        }

        /// <summary>
        /// Returns the link's result and target list unchanged.
        /// </summary>
        public bool GetTargets(out List<TargetInfo> targetlist)
        {
            return _rb10communication.GetTargets(out targetlist);
        }

        public void Disconnect()
        {
            _rb10communication.Disconnect();
        }

        public bool Connect(string target)
        {
            return _rb10communication.Connect(target);
        }
        #endregion

        #endregion

        /// <summary>
        /// Set only by the constructor; it records which link type was requested.
        /// </summary>
        public SerialConnectionType ConnType { get; private set; }

        /// <summary>
        /// Set by each Set or Get method when it fails and not cleared when one succeeds, so it may
        /// still hold the text of an earlier failure.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Guards _rb10_recv_packetlist between the timer thread, which writes it, and the Set or
        /// Get waits and StartCommunication, which read or clear it.
        /// </summary>
        private object _queuesync = 1;

        /// <summary>
        /// Held by the running tick, so two ticks never read the link together.
        /// </summary>
        private readonly object _ticksync = new object();
        
        /// <summary>
        /// Returns the live list itself, not a copy; the timer thread changes its entries under
        /// _queuesync.
        /// </summary>
        public List<RB10_PACKET> MessageQueue
        {
            get
            {
                return this._rb10_recv_packetlist;
            }
        }

        /// <summary>
        /// FTDI creates RB10CommD2XX and VCOM creates RB10CommSerialPort.
        /// </summary>
        public RB10(SerialConnectionType conntype)
        {
            if (conntype == SerialConnectionType.FTDI)
                _rb10communication = new RB10CommD2XX();
            else if (conntype == SerialConnectionType.VCOM)
                _rb10communication = new RB10CommSerialPort();

            ConnType = conntype;

            // The link's three events are routed to the private handlers below, which either
            // forward them or start and stop polling.
            _rb10communication.PropertyChanged += _rb10communication_PropertyChanged;
            _rb10communication.ConnectionStateChanged += _rb10communication_ConnectionStateChanged;
            _rb10communication.SerialReadFailed += _rb10communication_SerialReadFailed;

            // The callback is registered with both due time and period set to Timeout.Infinite, so
            // no tick runs until StartCommunication.
            _tmrRB10MessagesRead = new Timer(rb10MessageRead_Tick, null, Timeout.Infinite, Timeout.Infinite);

            // Created after the timer, but no tick can read it yet because the timer has not been
            // started.
            _rb10_recv_packetlist = new List<RB10_PACKET>();
        }

        /// <summary>
        /// Re-raises the link's property names on this object, so one PropertyChanged subscription
        /// covers both objects.
        /// </summary>
        private void _rb10communication_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Polling is started or stopped before subscribers hear of the change, so a handler that
        /// reacts to Connected can issue Set or Get calls at once. Any state other than Connected
        /// stops polling.
        /// </summary>
        private void _rb10communication_ConnectionStateChanged(object sender, ConnectionState e)
        {
            if (e == ConnectionState.Connected)
            {
                // Start communication.
                StartCommunication();
            }
            else
            {
                // Stop communication.
                StopCommunication();
            }
            OnConnectionStateChanged(e);
        }

        /// <summary>
        /// Forwards the link's read-failure text unchanged; polling is not stopped here.
        /// </summary>
        private void _rb10communication_SerialReadFailed(object sender, string e)
        {
            OnCommunicationFailed(e);
        }

        /// <summary>
        /// Sets every state to OFF and Version to "-". Because the setters compare first,
        /// PropertyChanged fires only for values that were not already in that state. A chained
        /// assignment passes the same value down the chain, each part through its own setter.
        /// </summary>
        public void ResetProperties()
        {
            // Input properties.
            IN1 = IN2 = IN3 = IN4 = IN5 = IN6 = IN7 = IN8 = RB10_STATE.OFF;

            // Relay prorperties.
            REL1 = REL2 = REL3 = REL4 = RB10_STATE.OFF;

            // Diagnostic properties.
            BUS = RB10_STATE.OFF;

            // USB properties.
            USB1 = USB2 = RB10_STATE.OFF;

            // Button property.
            BTN = RB10_STATE.OFF;

            // LED properties.
            LED1 = LED2 = LED3 = RB10_STATE.OFF;

            // Info Properties.
            Version = "-";
        }

        /// <summary>
        /// Sends an EVT packet with parameter 0 and the given state, then waits for an EVT reply.
        /// True means only that a reply arrived in time, not that the board took that state; the
        /// reply stays in the list and is not returned.
        /// </summary>
        public bool SetEVT(RB10_STATE state)
        {
            // Taken before the write, so a reply stamped later than this moment is known to come
            // after the request, and the timeout also counts the time spent writing.
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.EVT, 0, state);
                FTDI_CommExitCodes retcode;

                // The packet text is encoded as ASCII; any code other than SUCCESS ends the call
                // before any waiting.
                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                // The wait ends only on an entry whose Timestamp is later than ExecStarted. An EVT
                // entry left from a reply stamped before this call began keeps the loop going
                // until a newer reply overwrites it.
                RB10_PACKET result;

                // Wait for response.
                do
                {
                    // The elapsed time is checked before each lookup, so a reply that lands after
                    // McuResponceTime milliseconds counts as a timeout even if it matches.
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        // Matches by command only, without comparing parameter or state. The list
                        // holds at most one entry per command, so this is the latest packet of
                        // that kind.
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.EVT);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                // Catches errors from building the packet and from the write alike; the text says
                // "compositing" in both cases.
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same write-then-wait as SetEVT, with num as the packet parameter. Any REL packet newer
        /// than the start ends the wait, whichever relay it names, so a reply for another relay or
        /// for a concurrent GetRelay also counts.
        /// </summary>
        public bool SetRelay(int num, RB10_STATE state)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.REL, num, state);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.REL);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same pattern for USB; when the reply comes back, processRxMessage maps parameters 1 and
        /// 2 onto USB1 and USB2.
        /// </summary>
        public bool SetUSB(int num, RB10_STATE state)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.USB, num, state);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.USB);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends BUS with parameter 0; the reply updates BUS through processRxMessage.
        /// </summary>
        public bool SetBUS(RB10_STATE state)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.BUS, 0, state);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.BUS);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// num is put into the packet as given; only reply parameters 1 to 3 change LED1 to LED3.
        /// </summary>
        public bool SetLED(int num, RB10_STATE state)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.LED, num, state);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.LED);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends RST with state UNDEFINED. It waits not for an RST reply but for a BOOTUP packet
        /// newer than the call.
        /// </summary>
        public bool ResetMCU()
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.RST, 0, RB10_STATE.UNDEFINED);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        // The same BOOTUP packet also raises McuRebooted on the timer thread,
                        // which can happen before this method returns.
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.BOOTUP);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Requests INA; the reply's free text carries the input bit mask that processRxMessage
        /// spreads over IN1 to IN8. The method itself returns only whether that reply came.
        /// </summary>
        public bool GetInputs()
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.INA, 0, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.INA);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The REQUEST state asks for the relay's state instead of setting it. The answer comes
        /// back as a REL packet and updates the REL property for its parameter.
        /// </summary>
        public bool GetRelay(int num)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.REL, num, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.REL);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same request pattern for a USB port; the reply sets USB1 or USB2 if its parameter is 1
        /// or 2.
        /// </summary>
        public bool GetUSB(int num)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.USB, num, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.USB);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The BUS reply sets BUS whatever its parameter; only its arrival decides the result.
        /// </summary>
        public bool GetBUS()
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.BUS, 0, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.BUS);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The LED reply sets LED1 to LED3 for parameters 1 to 3 and leaves them unchanged
        /// otherwise.
        /// </summary>
        public bool GetLED(int num)
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.LED, num, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.LED);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The BTN reply sets BTN whatever its parameter.
        /// </summary>
        public bool GetBTN()
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.BTN, 0, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.BTN);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The free text of the VER reply ends up in Version, which the caller reads after a true
        /// result.
        /// </summary>
        public bool GetVersion()
        {
            DateTime ExecStarted = DateTime.Now;

            try
            {
                // Prepare output message
                RB10_PACKET outpacket = new RB10_PACKET(RB10_COMMAND.VER, 0, RB10_STATE.REQUEST);
                FTDI_CommExitCodes retcode;

                retcode = _rb10communication.Write(Encoding.ASCII.GetBytes(outpacket.PacketData));
                if (retcode != FTDI_CommExitCodes.SUCCESS)
                {
                    LastError = "FTDI error: " + retcode.ToString();
                    return false;
                }

                RB10_PACKET result;

                // Wait for response.
                do
                {
                    if (DateTime.Now.Subtract(ExecStarted).TotalMilliseconds > Constants.McuResponceTime)
                    {
                        LastError = "Timeout";
                        return false;
                    }

                    lock (_queuesync)
                    {
                        result = _rb10_recv_packetlist.FirstOrDefault(x => x.Command == RB10_COMMAND.VER);
                    }
                }
                while (result == null || result.Timestamp <= ExecStarted);

                return true;
            }
            catch (Exception ex)
            {
                LastError = "Error compositing send packet: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Steps run in this order: the list is cleared, the timer is set to tick at once and then
        /// every UsbPollingInterval milliseconds, and the link is started. A tick that begins
        /// before Start completes still does one read, then leaves its loop because the link is not
        /// yet Started.
        /// </summary>
        public void StartCommunication()
        {
            // Discards packets and Counts from an earlier session before the first tick of this
            // one, under the lock, as a Set or Get call may be reading the list.
            lock (_queuesync)
                _rb10_recv_packetlist.Clear();
 
            _tmrRB10MessagesRead.Change(0, Constants.UsbPollingInterval);

            _rb10communication.Start();
        }

        /// <summary>
        /// The link is stopped first, so a tick already in its loop ends after its current read;
        /// changing the timer does not wait for that tick to finish.
        /// </summary>
        public void StopCommunication()
        {
            _rb10communication.Stop();

            _tmrRB10MessagesRead.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Drains every message waiting in the link on each tick. System.Threading.Timer callbacks
        /// run on thread-pool threads and do not wait for an earlier callback to finish, so a tick
        /// that finds another still running returns at once.
        /// </summary>
        private void rb10MessageRead_Tick(object state)
        {
            RB10RecvMSG rcvmsg;
            // The initial value is overwritten by the first read before it is ever tested.
            RB10RecvStatus retcode = RB10RecvStatus.Msg_OK;

            if (!Monitor.TryEnter(_ticksync))
                return;
            // The finally releases _ticksync on every exit, including the early returns after a
            // failure.
            try
            {
                // Keeps reading while the link is Started and the returned status lacks the
                // Msg_QueueEmpty flag. The flag is tested with a bitwise AND, so it can be set
                // together with another status.
                do
                {
                    // Read RB10 channel message.
                    retcode = _rb10communication.ReadMessage(out rcvmsg);

                    // These three statuses end the session: polling stops and subscribers get the
                    // status name. Any other status falls through, and any data that came with it
                    // is still handled.
                    if (retcode == RB10RecvStatus.Msg_IllegalOperation || retcode == RB10RecvStatus.Msg_ToLong || retcode == RB10RecvStatus.Msg_ToShort)
                    {
                        //Stop communication timer.
                        StopCommunication();

                        // Notification that communication failed and stop.
                        OnCommunicationFailed("rb10MessageRead error: " + retcode.ToString());
                        return;
                    }                
                    // An empty message is skipped, and the loop carries on while the queue is not
                    // empty.
                    if (rcvmsg.Data.Length > 0)
                    {
                        try
                        {
                            // Process response message.
                            processRxMessage(rcvmsg.Data, rcvmsg.Timestamp);
                        }
                        catch (Exception ex)
                        {
                            // StopCommunication does not take _ticksync, so calling it while this
                            // tick holds that lock does not block.
                            StopCommunication();
                            OnCommunicationFailed(ex.ToString());
                            return;
                        }
                    }

                }
                while (_rb10communication.Started && !Convert.ToBoolean(retcode & RB10RecvStatus.Msg_QueueEmpty));
            }
            finally
            {
                Monitor.Exit(_ticksync);
            }
        }

        /// <summary>
        /// Parses the text into a packet stamped with the link's receive time, stores it in the
        /// list, and then applies it to the properties.
        /// </summary>
        private void processRxMessage(string packetdata, DateTime timestamp)
        {
            // The receive time comes from the link, so the waits compare their start against the
            // moment the message was read, not the moment it was handled here.
            RB10_PACKET recvdpacket = new RB10_PACKET(packetdata) { Timestamp = timestamp };

            // The list is changed under _queuesync before any property below is set, so a waiting
            // Set or Get call can see the new entry first.
            lock (_queuesync)
            {
                bool found = false;

                // An existing entry for the command is updated in place and its Count raised. For
                // example, a third REL packet leaves one REL entry with Count 3, holding the
                // latest parameter, state and text.
                foreach (var item in _rb10_recv_packetlist)
                {
                    if (item.Command.Equals(recvdpacket.Command))
                    {
                        item.Parameter = recvdpacket.Parameter;
                        item.State = recvdpacket.State;
                        item.Timestamp = recvdpacket.Timestamp;
                        item.PacketData = recvdpacket.PacketData;
                        item.Count++;

                        found = true;
                        break;
                    }
                }

                // The first packet of a command since the list was last cleared is added with
                // Count 1.
                if (!found)
                {
                    // Command not found -> add to list
                    recvdpacket.Count = 1;
                    this._rb10_recv_packetlist.Add(recvdpacket);
                }
            }

            // Process received packet.
            if (recvdpacket.Command == RB10_COMMAND.INA)
            {
                // The free text is read as a decimal bit mask, bit 0 for IN1 up to bit 7 for IN8;
                // higher bits are ignored. For example, "5" is binary 101, which sets IN1 and IN3
                // to ON and the rest to OFF. Text that is not an integer makes Int32.Parse throw,
                // and the tick turns that into a stopped session.
                int inputs = Int32.Parse(recvdpacket.FreeText);

                IN1 = ((inputs & 0x01) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN2 = ((inputs & 0x02) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN3 = ((inputs & 0x04) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN4 = ((inputs & 0x08) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN5 = ((inputs & 0x10) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN6 = ((inputs & 0x20) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN7 = ((inputs & 0x40) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
                IN8 = ((inputs & 0x80) == 0x00) ? RB10_STATE.OFF : RB10_STATE.ON;
            }
            else if (recvdpacket.Command == RB10_COMMAND.IN)
            {
                // Only parameters 1 to 8 change a property; any other value leaves every input as
                // it was, though the packet is still stored in the list.
                switch (recvdpacket.Parameter)
                {
                    case 1:
                        IN1 = recvdpacket.State;
                        break;
                    case 2:
                        IN2 = recvdpacket.State;
                        break;
                    case 3:
                        IN3 = recvdpacket.State;
                        break;
                    case 4:
                        IN4 = recvdpacket.State;
                        break;
                    case 5:
                        IN5 = recvdpacket.State;
                        break;
                    case 6:
                        IN6 = recvdpacket.State;
                        break;
                    case 7:
                        IN7 = recvdpacket.State;
                        break;
                    case 8:
                        IN8 = recvdpacket.State;
                        break;
                }
            }
            else if (recvdpacket.Command == RB10_COMMAND.REL)
            {
                // Only parameters 1 to 4 change a relay property.
                switch (recvdpacket.Parameter)
                {
                    case 1:
                        REL1 = recvdpacket.State;
                        break;
                    case 2:
                        REL2 = recvdpacket.State;
                        break;
                    case 3:
                        REL3 = recvdpacket.State;
                        break;
                    case 4:
                        REL4 = recvdpacket.State;
                        break;
                }
            }
            else if (recvdpacket.Command == RB10_COMMAND.BUS)
                BUS = recvdpacket.State;
            else if (recvdpacket.Command == RB10_COMMAND.USB)
            {
                // Only parameters 1 and 2 change a USB property.
                switch (recvdpacket.Parameter)
                {
                    case 1:
                        USB1 = recvdpacket.State;
                        break;
                    case 2:
                        USB2 = recvdpacket.State;
                        break;
                }
            }
            else if (recvdpacket.Command == RB10_COMMAND.LED)
            {
                // Only parameters 1 to 3 change an LED property.
                switch (recvdpacket.Parameter)
                {
                    case 1:
                        LED1 = recvdpacket.State;
                        break;
                    case 2:
                        LED2 = recvdpacket.State;
                        break;
                    case 3:
                        LED3 = recvdpacket.State;
                        break;
                }
            }
            else if (recvdpacket.Command == RB10_COMMAND.BTN)
                BTN = recvdpacket.State;
            else if (recvdpacket.Command == RB10_COMMAND.BOOTUP)
            {
                // The free text goes to McuRebooted subscribers on the timer thread.
                OnMcuRebooted(recvdpacket.FreeText);
            }
            else if (recvdpacket.Command == RB10_COMMAND.VER)
                Version = recvdpacket.FreeText;
        }

        /// <summary>
        /// Copies the delegate before the null test, so a subscriber removed on another thread
        /// between the test and the call cannot make it null.
        /// </summary>
        protected virtual void OnConnectionStateChanged(ConnectionState e)
        {
            EventHandler<ConnectionState> handler = ConnectionStateChanged;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Public, so code outside the class can raise CommunicationFailed too; it uses the same
        /// copy-then-call pattern.
        /// </summary>
        public virtual void OnCommunicationFailed(string e)
        {
            EventHandler <string> handler = CommunicationFailed;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Also public, with the same copy-then-call pattern; processRxMessage calls it for BOOTUP
        /// packets.
        /// </summary>
        public void OnMcuRebooted(string e)
        {
            EventHandler<string> handler = McuRebooted;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Every property setter and every forwarded link change goes through here.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
