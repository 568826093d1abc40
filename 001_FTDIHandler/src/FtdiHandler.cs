using FTD2XX_NET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;


namespace FTDI_Handler
{
    /// <summary>
    /// Wraps one FTDI handle. A target is opened either by serial number or by a single device
    /// whose description starts with TargetDescrFilter. AutoConnect polls once a second and reports
    /// state changes through ConnectionStateChanged.
    /// </summary>
    public class FTDIHandler : INotifyPropertyChanged
    {
        public FTDI Ftdi { get; private set; }
        
        public event EventHandler<ConnectionState> ConnectionStateChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Kept as a field so the timer stays referenced while polling. Its callbacks run on
        /// thread-pool threads.
        /// </summary>
        private Timer _tmrFTDIcheck;
        // Set by AutoConnect, cleared by Disconnect; a check rearms the timer only while it is set.
        // Both take the lock on _pollingSync, since the timer field is null until AutoConnect runs.
        private bool _polling;
        private readonly object _pollingSync = new object();

        #region Properties
        
        protected byte StopBits { get; set; }
        public byte Parity { get; set; }
        public FTD2XX_Constants.BAUDRATE Baud { get; set; } = FTD2XX_Constants.BAUDRATE.Baud115200;
        protected byte DataBits { get; set; } = FTDI.FT_DATA_BITS.FT_BITS_8;
        protected uint ReadTimeout { get; set; } = 1000;
        protected uint WriteTimeout { get; set; } = 1000;
        public string TargetDescrFilter {private get; set; } = string.Empty;   //ftdi Description filter (e.g. "Arduino") for narrowing connection

        private string _connectedDescription;
        /// <summary>
        /// Description of Connected Target
        /// </summary>
        public string ConnectedDescription
        {
            get { return _connectedDescription; }
            set
            {
                // Raises PropertyChanged only on an actual change, so repeated refreshes from
                // IsTargetConnected stay quiet.
                if (_connectedDescription != value)
                {
                    _connectedDescription = value;
                    OnPropertyChanged("ConnectedDescription");
                }
            }
        }

        private string _connectedSN;
        /// <summary>
        /// Serial Number of Connected Target
        /// </summary>
        public string ConnectedSN
        {
            get { return _connectedSN; }
            set
            {
                if (_connectedSN != value)
                {
                    _connectedSN = value;
                    OnPropertyChanged("ConnectedSN");
                }
            }
        }

        /// <summary>
        /// Each read queries the open device and, on success, writes ConnectedSN and
        /// ConnectedDescription, which can raise PropertyChanged. It is false when either query
        /// fails.
        /// </summary>
        public bool IsTargetConnected
        {
            get
            {
                string ftdiDescr = string.Empty;
                if (Ftdi.GetDescription(ref ftdiDescr) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }

                string ftdiSerialNumber = string.Empty;
                if (Ftdi.GetSerialNumber(ref ftdiSerialNumber) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }

                ConnectedSN = ftdiSerialNumber;
                ConnectedDescription = ftdiDescr;

                return true;
            }
        }

        private ConnectionState _connState = ConnectionState.Disconnected;
        private ConnectionState _connStateLast = ConnectionState.Disconnected;
        private readonly Stopwatch _swFtdiRecognition = new Stopwatch();

        /// <summary>
        /// error description from last error
        /// </summary>
        public LastError LastError { get; set; } =new LastError();

        #endregion Properties




        public FTDIHandler()
        {
            Ftdi = new FTDI();
            ConnectedDescription = "NOT CONNECTED";
            ConnectedSN = string.Empty;
        }




        #region Connection

