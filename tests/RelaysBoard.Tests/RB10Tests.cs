using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using FTDI_Handler;
using Helpers;
using RelaysBoard_Control;
using RelaysBoard_Control.DataEntities;
using RelaysBoard_Control.RB10_Comm;
using RelaysBoard_Control.RB10_Manager;
using Xunit;

namespace RelaysBoard.Tests
{
    /// <summary>
    /// RB10 joined as MainViewModel.connectTarget joins it, on stand-in boards.
    /// </summary>
    public class RB10Tests : IDisposable
    {
        private readonly BlockingCollection<ConnectionState> _states = new BlockingCollection<ConnectionState>();
        private readonly BlockingCollection<string> _failures = new BlockingCollection<string>();
        private readonly BlockingCollection<string> _reboots = new BlockingCollection<string>();
        private readonly RB10 _rb10;

        public RB10Tests()
        {
            UsbBus.UnplugAll();
            _rb10 = new RB10(SerialConnectionType.FTDI);
            _rb10.Baud = FTD2XX_Constants.BAUDRATE.Baud115200;
            _rb10.ConnectionStateChanged += (s, e) => _states.Add(e);
            _rb10.CommunicationFailed += (s, e) => _failures.Add(e);
            _rb10.McuRebooted += (s, e) => _reboots.Add(e);
            _rb10.TargetDescrFilter = Constants.FTDI_PROGRAMMER_USBDESCTIPTION;
        }

        /// <summary>
        /// xUnit calls Dispose after each test, so no connection or queue is carried into the next
        /// one.
        /// </summary>
        public void Dispose()
        {
            _rb10.StopCommunication();
            _rb10.Disconnect();
        }

        /// <summary>
        /// Plugs one board and waits for the Connecting and Connected states that AutoConnect
        /// raises as it opens that board.
        /// </summary>
        private RB10Board PlugAndConnect()
        {
            RB10Board board = UsbBus.Plug("Relay-Board-RDP", "RB001");
            _rb10.AutoConnect();
            Assert.Equal(ConnectionState.Connecting, FTDIHandlerTests.Next(_states));
            Assert.Equal(ConnectionState.Connected, FTDIHandlerTests.Next(_states));
            return board;
        }

        [Fact]
        public void Connecting_enables_the_board_events()
        {
            PlugAndConnect();

            Assert.True(_rb10.SetEVT(RB10_STATE.ON));
            Assert.Equal("RB001", _rb10.ConnectedSN);
        }

        [Fact]
        public void Outputs_switch_the_board_and_read_back()
        {
            RB10Board board = PlugAndConnect();

            Assert.True(_rb10.SetRelay(2, RB10_STATE.ON));
            Assert.True(_rb10.SetBUS(RB10_STATE.ON));
            Assert.True(_rb10.SetUSB(2, RB10_STATE.ON));
            Assert.True(_rb10.SetLED(3, RB10_STATE.ON));

            Assert.True(board.IsOn("REL", 2) && board.IsOn("BUS", 0) && board.IsOn("USB", 2) && board.IsOn("LED", 3));
            Assert.False(board.IsOn("REL", 1));
            Eventually(() => _rb10.REL2 == RB10_STATE.ON && _rb10.BUS == RB10_STATE.ON && _rb10.USB2 == RB10_STATE.ON && _rb10.LED3 == RB10_STATE.ON);

            // After ResetProperties, the Get calls must bring the properties back to ON from the
            // board's answers.
            _rb10.ResetProperties();
            Assert.True(_rb10.GetRelay(2));
            Assert.True(_rb10.GetBUS());
            Assert.True(_rb10.GetUSB(2));
            Assert.True(_rb10.GetLED(3));
            Eventually(() => _rb10.REL2 == RB10_STATE.ON && _rb10.BUS == RB10_STATE.ON && _rb10.USB2 == RB10_STATE.ON && _rb10.LED3 == RB10_STATE.ON);
        }

