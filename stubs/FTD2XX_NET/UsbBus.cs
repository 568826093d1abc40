// STAND-IN: the USB bus of the FTDI stand-in, one for the whole process. The boards named in the
// environment variable FTD2XX_DEVICES ("Description/SerialNumber" items separated by ';') are plugged
// at start; tests plug and unplug boards here.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public static class UsbBus
    {
        private static readonly List<RB10Board> _boards = new List<RB10Board>();

        static UsbBus()
        {
            string devices = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? string.Empty;
            foreach (string item in devices.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split('/');
                Plug(parts[0], parts.Length > 1 ? parts[1] : string.Empty);
            }
        }

        internal static RB10Board[] Boards
        {
            get { lock (_boards) return _boards.ToArray(); }
        }

        public static RB10Board Plug(string description, string serialNumber)
        {
            RB10Board board = new RB10Board(description, serialNumber);
            lock (_boards)
                _boards.Add(board);
            return board;
        }

        public static void Unplug(RB10Board board)
        {
            lock (_boards)
                _boards.Remove(board);
            board.Unplug();
        }

        public static void UnplugAll()
        {
            foreach (RB10Board board in Boards)
                Unplug(board);
        }
    }
}
