/*
 * Provides a WPF settings dialog that binds to itself and uploads new firmware to the relay board.
 * The constructor copies the saved options into properties that raise PropertyChanged for the XAML
 * bindings. A firmware update runs in a fixed order: the file's extension is mapped to a
 * FWSourceType, FirmwareParser loads the file, and an STM32FXXX_Flasher is built over RB10.Ftdi.
 * RB10 communication is then stopped, and the upload starts asynchronously. The flasher's status
 * events are marshalled back to the UI thread, which restarts RB10 communication on success or
 * failure. The visibility of the progress grid serves as the shared busy flag that blocks closing
 * the window.
 */
using RelaysBoard_Control.RB10_Manager;
using STM32_Flasher;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RelaysBoard_Control
{
	/// <summary>
	/// Interaction logic for SettingsWindow.xaml
	/// </summary>
	public partial class SettingsWindow : Window, INotifyPropertyChanged
	{
		public RB10 RB10 { get; set; }
		private List<string> _comPortsAvailable;
		private string _comPort;
		private bool _comModeEna;
		private bool _alwaysOnTop;
		private STM32FXXX_Flasher _stm_flasher;
		/// <summary>
		/// True when COM port mode is off in the saved options; firmware update is allowed only in
		/// this mode, and the value is fixed for the window's lifetime.
		/// </summary>
		private bool _d2xxmode;

		public string COMport
		{
			get { return _comPort;}
			set { _comPort = value; OnPropertyChanged("COMport");}
		}

		public List<string> COMportsAvailable
		{
			get { return _comPortsAvailable; }
			set { _comPortsAvailable = value; OnPropertyChanged("COMportsAvailable"); }
		}

		public bool COMmodeEna
		{
			get { return _comModeEna; }
			set { _comModeEna = value; OnPropertyChanged("COMmodeEna"); }
		}

		public bool AlwaysOnTop
		{
			get { return _alwaysOnTop; }
			set { _alwaysOnTop = value; OnPropertyChanged("AlwaysOnTop"); }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
			}
		}

		public SettingsWindow(DataEntities.RelayBoard_Options options, RB10 rb10)
		{
			this.InitializeComponent();
			lblVersion.Text = Constants.Version;
			_d2xxmode = !options.COMmodeEnabled;
			this.RB10 = rb10;
			this.DataContext = this;

			if (options.COMmodeEnabled)
			{
				this.COMmodeEna = true;
				// The list is seeded with only the saved port so the combo box can show the
				// current selection before the user first opens the drop-down.
				this.COMportsAvailable = new List<string> { options.COMport };
				this.COMport = options.COMport;
			}
			this.AlwaysOnTop = options.WndTopMost;
		}

		public SettingsWindow()
		{
		}

		private void VisitUs_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://www.relayboard-vendor.example/relais-board");
		}

		private void ComPorts_DropDownOpened(object sender, EventArgs e)
		{
			List<string> temp = new List<string>();
			foreach (string s in System.IO.Ports.SerialPort.GetPortNames())
			{
				temp.Add(s);
			}
			// A new list is assigned on each drop-down opening rather than mutating the old one,
			// so the setter raises PropertyChanged and the binding reloads.
			this.COMportsAvailable = temp;
		}

		private void btnFWupdate_Click(object sender, RoutedEventArgs e)
		{
			if(_d2xxmode)
			{
				tbStatus.Clear();
				uploadFirmware();
				return;
			}
			MessageBox.Show("Тhe firmware update is only possible when the control is performed direct via RDP driver." + Environment.NewLine + "Тo achieve this please switch access mode by following these steps:" + Environment.NewLine + "1. Turn off the COM port mode option" + Environment.NewLine + "2. Close this window" + Environment.NewLine + "3. Open settings window again.", "Relay Board Control", MessageBoxButton.OK, MessageBoxImage.Information);
        }

		private void uploadFirmware()
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Filter = "firmware files (*.bin; *.hex; *.hexx; *.srec; *.mot; *.s19; *.s28; *.s37)|*.bin; *.hex; *.hexx; *.srec; *.mot; *.s19; *.s28; *.s37" + "|All files (*.*)|*.*";
			dlg.FilterIndex = 1;

			// ShowDialog returns bool?, so a cancelled dialog (false) negates to true and the
			// method returns before any state changes.
			if ((!dlg.ShowDialog()) == true) return;

			FWSourceType resource = FWSourceType.NON;
			string ext = Path.GetExtension(dlg.FileName);
			// Matching is case-insensitive through ToUpper, so "fw.Hex" selects STM_HEX. S-record
			// extensions are recognised but rejected with a message.
			if (ext.ToUpper()==".BIN")  {resource = FWSourceType.BIN; }
			else if (ext.ToUpper() == ".HEX") { resource = FWSourceType.STM_HEX; }
			else if (ext.ToUpper() == ".HEXX") { resource = FWSourceType.CPLD_HEXX; }
			else if (ext.ToUpper() == ".SREC" || ext.ToUpper() == ".MOT" || ext.ToUpper() == ".S19" || ext.ToUpper() == ".S28" || ext.ToUpper() == ".S37") { resource = FWSourceType.SREC;
																												MessageBox.Show("Unsupported firmware type", "Relay Board Control", MessageBoxButton.OK, MessageBoxImage.Stop); 
																												return; }
			else { MessageBox.Show("The firmware source file has an unknown extension", "Relay Board Control", MessageBoxButton.OK, MessageBoxImage.Stop);  return;}			

			Stream firmware = null;

			try
			{
				// The grid is shown before parsing so Window_Closing refuses to close during the
				// update. The catch hides it again, and later the Success or Failed status hides
				// it.
				gridFWupdateInProgress.Visibility = Visibility.Visible;

				if ((firmware = new System.IO.StreamReader(dlg.FileName).BaseStream) != null)
				{
					using (firmware)
					{
						FirmwareParser fwParser = new FirmwareParser(firmware, resource);

						if (fwParser.LoadNewFirmware())
						{
							_stm_flasher = new STM32FXXX_Flasher(fwParser.Firmware, RB10.Ftdi);

							if (_stm_flasher.Init(STM32_Flasher.DataEntities.FWTargetMCU.RB10))
							{
								// The handler is attached before UploadFirmwareAsync so no early
								// status is lost. RB10 communication is stopped first so the
								// board's link is free for the bootloader.
								_stm_flasher.UploadStatus += _stm_flasher_UploadStatus;
								_stm_flasher.NumberOfTries = Constants.NuberOfRetries;
                                RB10.StopCommunication();
                                _stm_flasher.UploadFirmwareAsync();
							}
							else
								throw new InvalidOperationException("The firmware does not fit the relay board, or its link cannot be set for the bootloader");
						}
						else
							throw new InvalidDataException("The firmware file holds no firmware");
					}
				}
			}
			catch (Exception ex)
			{
				gridFWupdateInProgress.Visibility = Visibility.Hidden;
				MessageBox.Show("An error occurs durring update" + Environment.NewLine + ex.Message, "Relay Board Control", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void _stm_flasher_UploadStatus(object sender, STM32FXXX_Flasher.UploadStatusEventArgs e)
		{
			try
			{
				// Status events may come from the flasher's worker, so the UI work is queued to
				// the dispatcher and runs later on the UI thread.
				Application.Current.Dispatcher.BeginInvoke(new ThreadStart(delegate
				{
					switch (e.UploadStatus)
					{
						case STM32_Flasher.STM32FXXX_Flasher.UploadStatusType.Success:
							// The flasher is released before RB10 resumes communication. After a
							// 100 ms pause, the version label turns green if GetVersion succeeds
							// and red otherwise.
							_stm_flasher.DeInit();
							RB10.StartCommunication();
							Thread.Sleep(100);
							if (RB10.GetVersion())
								targetDeviceFWver.Foreground = new SolidColorBrush(Colors.Green);
							else
								targetDeviceFWver.Foreground = new SolidColorBrush(Colors.Red);
							gridFWupdateInProgress.Visibility = Visibility.Hidden;
							SystemSounds.Exclamation.Play();
							MessageBox.Show("Relayboard is successfully updated!", "Relay Board Control", MessageBoxButton.OK, MessageBoxImage.Information);
							break;
						case STM32_Flasher.STM32FXXX_Flasher.UploadStatusType.StatusMessage:
							// A status without text is drawn as a single dot, a progress tick on
							// the current line.
							if (e.Message == null)
								tbStatus.AppendText(".");
							else
								tbStatus.AppendText(Environment.NewLine + e.Message);
							break;
						case STM32_Flasher.STM32FXXX_Flasher.UploadStatusType.isError:
							// The retry number shown is the configured retries minus the flasher's
							// current NumberOfTries, for example 3 − 2 = 1.
							tbStatus.AppendText(string.Format("{0}Error occurs. {1}{0}{0}Retrying ({2}) ..", Environment.NewLine, e.Message, Constants.NuberOfRetries - _stm_flasher.NumberOfTries));
							break;
						case STM32_Flasher.STM32FXXX_Flasher.UploadStatusType.Failed:
							gridFWupdateInProgress.Visibility = Visibility.Hidden;
							// On failure, RB10 communication is restarted but the flasher is not
							// de-initialised, unlike in the success path.
							RB10.StartCommunication();
							SystemSounds.Exclamation.Play();
							MessageBox.Show("Update failed" + Environment.NewLine + e.Message, "Relay Board Control", MessageBoxButton.OK, MessageBoxImage.Error);
							break;
						default:
							break;
					}
				}));
			}
			catch (Exception) { }
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//if update in progress, the window closing is not allowed 
			e.Cancel = gridFWupdateInProgress.Visibility == Visibility.Visible;
		}

		/// <summary>
		/// Each appended status line scrolls the box to the end so the newest message stays in
		/// view.
		/// </summary>
		private void tbStatus_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			(sender as System.Windows.Controls.TextBox).ScrollToEnd();
		}
	}
}
