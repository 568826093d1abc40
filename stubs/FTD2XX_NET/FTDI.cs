// STAND-IN for FTDI's D2XX .NET wrapper (FTD2XX_NET.dll), which no package registry serves. It has only
// the members this project calls, written from those calls; the devices it opens are the RB10 boards
// that UsbBus holds. On Windows with real boards the projects reference FTDI's own FTD2XX_NET.dll instead.
using System;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,      // no device is open on this object
            FT_DEVICE_NOT_FOUND,    // no plugged device fits the open call
            FT_IO_ERROR,            // the open device has been unplugged
            FT_INVALID_PARAMETER
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public FT_DEVICE Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT_PURGE
        {
            public const uint FT_PURGE_RX = 0x01;
        }

        public class FT_BIT_MODES
        {
            public const byte FT_BIT_MODE_RESET = 0x00;
            public const byte FT_BIT_MODE_CBUS_BITBANG = 0x20;
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
            public const byte FT_PARITY_EVEN = 2;
        }

        private RB10Board _device;   // the open device, null while none is open

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)UsbBus.Boards.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            RB10Board[] boards = UsbBus.Boards;
            for (int i = 0; i < devicelist.Length; i++)
            {
                // A board unplugged since GetNumberOfDevices leaves a blank entry.
                RB10Board board = i < boards.Length ? boards[i] : null;
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Type = FT_DEVICE.FT_DEVICE_232R,
                    ID = 0x04036001,
                    LocId = (uint)i + 1,
                    SerialNumber = board?.SerialNumber ?? string.Empty,
                    Description = board?.Description ?? string.Empty
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return open(board => board.SerialNumber == serialnumber);
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return open(board => board.Description == description);
        }

        /// <summary>
        /// Opening again replaces the handle; the device stays open on this object until Close or
        /// until it is unplugged.
        /// </summary>
        private FT_STATUS open(Func<RB10Board, bool> fits)
        {
            _device = UsbBus.Boards.FirstOrDefault(fits);
            return _device == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (_device == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            _device = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDescription(ref string description)
        {
            string text = null;
            FT_STATUS status = onDevice(board => text = board.Description);
            if (status == FT_STATUS.FT_OK)
                description = text;
            return status;
        }

        public FT_STATUS GetSerialNumber(ref string serialnumber)
        {
            string text = null;
            FT_STATUS status = onDevice(board => text = board.SerialNumber);
            if (status == FT_STATUS.FT_OK)
                serialnumber = text;
            return status;
        }

        public FT_STATUS SetBaudRate(uint baudrate)
        {
            return onDevice(board => board.Baud = baudrate);
        }

        public FT_STATUS SetDataCharacteristics(byte databits, byte stopbits, byte parity)
        {
            return onDevice(board => { board.DataBits = databits; board.Parity = parity; });
        }

        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout)
        {
            return onDevice(board => board.ReadTimeout = readtimeout);
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return onDevice(board => { });
        }

        public FT_STATUS Purge(uint purgemask)
        {
            return onDevice(board =>
            {
                if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0)
                    board.PurgeToHost();
            });
        }

        /// <summary>
        /// CBUS bit-bang: the mask's high nibble makes pins outputs, its low nibble gives their levels.
        /// CBUS0 drives NRST (pulled up while an input), CBUS1 drives BOOT0 (pulled down).
        /// </summary>
        public FT_STATUS SetBitMode(byte mask, byte bitmode)
        {
            bool outNrst = (mask & 0x10) != 0, outBoot0 = (mask & 0x20) != 0;
            if (bitmode == FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG)
                return onDevice(board => board.SetPins(!outNrst || (mask & 0x01) != 0, outBoot0 && (mask & 0x02) != 0));
            if (bitmode == FT_BIT_MODES.FT_BIT_MODE_RESET)
                return onDevice(board => board.SetPins(true, false));
            return FT_STATUS.FT_INVALID_PARAMETER;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS status = onDevice(board => board.Receive(dataBuffer, numBytesToWrite));
            if (status == FT_STATUS.FT_OK)
                numBytesWritten = (uint)numBytesToWrite;
            return status;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            int count = 0;
            FT_STATUS status = onDevice(board => count = board.ToHostCount);
            rxQueue = (uint)count;
            return status;
        }

        /// <summary>
        /// Waits until the count asked for has come or the read timeout has run out, then gives what
        /// came, with FT_OK.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            int count = 0;
            FT_STATUS status = onDevice(board => count = board.TakeToHost(dataBuffer, (int)numBytesToRead));
            numBytesRead = (uint)count;
            return status;
        }

        private FT_STATUS onDevice(Action<RB10Board> action)
        {
            RB10Board board = _device;
            if (board == null)
                return FT_STATUS.FT_INVALID_HANDLE;
            if (!board.Plugged)
                return FT_STATUS.FT_IO_ERROR;
            action(board);
            return FT_STATUS.FT_OK;
        }
    }
}