        [Fact]
        public void Inputs_and_button_reach_the_properties()
        {
            RB10Board board = PlugAndConnect();
            board.SetInput(1, true);
            board.SetInput(3, true);

            Assert.True(_rb10.GetInputs());
            Eventually(() => _rb10.IN1 == RB10_STATE.ON && _rb10.IN3 == RB10_STATE.ON);
            Assert.Equal(RB10_STATE.OFF, _rb10.IN2);

            Assert.True(_rb10.SetEVT(RB10_STATE.ON));
            board.SetInput(8, true);
            board.SetButton(true);
            Eventually(() => _rb10.IN8 == RB10_STATE.ON && _rb10.BTN == RB10_STATE.ON);
        }

        [Fact]
        public void GetVersion_sets_Version()
        {
            RB10Board board = PlugAndConnect();
            board.Version = "2.10";

            Assert.True(_rb10.GetVersion());
            Eventually(() => _rb10.Version == "2.10");
        }

        [Fact]
        public void ResetMCU_restarts_the_board()
        {
            RB10Board board = PlugAndConnect();
            Assert.True(_rb10.SetRelay(1, RB10_STATE.ON));

            Assert.True(_rb10.ResetMCU());

            string reason;
            Assert.True(_reboots.TryTake(out reason, TimeSpan.FromSeconds(2)));
            Assert.Equal(((int)BootMessage.SoftwareReset).ToString(), reason);
            Assert.False(board.IsOn("REL", 1));
        }

        [Fact]
        public void Two_boards_wait_for_the_choice()
        {
            UsbBus.Plug("Relay-Board-RDP", "RB001");
            UsbBus.Plug("Relay-Board-RDP", "RB002");
            _rb10.AutoConnect();
            Assert.Equal(ConnectionState.Connecting, FTDIHandlerTests.Next(_states));
            // Two matching boards give ToManyConnected. No board is opened until Connect names
            // one.
            Assert.Equal(ConnectionState.ToManyConnected, FTDIHandlerTests.Next(_states));

            List<TargetInfo> targets;
            Assert.True(_rb10.GetTargets(out targets));
            Assert.Equal(new[] { "RB001", "RB002" }, targets.Select(t => t.SN));

            Assert.True(_rb10.Connect("RB002"));
            Assert.Equal(ConnectionState.Connected, FTDIHandlerTests.Next(_states));
            Assert.Equal("RB002", _rb10.ConnectedSN);
            Assert.True(_rb10.SetEVT(RB10_STATE.ON));
        }

        [Fact]
        public void Unplugging_stops_the_communication()
        {
            // Restarts the queue as MainViewModel._rb10_CommunicationFailed does.
            _rb10.CommunicationFailed += (s, e) => { Thread.Sleep(20); _rb10.StartCommunication(); };
            RB10Board board = PlugAndConnect();

            UsbBus.Unplug(board);

            string failure;
            // Unplugging raises CommunicationFailed and then Disconnected. The restart done by the
            // handler above then finds no board, SetRelay fails, and no second failure comes
            // within a second.
            Assert.True(_failures.TryTake(out failure, TimeSpan.FromSeconds(2)));
            Assert.Equal(ConnectionState.Disconnected, FTDIHandlerTests.Next(_states));
            Assert.False(_rb10.IsTargetConnected);
            Assert.False(_rb10.SetRelay(1, RB10_STATE.ON));
            Assert.False(_failures.TryTake(out failure, TimeSpan.FromSeconds(1)));

            // Polling is still on, so plugging the board again reconnects it without any call to
            // Connect.
            UsbBus.Plug("Relay-Board-RDP", "RB001");
            Assert.Equal(ConnectionState.Connecting, FTDIHandlerTests.Next(_states));
            Assert.Equal(ConnectionState.Connected, FTDIHandlerTests.Next(_states));
            Assert.True(_rb10.SetRelay(1, RB10_STATE.ON));
        }