        public void Disconnect()   
        {
            // Stops any polling started by AutoConnect, so a pending or running check cannot rearm it.
            lock (_pollingSync)
            {
                _polling = false;
                _tmrFTDIcheck?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            ConnectedDescription = "NOT CONNECTED";
            ConnectedSN = string.Empty;
            _connState = ConnectionState.Disconnected;
            OnConnectionStateChanged(ConnectionState.Disconnected);

            // Close errors are ignored so this can run when nothing is open, as Connect() does on
            // every call.
            try
            {
                Ftdi.Close();
            }
            catch
            {
                // ignored
            }
        }

        public bool Connect(string targetsn)
        {
            if (Ftdi.OpenBySerialNumber(targetsn) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                LastError.ErrCode = ErrorCodes.Err_Target_CannotOpenDevice;
                return false;
            }

            Console.WriteLine("(FDDI Refresh) Managed Thread ID:" + Thread.CurrentThread.Name);

            // Besides checking the device, this fills ConnectedSN and ConnectedDescription from
            // the opened device.
            if (!IsTargetConnected)
            {
                Disconnect();
                LastError.ErrCode = ErrorCodes.Err_FTDI_NotAttached;
                return false;
            }

            if (!SetFTDIparemeters())
            {
                Disconnect();
                LastError.ErrCode = ErrorCodes.Err_FTDI_SetParameters;
                return false;
            }

            _connState = ConnectionState.Connected;
            OnConnectionStateChanged(ConnectionState.Connected);

            return true;
        }


        public bool Connect()
        {
            uint ftdiDeviceCount = 0;

            // Starts from a closed handle. This stops any polling timer and raises Disconnected
            // before the new attempt, so listeners see Disconnected, then Connected.
            Disconnect();

            LastError.FTDIList = string.Empty;
            // Determine the number of FTDI devices connected to the machine
            if (Ftdi.GetNumberOfDevices(ref ftdiDeviceCount) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                return false;
            }

            if (ftdiDeviceCount == 0)
            {
                LastError.ErrCode = ErrorCodes.Err_FTDI_NotAttached;
                return false;
            }

            if (!ConnectFTDI(ftdiDeviceCount))
            {
                return false;
            }

            _connState = ConnectionState.Connected;
            OnConnectionStateChanged(ConnectionState.Connected);

            return true;
        }


        public void AutoConnect()
        {
            //reset Last FTDIC_count to trigger ftdi evaluation after start
            _ftdiDeviceCountlast = 10000000;
            // The sentinel count set above differs from any real device count. The first tick
            // therefore sees the count as changed and, from Disconnected, moves to Connecting when
            // any device is present. The timer is armed only once the field holds it, since each
            // check uses the field; the first check then runs at once on a thread-pool thread, so
            // events from polling are raised there, not on the caller's thread.
            _polling = true;
            _tmrFTDIcheck = new Timer(ftdiAutoCheck, null, Timeout.Infinite, 1000);
            _tmrFTDIcheck.Change(0, 1000) ; //check every seconds
        }

        private uint _ftdiDeviceCountlast;


        public bool GetTargets(out List<TargetInfo> targetlist)
        {
            targetlist = new List<TargetInfo>();
            uint ftdiDeviceCount = 0;
            
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            // Determine the number of FTDI devices connected to the machine
            ftStatus = Ftdi.GetNumberOfDevices(ref ftdiDeviceCount);

            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                return false;
            }
            // No device is not a failure here: it returns true with an empty list, though ErrCode
            // is still set.
            if (ftdiDeviceCount == 0)
            {
               LastError.ErrCode = ErrorCodes.Err_FTDI_NotAttached;
                return true;
            }

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

            // Populate our device list
            try
            {
                ftStatus = Ftdi.GetDeviceList(ftdiDeviceList);
            }
            catch
            {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                return false;
            }

            // IDs are 1-based and count only matching devices. For example, with three devices
            // where the second does not match, the other two get IDs 1 and 2.
            uint id = 1;

            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                for (uint i = 0; i < ftdiDeviceCount; i++)
                {
                    // The filter is matched as a prefix of the device description.
                    if(ftdiDeviceList[i].Description.StartsWith(TargetDescrFilter))
                        targetlist.Add(new TargetInfo(){ID = id++,Description = ftdiDeviceList[i].Description, SN = ftdiDeviceList[i].SerialNumber});
                }
            }
            else
            {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                return false;
            }

