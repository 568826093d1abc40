/*
 * Backs the main relay-board window in WPF: bindable properties drive a loading panel, a status
 * message, the connection indicator and a board-selection list, and commands toggle relays, BUS,
 * USB ports and LEDs through an RB10 instance. The constructor prepares the settings folder, reads
 * the XML options, then calls connectTarget, which builds an RB10 for either COM or direct mode
 * and starts auto-connection. RB10 reports back through three events. Connection-state changes are
 * moved onto the UI dispatcher, and on Connected the board's events are enabled and every input
 * and output is read on a background task. The settings dialog can tear down the current RB10,
 * save the options and build a new one, so _rb10 is the shared object every command acts on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FTDI_Handler;
using Helpers;
using RelaysBoard_Control.DataEntities;
using RelaysBoard_Control.RB10_Manager;
using WPFCommon;
using WPFCommonControls;

namespace RelaysBoard_Control.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        #region PROPERTIES  
        /// <summary>
        /// Shows the loading panel; Connecting sets it true, and most other outcomes (status
        /// messages, errors, the panel's close command) set it false.
        /// </summary>
        private bool _panelLoading; public bool PanelLoading
        {
            get { return _panelLoading; }
            set { _panelLoading = value; OnPropertyChanged("PanelLoading"); }
        }
        //
        public string PanelMainMessage
        {
            get { return _panelMainMessage; }
            set { _panelMainMessage = value; OnPropertyChanged("PanelMainMessage"); }
        } private string _panelMainMessage = "Main Loading Message";
        //
        public string PanelSubMessage
        {
            get { return _panelSubMessage; }
            set { _panelSubMessage = value; OnPropertyChanged("PanelSubMessage"); }
        } private string _panelSubMessage = "Sub Loading Message";
        //
        private bool _statusMsgShow; public bool StatusMsgShow
        {
            get { return _statusMsgShow; }
            set { _statusMsgShow = value; OnPropertyChanged("StatusMsgShow"); }
        }
        /// <summary>
        /// Caption, text, type and visibility of the status message are always set together, with
        /// StatusMsgShow last, so the panel appears only after its content is in place.
        /// </summary>
        public string StatusMsgCaption
        {
            get { return _statusMsgCaption; }
            set { _statusMsgCaption = value; OnPropertyChanged("StatusMsgCaption"); }
        } private string _statusMsgCaption = "Message caption";
        //
        public string StatusMsgText
        {
            get { return _statusMsgText; }
            set { _statusMsgText = value; OnPropertyChanged("StatusMsgText"); }
        } private string _statusMsgText = "Message text";
        //
        private PanelMessageType _statusMsgType; public PanelMessageType StatusMsgType
        {
            get { return _statusMsgType; }
            set { _statusMsgType = value; OnPropertyChanged("StatusMsgType"); }
        }
        public int StatusMsgDuration
        {
            get { return _statusMsgDuration; }
            set { _statusMsgDuration = value; OnPropertyChanged("StatusMsgDuration"); }
        } private int _statusMsgDuration = 2000;
        //
        private BitmapImage _connectedImage; public BitmapImage ConnectedImage
        {
            get { return _connectedImage; }
            set { _connectedImage = value; OnPropertyChanged("ConnectedImage"); }
        }
        private SolidColorBrush _connectedDscrForeground; public SolidColorBrush ConnectedDscrForeground
        {
            get { return _connectedDscrForeground; }
            set { _connectedDscrForeground = value; OnPropertyChanged("ConnectedDscrForeground"); }
        }
        private System.Windows.FontWeight _connectedFontWeight; public System.Windows.FontWeight ConnectedFontWeight
        {
            get { return _connectedFontWeight; }
            set { _connectedFontWeight = value; OnPropertyChanged("ConnectedFontWeight"); }
        }
        //
        private List<TargetInfo> _connectedTargetList; public List<TargetInfo> ConnectedTargetList
        {
            // Filled only in the ToManyConnected case from RB10.GetTargets, and used as the source
            // of the board-selection list.
            get { return _connectedTargetList; }
            set { _connectedTargetList = value; OnPropertyChanged("ConnectedTargetList"); }
        }
        //
        private TargetInfo _selectedTarget; public TargetInfo SelectedTarget
        {
            // The board picked in the selection window; Execute_ConnectTargetCMD reads its SN and
            // does nothing while it is null.
            get { return _selectedTarget; }
            set { _selectedTarget = value; OnPropertyChanged("SelectedTarget"); }
        }
        //
        private Visibility _targetSelWndVisibility; public Visibility TargetSelWndVisibility
        {
            // Hidden at startup, made Visible for ToManyConnected, and hidden again once a board
            // is chosen.
            get { return _targetSelWndVisibility; }
            set { _targetSelWndVisibility = value; OnPropertyChanged("TargetSelWndVisibility"); }
        }
        //
        private RB10 __rb10; public RB10 _rb10
        {
            get => __rb10;
            // Raises "_rb10" so bindings that go through this property see the new instance each
            // time connectTarget replaces it.
            set { __rb10 = value; OnPropertyChanged("_rb10"); }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each command is a RelayCommand wrapping one Execute_ method assigned in the constructor.
        /// </summary>
        public ICommand ConnectTargetCMD { get; private set; }
        public ICommand SettingsCMD { get; private set; }
        public ICommand Rel1CMD { get; private set; }
        public ICommand Rel2CMD { get; private set; }
        public ICommand Rel3CMD { get; private set; }
        public ICommand Rel4CMD { get; private set; }
        public ICommand BusCMD { get; private set; }
        public ICommand Usb1CMD { get; private set; }
        public ICommand Usb2CMD { get; private set; }
        public ICommand LED1CMD { get; private set; }
        public ICommand LED2CMD { get; private set; }
        public ICommand LED3CMD { get; private set; }
        public ICommand RstCMD { get; private set; }
        public ICommand StatusMsgCloseCMD { get; private set; }
        public ICommand PanelCloseCommand { get; private set; }
        public ICommand CloseWindowCommand { get; private set; }
        #endregion

        /// <summary>
        /// Raised by OnPropertyChanged with the literal property name, which must match the
        /// property exactly for a binding to refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Replaced by readOptions when the settings file loads, and changed and saved by
        /// Execute_SettingsCMD; connectTarget reads COMmodeEnabled and COMport from it.
        /// </summary>
        public RelayBoard_Options Options { get; set; } = new RelayBoard_Options();
        private object queuesync = 1;

        /// <summary>
        /// Needs Application.Current.MainWindow to exist when it runs, because it subscribes to its
        /// Closing event first. Options must be read before connectTarget, since the COM or direct
        /// choice comes from them. If reading fails, Options keeps the instance it already had, and
        /// the return value of createRootDirectory is not checked.
        /// </summary>
        public MainViewModel()
        {
            // Events
            Application.Current.MainWindow.Closing += MainWindow_Closing;
            // Commands
            ConnectTargetCMD = new RelayCommand(Execute_ConnectTargetCMD);
            // RelayCommand is built here with only an execute delegate.
            SettingsCMD = new RelayCommand(Execute_SettingsCMD);
            Rel1CMD = new RelayCommand(Execute_Rel1CMD);
            Rel2CMD = new RelayCommand(Execute_Rel2CMD);
            Rel3CMD = new RelayCommand(Execute_Rel3CMD);
            Rel4CMD = new RelayCommand(Execute_Rel4CMD);
            BusCMD = new RelayCommand(Execute_BusCMD);
            Usb1CMD = new RelayCommand(Execute_Usb1CMD);
            Usb2CMD = new RelayCommand(Execute_Usb2CMD);
            LED1CMD = new RelayCommand(Execute_Led1CMD);
            LED2CMD = new RelayCommand(Execute_Led2CMD);
            LED3CMD = new RelayCommand(Execute_Led3CMD);
            RstCMD = new RelayCommand(Execute_RstCMD);
            StatusMsgCloseCMD = new RelayCommand(Execute_StatusMsgCloseCMD);
            PanelCloseCommand = new RelayCommand(Execute_PanelCloseCMD);
            // Init
            TargetSelWndVisibility = Visibility.Hidden;
            // Startup shows the same off icon as the NotConnected and Disconnected states.
            ConnectedImage = new BitmapImage(new Uri("pack://application:,,,/;component/Img/Usboff.png"));
            // Uses the same grey look as the NotConnected and Disconnected states.
            ConnectedDscrForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFC2C2C2");
            ConnectedFontWeight = System.Windows.FontWeights.Normal;
            // Windows root folder
            createRootDirectory();
            // Read options file
            if (!readOptions())
            {
                // Shown only when the settings file exists but cannot be deserialized; a missing
                // file counts as success in readOptions.
                MessageBox.Show("Cannot read RelayBoard settings file" + Environment.NewLine + "The application will start in direct access mode to the target board (no COM ports will be used)", "Relayboard Control", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            // Start
            connectTarget();
        }

        #region Commands Executes
        /// <summary>
        /// Each toggle reads the cached REL1 value on _rb10: ON becomes OFF, and any other value
        /// becomes ON. For example, with REL1 OFF it asks SetRelay(1, ON). On failure the status
        /// panel shows the operation name and LastError.
        /// </summary>
        private void Execute_Rel1CMD(object obj)
        {
            // The new state comes from the cached property, not from a fresh read of the board.
            RB10_STATE newstate = _rb10.REL1 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetRelay(1, newstate))
            {
                showCommunicationError("Set REL1: " + _rb10.LastError);
            }
        }

        private void Execute_Rel2CMD(object obj)
        {
            RB10_STATE newstate = _rb10.REL2 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetRelay(2, newstate))
            {
                showCommunicationError("Set REL2: " + _rb10.LastError);
            }
        }

        private void Execute_Rel3CMD(object obj)
        {
            RB10_STATE newstate = _rb10.REL3 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetRelay(3, newstate))
            {
                showCommunicationError("Set REL3: " + _rb10.LastError);
            }
        }

        private void Execute_Rel4CMD(object obj)
        {
            RB10_STATE newstate = _rb10.REL4 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetRelay(4, newstate))
            {
                showCommunicationError("Set REL4: " + _rb10.LastError);
            }
        }

        /// <summary>
        /// Works like the relay toggles, but for the BUS output through SetBUS.
        /// </summary>
        private void Execute_BusCMD(object obj)
        {
            RB10_STATE newstate = _rb10.BUS == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetBUS(newstate))
            {
                showCommunicationError("Set BUS: " + _rb10.LastError);
            }
        }

        /// <summary>
        /// Works like the relay toggles; the number passed to SetUSB selects USB port 1 or 2.
        /// </summary>
        private void Execute_Usb1CMD(object obj)
        {
            RB10_STATE newstate = _rb10.USB1 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetUSB(1, newstate))
            {
                showCommunicationError("Set USB1: " + _rb10.LastError);
            }
        }

        private void Execute_Usb2CMD(object obj)
        {
            RB10_STATE newstate = _rb10.USB2 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetUSB(2, newstate))
            {
                showCommunicationError("Set USB2: " + _rb10.LastError);
            }
        }

        /// <summary>
        /// Works like the relay toggles; the number passed to SetLED selects LED 1, 2 or 3.
        /// </summary>
        private void Execute_Led1CMD(object obj)
        {
            RB10_STATE newstate = _rb10.LED1 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetLED(1, newstate))
            {
                showCommunicationError("Set LED1: " + _rb10.LastError);
            }
        }

        private void Execute_Led2CMD(object obj)
        {
            RB10_STATE newstate = _rb10.LED2 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetLED(2, newstate))
            {
                showCommunicationError("Set LED2: " + _rb10.LastError);
            }
        }

        private void Execute_Led3CMD(object obj)
        {
            RB10_STATE newstate = _rb10.LED3 == RB10_STATE.ON ? RB10_STATE.OFF : RB10_STATE.ON;
            if (!_rb10.SetLED(3, newstate))
            {
                showCommunicationError("Set LED3: " + _rb10.LastError);
            }
        }

        /// <summary>
        /// Asks the board to reset its MCU; the reboot is then handled in _rb10_McuRebooted when
        /// RB10 raises McuRebooted.
        /// </summary>
        private void Execute_RstCMD(object obj)
        {
            if (!_rb10.ResetMCU())
            {
                showCommunicationError("Reset RelayBoard: " + _rb10.LastError);
            }
        }

        /// <summary>
        /// Without a SelectedTarget the selection window stays open for the choice. The selection
        /// window is hidden before connecting.
        /// </summary>
        public void Execute_ConnectTargetCMD(object obj)
        {
            if (SelectedTarget == null)
                return;

            TargetSelWndVisibility = Visibility.Hidden;

            // The outcome is reported later through ConnectionStateChanged rather than by a return
            // value.
            _rb10.Connect(SelectedTarget.SN);
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, and the dialog's values are compared with
        /// Options afterwards. The connection is rebuilt when a non-null port differs from the
        /// saved one, or when the COM mode flag changed. For example, turning COM mode off with no
        /// port selected makes the condition true, and the else branch then saves COMmodeEnabled
        /// false with an empty port.
        /// </summary>
        public void Execute_SettingsCMD(object obj)
        {
            SettingsWindow dlg = new SettingsWindow(Options, _rb10);
            // Only the dialog takes the topmost setting here; the AlwaysOnTop result is saved
            // further down.
            dlg.Topmost = Options.WndTopMost;

            dlg.ShowDialog();

            // Restart communication if needed
            if ((dlg.COMport != null && dlg.COMport != Options.COMport) || (dlg.COMmodeEna != Options.COMmodeEnabled))
            {
                // Communication is stopped and the board disconnected before connectTarget creates
                // a new RB10, so the old instance is no longer talking to the port.
                _rb10.StopCommunication();
                _rb10.Disconnect();

                if (dlg.COMport != null)
                {
                    Options.COMmodeEnabled = dlg.COMmodeEna;
                    Options.COMport = dlg.COMport;
                }
                else
                {
                    // A null COMport always falls back to direct mode, whatever the dialog's COM
                    // flag said.
                    Options.COMmodeEnabled = false;
                    Options.COMport = string.Empty;
                }

                if (!writeOptions())
                {
                    MessageBox.Show("Cannot save settings file", "Relayboard Control", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

                connectTarget();
            }

            // Widow option change ?
            if (dlg.AlwaysOnTop != Options.WndTopMost)
            {
                // Apply the new option

                Options.WndTopMost = dlg.AlwaysOnTop;

                // Saved separately, so a change to only the topmost option still writes the file.
                if (!writeOptions())
                {
                    MessageBox.Show("Cannot save settings file", "Relayboard Control", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            // Runs after every closing of the dialog, whether or not anything changed, and reads
            // states through whatever _rb10 is current at that point.
            Task.Run(() =>
            {
                queryStates();
            }
            );
        }

        private void Execute_PanelCloseCMD(object obj)
        {
            PanelLoading = false;
        }

        private void Execute_StatusMsgCloseCMD(object obj)
        {
            this.StatusMsgShow = false;
        }

        /// <summary>
        /// Stops communication and disconnects when the main window is closing; nothing here
        /// cancels the close.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _rb10.StopCommunication();
            _rb10.Disconnect();
        }

        #endregion
        #region OTHERS FUNCTIONS
        /// <summary>
        /// Turns board-side events on with SetEVT(ON); callers read _rb10.LastError when this
        /// returns false.
        /// </summary>
        private bool enableRB10Events()
        {

            // Enable events
            if (!_rb10.SetEVT(RB10_STATE.ON))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads every input and output in a fixed order: inputs, REL1 to REL4, BUS, USB1 and USB2,
        /// BTN, LED1 to LED3, then version. GetInputs always runs. Before each later read
        /// IsTargetConnected is checked again, and the method returns at the first check that finds
        /// the board gone. For example, if the board is unplugged after GetRelay(2) fails, that
        /// failure is reported, the REL3 check returns, and no further errors are shown. A failed
        /// read that leaves the board connected is reported, and the sequence continues.
        /// </summary>
        private void queryStates()
        {
            if (!_rb10.GetInputs())
            {
                showCommunicationError("Get inputs: " + _rb10.LastError);
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetRelay(1))
                {
                    showCommunicationError("Get REL1: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetRelay(2))
                {
                    showCommunicationError("Get REL2: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetRelay(3))
                {
                    showCommunicationError("Get REL3: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetRelay(4))
                {
                    showCommunicationError("Get REL4: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetBUS())
                {
                    showCommunicationError("Get BUS: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetUSB(1))
                {
                    showCommunicationError("Get USB1: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetUSB(2))
                {
                    showCommunicationError("Get USB2: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetBTN())
                {
                    showCommunicationError("Get BTN: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetLED(1))
                {
                    showCommunicationError("Get LED1: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetLED(2))
                {
                    showCommunicationError("Get LED2: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetLED(3))
                {
                    showCommunicationError("Get LED3: " + _rb10.LastError);
                }
            }
            else
            {
                return;
            }

            // The last read has no else branch, because nothing follows it.
            if (_rb10.IsTargetConnected)
            {
                if (!_rb10.GetVersion())
                {
                    showCommunicationError("Get Version: " + _rb10.LastError);
                }
            }

        }
        /// <summary>
        /// Shows the details in parentheses only while the target is connected. For example, "Get
        /// REL1: " plus LastError becomes that text in parentheses, but after a disconnect the text
        /// is just "Not connected".
        /// </summary>
        private void showCommunicationError(string details)
        {
            PanelLoading = false;
            StatusMsgCaption = "Communication error";
            StatusMsgText = _rb10.IsTargetConnected ? "(" + details + ")" : "Not connected";
            StatusMsgType = PanelMessageType.Warning;
            StatusMsgShow = true;
        }
        /// <summary>
        /// Returns true without touching Options when the file is missing, so the defaults stay. It
        /// returns false on any exception from reading, leaving Options unchanged.
        /// </summary>
        private bool readOptions()
        {
            XmlSerializerHelper<RelayBoard_Options> xmlO = new XmlSerializerHelper<RelayBoard_Options>();

            if (!File.Exists(Constants.RelaysBoardSettingsFile))
            {
                // Options file does not exist
                return true;
            }
            try
            {
                Options = xmlO.Read(Constants.RelaysBoardSettingsFile);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// CreateDirectory does nothing if the folder already exists. Only exceptions from Save are
        /// turned into false, because the directory creation sits outside the try.
        /// </summary>
        private bool writeOptions()
        {
            Directory.CreateDirectory(Constants.RelaysBoardSettingsDir);

            XmlSerializerHelper<RelayBoard_Options> xmlO = new XmlSerializerHelper<RelayBoard_Options>();
            try
            {
                xmlO.Save(Constants.RelaysBoardSettingsFile, Options);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only acts when the folder does not exist yet; an existing folder keeps its current
        /// permissions. Any exception shows a message box and returns false.
        /// </summary>
        private bool createRootDirectory()
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(Constants.SystartDir);
                if (!folder.Exists)
                {
                    // First create
                    folder.Create();
                    // Allow Users to modify content
                    if (isAdministrator())
                    {
                        DirectorySecurity DirSecurity = folder.GetAccessControl();
                        // Resolves the well-known built-in Users group SID, so the rule does not
                        // depend on a localized group name.
                        IdentityReference sid = (new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null)).Translate(typeof(SecurityIdentifier));
                        // FullControl for Users is inherited by sub-folders and files. InheritOnly
                        // means the rule applies to those children and not to the folder itself.
                        DirSecurity.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                        // The ACL change is only attempted when isAdministrator is true.
                        folder.SetAccessControl(DirSecurity);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("setup the root folder. LastDllErr: " + Environment.NewLine + ex.Message, "Relayboard Control", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            return true;
        }

        public static bool isAdministrator()
        {
            // Checks whether the current Windows identity is in the built-in Administrators role;
            // under UAC a process that is not elevated does not pass this check.
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Turns each pair of hex digits into one byte, upper or lower case, so "0A1F" gives {0x0A,
        /// 0x1F}. An odd length makes the last Substring throw ArgumentOutOfRangeException, and
        /// characters that are not hex make Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] ToByteArray(string HexString)
        {
            int NumberChars = HexString.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Each call builds a new RB10 and assigns it to _rb10. Both modes use 115200 baud and the
        /// same three handlers. In COM mode the filter is the saved COM port name; otherwise it is
        /// the USB description constant with the FTDI connection type. The handlers are attached
        /// before AutoConnect, so state changes that AutoConnect raises already reach them.
        /// </summary>
        private void connectTarget()
        {
            if (Options.COMmodeEnabled)
            {
                _rb10 = new RelaysBoard_Control.RB10_Manager.RB10(RelaysBoard_Control.DataEntities.SerialConnectionType.VCOM);
                _rb10.Baud = FTD2XX_Constants.BAUDRATE.Baud115200;
                _rb10.ConnectionStateChanged += _rb10_ConnectionStateChanged;
                _rb10.CommunicationFailed += _rb10_CommunicationFailed;
                _rb10.McuRebooted += _rb10_McuRebooted;
                _rb10.TargetDescrFilter = Options.COMport;
                _rb10.AutoConnect();
            }
            else
            {
                _rb10 = new RelaysBoard_Control.RB10_Manager.RB10(RelaysBoard_Control.DataEntities.SerialConnectionType.FTDI);
                _rb10.Baud = FTD2XX_Constants.BAUDRATE.Baud115200;
                _rb10.ConnectionStateChanged += _rb10_ConnectionStateChanged;
                _rb10.CommunicationFailed += _rb10_CommunicationFailed;
                _rb10.McuRebooted += _rb10_McuRebooted;
                _rb10.TargetDescrFilter = Constants.FTDI_PROGRAMMER_USBDESCTIPTION;
                _rb10.AutoConnect();
            }

        }

        #endregion
        #region EVENTS

        /// <summary>
        /// Runs when the board reports an MCU reboot. Cached properties are cleared, and version,
        /// button and inputs are re-read without checking their results. Board events are then
        /// enabled again, and a failure there shows the error icon and a fatal message and skips
        /// the reset notice.
        /// </summary>
        private void _rb10_McuRebooted(object sender, string bootmsg)
        {
            _rb10.ResetProperties();
            _rb10.GetVersion();
            _rb10.GetBTN();
            _rb10.GetInputs();

            // Enable Relayboard events
            if (!enableRB10Events())
            {
                showCommunicationError("Enable events on RelayBoard: " + _rb10.LastError);
                ConnectedImage = new BitmapImage(new Uri("pack://application:,,,/;component/Img/Usberr.png"));
                MessageBox.Show("Fatal error: cannot enable events on Relayboard" + Environment.NewLine + "Please restart the application!", "Relayboard Control", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // This notice comes only after events were enabled successfully.
            PanelLoading = false;
            StatusMsgCaption = "MCU RESET";
            StatusMsgText = "A MCU Reset is detected. The Input/Output state are set to defaults!";
            StatusMsgType = PanelMessageType.Warning;
            StatusMsgShow = true;
            string msg = string.Empty;
            int bootmsgval = -1;
            // A boot message that is not an integer leaves msg empty. Otherwise the number is cast
            // to BootMessage, its enum field is found by name through reflection, and the field's
            // first custom attribute is read as a DescriptionAttribute.
            if (int.TryParse(bootmsg, out bootmsgval))
            {
                BootMessage bm = (BootMessage)bootmsgval;
                var fi = bm.GetType().GetField(Enum.GetName(typeof(BootMessage), bm));
                var att = fi.GetCustomAttributes(true).FirstOrDefault() as System.ComponentModel.DescriptionAttribute;
                msg = att.Description;
            }
        }

        /// <summary>
        /// Shows the error, waits 20 ms on the thread that raised the event, and then restarts the
        /// communication queue on the same RB10 instance.
        /// </summary>
        private void _rb10_CommunicationFailed(object sender, string e)
        {
            PanelLoading = false;
            StatusMsgCaption = "Communication";
            StatusMsgText = "Communication failed. Restarting queue ..";
            StatusMsgType = PanelMessageType.Error;
            StatusMsgShow = true;
            System.Threading.Thread.Sleep(20);
            _rb10.StartCommunication();
        }

        private void _rb10_ConnectionStateChanged(object sender, ConnectionState e)
        {
            try
            {
                // The switch runs later on the UI thread through BeginInvoke, so this handler
                // returns at once. Exceptions thrown inside the queued delegate happen on the
                // dispatcher and are not caught by this try.
                Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    switch (e)
                    {
                        // On Connected the indicator is set before events are enabled. If enabling
                        // fails, the error icon replaces it and the return skips queryStates.
                        case ConnectionState.Connected:
                            PanelLoading = false;
                            StatusMsgCaption = "USB connection";
                            StatusMsgText = "Relays board is connected.";
                            StatusMsgType = PanelMessageType.Information;
                            StatusMsgShow = true;
                            ConnectedImage = new BitmapImage(new Uri("pack://application:,,,/;component/Img/Usbon.png"));
                            ConnectedDscrForeground = Brushes.Gray;
                            ConnectedFontWeight = System.Windows.FontWeights.Black;
                            // Enable Relayboard events
                            if (!enableRB10Events())
                            {
                                showCommunicationError("Enable events on RelayBoard: " + _rb10.LastError);
                                ConnectedImage = new BitmapImage(new Uri("pack://application:,,,/;component/Img/Usberr.png"));
                                MessageBox.Show("Fatal error: cannot enable events on Relayboard" + Environment.NewLine + "Please restart the application!", "Relayboard Control", MessageBoxButton.OK, MessageBoxImage.Hand);
                                return;
                            }
                            // The state queries run on a thread-pool thread, so the dispatcher
                            // callback finishes without waiting for them.
                            Task.Run(() =>
                            {
                                queryStates();
                            }
                            );
                            break;
                        // Only the loading panel is shown, with its messages set first; the
                        // indicator keeps its previous look until a final state arrives.
                        case ConnectionState.Connecting:
                            PanelMainMessage = "USB connection";
                            PanelSubMessage = "A new USB device is recognized. Please wait...";
                            PanelLoading = true;
                            break;
                        case ConnectionState.NotConnected:
                            PanelLoading = false;
                            StatusMsgCaption = "USB connection";
                            StatusMsgText = "No RelayBoard is detected.";
                            StatusMsgType = PanelMessageType.Warning;
                            StatusMsgShow = true;
                            ConnectedImage = new BitmapImage(new Uri("pack://application:,,,/;component/Img/Usboff.png"));
                            ConnectedDscrForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFC2C2C2");
                            ConnectedFontWeight = FontWeights.Normal;
                            break;
                        // Unlike NotConnected, Disconnected also clears RB10's cached states, so
                        // the toggle commands start again from reset values.
                        case ConnectionState.Disconnected:
                            _rb10.ResetProperties();
                            PanelLoading = false;
                            StatusMsgCaption = "USB connection";
                            StatusMsgText = "RelayBoard is disconnected.";
                            StatusMsgType = PanelMessageType.Warning;
                            StatusMsgShow = true;
                            ConnectedImage = new BitmapImage(new Uri("pack://application:,,,/;component/Img/Usboff.png"));
                            ConnectedDscrForeground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFC2C2C2");
                            ConnectedFontWeight = FontWeights.Normal;
                            break;
                        // The error state changes only the status message and leaves the
                        // connection icon as it was.
                        case ConnectionState.Error:
                            PanelLoading = false;
                            StatusMsgCaption = "USB connection";
                            StatusMsgText = "Connection error. Please Plug-out the board";
                            StatusMsgType = PanelMessageType.Error;
                            StatusMsgShow = true;
                            break;
                        // With several boards present, nothing connects here; the list is loaded
                        // and the selection window shown, and Execute_ConnectTargetCMD finishes
                        // the connection with the chosen serial number.
                        case ConnectionState.ToManyConnected:

                            // Wait for the choice among the available boards
                            PanelLoading = false;
                            // Get the list of connected boards
                            List<TargetInfo> info;
                            _rb10.GetTargets(out info);
                            ConnectedTargetList = info;
                            // Show the board selection window
                            TargetSelWndVisibility = Visibility.Visible;

                            break;
                    }
                }), null);
            }
            catch (ObjectDisposedException)
            {

            }
            catch (NullReferenceException)
            {

            }
        }
        #endregion


        #region COMMON TOOLS
        private void OnPropertyChanged(string propName)
        {
            // PropertyChanged is null while nothing is subscribed, so the check avoids calling a
            // null delegate.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

    }
}