        [Fact]
        public void Communication_errors()
        {
            RB10Board board = PlugAndConnect();

            Assert.False(_rb10.SetRelay(5, RB10_STATE.ON));
            Assert.Equal("Timeout", _rb10.LastError);

            string failure;
            // An unknown command in a frame raises CommunicationFailed. The test restarts the
            // queue with StartCommunication after each failure before going on.
            board.Send("XYZ:1:ON:\n");
            Assert.True(_failures.TryTake(out failure, TimeSpan.FromSeconds(2)));

            _rb10.StartCommunication();
            // A VER answer whose text is 64 characters long is reported as Msg_ToLong.
            board.Send("VER:0:UNDEFINED:" + new string('1', 64) + "\n");
            Assert.True(_failures.TryTake(out failure, TimeSpan.FromSeconds(2)));
            Assert.Contains("Msg_ToLong", failure);

            _rb10.StartCommunication();
            // After the second restart, commands are answered again.
            Assert.True(_rb10.SetEVT(RB10_STATE.ON));
        }

        [Fact]
        public void A_frame_of_the_wrong_length_is_dropped()
        {
            RB10Board board = UsbBus.Plug("Relay-Board-RDP", "RB001");
            // RB10CommD2XX is used alone, without RB10, so its framing can be read one message at
            // a time.
            RB10CommD2XX link = new RB10CommD2XX { TargetDescrFilter = Constants.FTDI_PROGRAMMER_USBDESCTIPTION };
            Assert.True(link.Connect());
            link.Start();

            // "REL:1" with its newline and the empty line are both too short. Only the full frame
            // after them comes out as Msg_OK, with its newline kept in Data.
            board.Send("REL:1\n\nREL:1:ON:\n");

            RB10RecvMSG message;
            Assert.Equal(RB10RecvStatus.Msg_ToShort, NextMessage(link, out message));
            Assert.Equal(RB10RecvStatus.Msg_ToShort, NextMessage(link, out message));
            Assert.Equal(RB10RecvStatus.Msg_OK, NextMessage(link, out message));
            Assert.Equal("REL:1:ON:\n", message.Data);
            link.Stop();
            link.Disconnect();
        }

        /// <summary>
        /// Polls ReadMessage every 10 ms while the queue is empty, for up to two seconds. After
        /// that it returns the last status, Msg_QueueEmpty.
        /// </summary>
        private static RB10RecvStatus NextMessage(IRB10Comm link, out RB10RecvMSG message)
        {
            RB10RecvStatus status;
            Stopwatch waited = Stopwatch.StartNew();
            while ((status = link.ReadMessage(out message)) == RB10RecvStatus.Msg_QueueEmpty && waited.ElapsedMilliseconds < 2000)
                Thread.Sleep(10);
            return status;
        }

        [Fact]
        public void Settings_are_saved_and_read_back()
        {
            string file = Path.GetTempFileName();
            XmlSerializerHelper<RelayBoard_Options> xmlO = new XmlSerializerHelper<RelayBoard_Options>();

            // Saving and reading back must give the same COMmodeEnabled, COMport and WndTopMost
            // values.
            xmlO.Save(file, new RelayBoard_Options { COMmodeEnabled = true, COMport = "COM7", WndTopMost = true });
            RelayBoard_Options options = xmlO.Read(file);

            Assert.True(options.COMmodeEnabled && options.WndTopMost);
            Assert.Equal("COM7", options.COMport);
            // A cut-off document makes XmlSerializer throw InvalidOperationException, and
            // ThrowsAny also accepts a subclass of it.
            File.WriteAllText(file, "<RelayBoard_Options><COMport>");
            Assert.ThrowsAny<InvalidOperationException>(() => xmlO.Read(file));
            File.Delete(file);
        }

        /// <summary>
        /// Checks the condition every 10 ms and fails the test once two seconds pass without it
        /// holding.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(waited.ElapsedMilliseconds < 2000, "the state did not come");
                Thread.Sleep(10);
            }
        }
    }
}