            return true;
        }

        #endregion connection



        #region Read/Write




        /// <summary>
        /// Write write exactly txlength byte to FTDIC
        /// </summary>
        /// <param name="tx"></param>
        /// <returns></returns>
        public FTDI_CommExitCodes Write(byte[] tx)
        {
            uint bytesWritten = 0;          // no of bytes written to device
            int txlen = tx.Length;

            // Writes a byte array to the connected FTD2XX device
            if (Ftdi.Write(tx, txlen, ref bytesWritten) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FTDI_CommExitCodes.ERR_WRITE;
            }


            // A short write counts as a failure and is not retried.
            if (bytesWritten != txlen)
            {
                return FTDI_CommExitCodes.ERR_WRITE;
            }

            return FTDI_CommExitCodes.SUCCESS;
        }

        /// <summary>
        /// reads all available chars from FTDIC
        /// </summary>
        /// <param name="rx"></param>
        /// <returns></returns>
        protected FTDI_CommExitCodes Read(ref byte[] rx)
        {
            if (Ftdi == null)
            {
                return FTDI_CommExitCodes.ERR_OPEN;
            }

            uint bytesRead = 0;         //no of bytes read from device"


            //read all remaining chars

            uint remainingRX = 0;

            if (Ftdi.GetRxBytesAvailable(ref remainingRX) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FTDI_CommExitCodes.ERR_READ;
            }

            // Sized to what is waiting right now. With nothing waiting, rx becomes an empty array
            // and the call still returns SUCCESS.
            rx = new byte[remainingRX];

            // Read from the device
            if (Ftdi.Read(rx, remainingRX, ref bytesRead) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FTDI_CommExitCodes.ERR_READ;
            }


            return FTDI_CommExitCodes.SUCCESS;

        }


        /// <summary>
        /// Write data to the ftdi COM port and read the answer
        /// </summary>
        /// <param name="rx"></param>
        /// <param name="rxlen"></param>
        /// <returns></returns>
        protected FTDI_CommExitCodes ExchangeData(byte[] tx,int txlen, byte[] rx, out int rxlen)
        {
            uint bytesWritten = 0;          // no of bytes written to device
            rxlen = 0;

            // Writes a byte array to the connected FTD2XX device
            if (Ftdi.Write(tx, txlen, ref bytesWritten) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FTDI_CommExitCodes.ERR_WRITE;
            }

            uint bytesRead = 0; // no of bytes read from device"
            

            // Read from the device
            if (Ftdi.Read(rx, (uint)rx.Length, ref bytesRead) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return FTDI_CommExitCodes.ERR_READ;
            }

            // Ftdi.Read waits until rx is full or ReadTimeout runs out, so zero bytes means no
            // reply came in time. A partial reply still returns SUCCESS, with rxlen below
            // rx.Length.
            if (bytesRead == 0)
            {
                return FTDI_CommExitCodes.ERR_TIMEOUT;
            }

            rxlen = (int) bytesRead;
            return FTDI_CommExitCodes.SUCCESS;
            
        }
        #endregion Read/Write

        #region private


        /// <summary>
        /// detects and connects (if conditions are fitted, the FTDIC port
        /// </summary>
        /// <param name="ftdiDeviceCount"></param>
        /// <returns></returns>
        private bool ConnectFTDI(uint ftdiDeviceCount)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            LastError.ErrCode = ErrorCodes.Err_OK;

             var targetDescriptions = new ArrayList();

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
             // Populate our device list
             try
             {
                ftStatus = Ftdi.GetDeviceList(ftdiDeviceList);
             }
             catch
             {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                return false;
             }

            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
             {
                 for (uint i = 0; i < ftdiDeviceCount; i++)
                 {
                    if (ftdiDeviceList[i].Description.StartsWith(TargetDescrFilter))
                        targetDescriptions.Add(ftdiDeviceList[i].Description);
                 } 
             }
             else
             {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                return false;
             }

