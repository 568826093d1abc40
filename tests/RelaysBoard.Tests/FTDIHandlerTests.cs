using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FTD2XX_NET;
using FTDI_Handler;
using Xunit;

// The stand-in's bus is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RelaysBoard.Tests
{
    public class FTDIHandlerTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so every test starts with an
        /// empty bus.
        /// </summary>
        public FTDIHandlerTests()
        {
            UsbBus.UnplugAll();
        }

        [Fact]
        public void Connect_opens_the_one_matching_board()
        {
            UsbBus.Plug("Other device", "X1");
            UsbBus.Plug("Relay-Board-RDP", "RB001");
            // The filter "Relay-Board" matches "Relay-Board-RDP" and not "Other device", so
            // exactly one board qualifies.
            FTDIHandler handler = new FTDIHandler { TargetDescrFilter = "Relay-Board" };
            List<ConnectionState> states = new List<ConnectionState>();
            handler.ConnectionStateChanged += (s, e) => states.Add(e);

            Assert.True(handler.Connect());

            Assert.Equal("Relay-Board-RDP", handler.ConnectedDescription);
            Assert.Equal("RB001", handler.ConnectedSN);
            // A successful Connect raises Disconnected first and then Connected, and this test
            // fixes that order.
            Assert.Equal(new List<ConnectionState> { ConnectionState.Disconnected, ConnectionState.Connected }, states);
            handler.Disconnect();
        }

        [Fact]
        public void Connect_fails_with_the_reason()
        {
            FTDIHandler handler = new FTDIHandler { TargetDescrFilter = "Relay-Board" };

            // With no device at all on the bus the reason is Err_FTDI_NotAttached. With only a
            // non-matching device it becomes Err_Target_NotAttached.
            Assert.False(handler.Connect());
            Assert.Equal(ErrorCodes.Err_FTDI_NotAttached, handler.LastError.ErrCode);

            UsbBus.Plug("Other device", "X1");
            Assert.False(handler.Connect());
            Assert.Equal(ErrorCodes.Err_Target_NotAttached, handler.LastError.ErrCode);

            UsbBus.Plug("Relay-Board-RDP", "RB001");
            UsbBus.Plug("Relay-Board-RDP", "RB002");
            // Two matching boards make a plain Connect fail with Err_Target_ToManySameAttached,
            // and FTDIList then names both serial numbers.
            Assert.False(handler.Connect());
            Assert.Equal(ErrorCodes.Err_Target_ToManySameAttached, handler.LastError.ErrCode);
            Assert.Contains("RB001", handler.LastError.FTDIList);
            Assert.Contains("RB002", handler.LastError.FTDIList);

            // An absent serial number gives Err_Target_CannotOpenDevice. Naming one of the two
            // matching boards opens it despite the duplicate.
            Assert.False(handler.Connect("RB999"));
            Assert.Equal(ErrorCodes.Err_Target_CannotOpenDevice, handler.LastError.ErrCode);
            Assert.True(handler.Connect("RB002"));
            Assert.Equal("RB002", handler.ConnectedSN);
            handler.Disconnect();
        }

        [Fact]
        public void GetTargets_numbers_the_matching_boards_from_1()
        {
            UsbBus.Plug("Relay-Board-RDP", "RB001");
            UsbBus.Plug("Other device", "X1");
            UsbBus.Plug("Relay-Board-RDP", "RB002");
            FTDIHandler handler = new FTDIHandler { TargetDescrFilter = "Relay-Board" };

            List<TargetInfo> targets;
            Assert.True(handler.GetTargets(out targets));

            // IDs count from 1 among the matching boards only, so the "Other device" plugged
            // between them gets no number.
            Assert.Equal(new uint[] { 1, 2 }, targets.Select(t => t.ID));
            Assert.Equal(new[] { "RB001", "RB002" }, targets.Select(t => t.SN));
        }

        [Fact]
        public void AutoConnect_follows_plugging_and_unplugging()
        {
            FTDIHandler handler = new FTDIHandler { TargetDescrFilter = "Relay-Board" };
            // States arrive while polling runs after AutoConnect has returned. They are therefore
            // gathered in a BlockingCollection and taken through Next with a timeout.
            BlockingCollection<ConnectionState> states = new BlockingCollection<ConnectionState>();
            handler.ConnectionStateChanged += (s, e) => states.Add(e);
            handler.AutoConnect();

            RB10Board board = UsbBus.Plug("Relay-Board-RDP", "RB001");
            Assert.Equal(ConnectionState.Connecting, Next(states));
            Assert.Equal(ConnectionState.Connected, Next(states));
            Assert.Equal("RB001", handler.ConnectedSN);

            // Disconnect while a check runs, here from the check's own Disconnected event, leaves
            // polling off: a board plugged afterwards is not opened.
            bool stopped = false;
            // The flag lets this handler call Disconnect only once. That Disconnect raises a
            // second Disconnected, which is why two of them are expected below.
            handler.ConnectionStateChanged += (s, e) =>
            {
                if (e == ConnectionState.Disconnected && !stopped)
                {
                    stopped = true;
                    handler.Disconnect();
                }
            };
            UsbBus.Unplug(board);
            Assert.Equal(ConnectionState.Disconnected, Next(states));
            Assert.Equal(ConnectionState.Disconnected, Next(states));
            UsbBus.Plug("Relay-Board-RDP", "RB001");
            ConnectionState later;
            // Three seconds with no state at all shows that no Connecting came for the board
            // plugged after Disconnect.
            Assert.False(states.TryTake(out later, TimeSpan.FromSeconds(3)), "polling went on after Disconnect");
        }

        [Fact]
        public void Write_hands_the_bytes_to_the_board()
        {
            RB10Board board = UsbBus.Plug("Relay-Board-RDP", "RB001");
            // No description filter is set here, and Connect still opens the only board on the
            // bus.
            FTDIHandler handler = new FTDIHandler();
            Assert.True(handler.Connect());

            Assert.Equal(FTDI_CommExitCodes.SUCCESS, handler.Write(Encoding.ASCII.GetBytes("REL:1:ON:\n")));

            Assert.Equal("REL:1:ON:\n", Encoding.ASCII.GetString(board.Received));
            handler.Disconnect();
        }

        /// <summary>
        /// Also used by RB10Tests. It waits up to five seconds for the next state and fails the
        /// test if none comes.
        /// </summary>
        internal static ConnectionState Next(BlockingCollection<ConnectionState> states)
        {
            ConnectionState state;
            Assert.True(states.TryTake(out state, TimeSpan.FromSeconds(5)), "no connection state change came");
            return state;
        }
    }
}