            if (targetDescriptions.Count == 0)
             {
                LastError.ErrCode = ErrorCodes.Err_Target_NotAttached;
                // On failure the full device dump is kept so the caller can show what was found.
                LastError.FTDIList = ftdiListToText(ftdiDeviceList, ftdiDeviceCount);
                return false;
             }

            // Exactly one match is required because the device is opened by its description text,
            // which cannot single out one of several boards with the same description.
            if (targetDescriptions.Count > 1)
            {
                LastError.ErrCode = ErrorCodes.Err_Target_ToManySameAttached;
                LastError.FTDIList = ftdiListToText(ftdiDeviceList, ftdiDeviceCount);
                return false;
            }

            // Opens by description, not serial number, since only descriptions were collected
            // above.
            ftStatus = Ftdi.OpenByDescription((string)targetDescriptions[0]);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                LastError.ErrCode = ErrorCodes.Err_Target_CannotOpenDevice;
                LastError.FTDIList = ftdiListToText(ftdiDeviceList, ftdiDeviceCount);
                return false;
            }

            Console.WriteLine("(FDDI Refresh) Managed Thread ID:" + Thread.CurrentThread.Name);

            if (!IsTargetConnected)
            {
                Disconnect();
                LastError.ErrCode = ErrorCodes.Err_FTDI_NotAttached;
                return false;
            }

            if (!SetFTDIparemeters())
            {
                Disconnect();
                LastError.ErrCode = ErrorCodes.Err_FTDI_SetParameters;
                return false;
            }

            return true;

        }

        
        #region ftdiAutoCheck



        //detects the number of tagets, cancles, if no target are attched or more than one of Device Name is attached
        private void ftdiAutoCheck(object state)
        {
            // Stop the timer while this check runs, so a slow device query cannot let the next
            // tick start and overlap with this one. It is re-armed at the end.
            _tmrFTDIcheck.Change(Timeout.Infinite, Timeout.Infinite);
            //detect device count
            uint ftdiDeviceCount = 0;

            // Determine the number of FTDI devices connected to the machine
            if (Ftdi.GetNumberOfDevices(ref ftdiDeviceCount) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                LastError.ErrCode = ErrorCodes.Err_FTDI_GetList;
                _connState = ConnectionState.Error;
            }

            switch (_connState)
            {
                case ConnectionState.Connected:
                    // Querying the device here also refreshes ConnectedSN and ConnectedDescription
                    // when it is still there. A device that is gone has its handle closed, so the
                    // open on its return does not leave the old one behind.
                    if (!IsTargetConnected)
                    {
                        _connState = ConnectionState.Disconnected;
                        Ftdi.Close();
                    }
                    break;

                case ConnectionState.Connecting:
                    if (ConnectFTDI(ftdiDeviceCount)) // try connect
                    {
                        _connState = ConnectionState.Connected;
                        _swFtdiRecognition.Stop();
                    }
                    else
                    {
                        // These two errors are retried until the window ends. Too many matches or
                        // any other error ends the attempt at once.
                        if (LastError.ErrCode == ErrorCodes.Err_Target_NotAttached
                            || LastError.ErrCode == ErrorCodes.Err_Target_CannotOpenDevice)
                        {
                            // The 10 s window counts from the last change in device count, because
                            // the stopwatch is restarted below whenever the count changes. Until
                            // then a missing or unopenable target is retried on every tick.
                            if (_swFtdiRecognition.ElapsedMilliseconds > 10000) //10 Sec
                            {
                                _swFtdiRecognition.Stop();
                                _connState = ConnectionState.NotConnected;
                            }
                        }
                        else if (LastError.ErrCode == ErrorCodes.Err_Target_ToManySameAttached)
                        {
                            _swFtdiRecognition.Stop();
                            _connState = ConnectionState.ToManyConnected;
                        }
                        else
                        {
                            _swFtdiRecognition.Stop();
                            _connState = ConnectionState.Error;
                        }
                    }
                    break;

                case ConnectionState.NotConnected:
                case ConnectionState.ToManyConnected:
                // These states retry only when the device count differs from the last tick. With
                // the same devices attached the state stays put; for example, two matching boards
                // stay ToManyConnected until one is unplugged.
                case ConnectionState.Disconnected:      // detect re-connect
                    if (ftdiDeviceCount > 0)
                    {
                        if (ftdiDeviceCount != _ftdiDeviceCountlast)
                        {
                            _connState = ConnectionState.Connecting;
                            _swFtdiRecognition.Start();
                        }
                    }

                    break;
                // This callback does not leave Error. Only Connect or Disconnect set another
                // state.
                case ConnectionState.Error:
                    break;

            }

            // The event fires once per change, not on every tick. Any state other than Connected
            // clears the shown description and serial number.
            if (_connStateLast != _connState)
            {
                if (_connState != ConnectionState.Connected)
                {
                    ConnectedDescription = "NOT CONNECTED";
                    ConnectedSN = string.Empty;
                }

                OnConnectionStateChanged(_connState);
                _connStateLast = _connState;
            }


            //restart _swFtdiRecognition if ftdidecicecount change --> wait if more than one devices are discoverd
            if (_ftdiDeviceCountlast != ftdiDeviceCount)
            {
                // Restarting here also covers the tick that entered Connecting, so the wait starts
                // fresh whenever devices are added or removed.
                _swFtdiRecognition.Restart();
                _ftdiDeviceCountlast = ftdiDeviceCount;
            }

            // Re-arm only after the whole check, so there is one second between the end of one
            // check and the start of the next; not when Disconnect stopped polling while it ran.
            lock (_pollingSync)
                if (_polling)
                    _tmrFTDIcheck.Change(1000, 1000);
        }




        #endregion ftdiAutoCheck


        


        
        #region serialport parameter
        /// <summary>
        /// set the serialport parameters
        /// </summary>
        /// <returns></returns>
        public bool SetFTDIparemeters()
        {

            // Configure port parameters
            if (Ftdi.SetBaudRate((uint)Baud) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            if (Ftdi.SetDataCharacteristics(DataBits, StopBits, Parity) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }



            if (Ftdi.SetTimeouts(ReadTimeout, WriteTimeout) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            // A 2 ms latency timer passes short replies to the host quickly instead of holding
            // them until the adapter's buffer fills.
            if (Ftdi.SetLatency(2) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            // Purge last, so bytes received before or during configuration are dropped and the
            // first read sees only new data.
            if (Ftdi.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_RX) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            return true;
        }
        #endregion


        private string ftdiListToText(FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList, uint ftdicount)
        {
            StringBuilder sb = new StringBuilder();
            for (uint i = 0; i < ftdicount; i++)
            {
                sb.AppendLine("Device Index: " + i.ToString());
                // Flags, ID and location ID are printed in hexadecimal.
                sb.AppendLine("Flags: " + String.Format("{0:x}",ftdiDeviceList[i].Flags));
                sb.AppendLine("Type: " + ftdiDeviceList[i].Type.ToString());
                sb.AppendLine("ID: " + string.Format("{0:x}", ftdiDeviceList[i].ID));
                sb.AppendLine("Location ID: " + string.Format("{0:x}", ftdiDeviceList[i].LocId));
                sb.AppendLine("Serial Number: " + ftdiDeviceList[i].SerialNumber.ToString());
                sb.AppendLine("Description: " + ftdiDeviceList[i].Description.ToString());
                sb.AppendLine(); 
            }
            return sb.ToString();
        }

        #endregion method



        #region Event Helpers


        protected virtual void OnConnectionStateChanged(ConnectionState e)
        {
            ConnectionStateChanged?.Invoke(this, e);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Event Helpers
    }






    /// <summary>
    /// One entry returned by GetTargets. Only Selected raises PropertyChanged, so bindings do not
    /// see changes to the other properties.
    /// </summary>
    public class TargetInfo : INotifyPropertyChanged
    {

        public uint ID { get; set; }
        public string Description { get; set; }
        public string SN { get; set; }

        private bool _selected;

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TargetInfo()
        {
        }
    }

}
