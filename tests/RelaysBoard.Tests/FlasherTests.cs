using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FTD2XX_NET;
using FTDI_Handler;
using STM32_Flasher;
using STM32_Flasher.DataEntities;
using Xunit;
using UploadStatusType = STM32_Flasher.STM32FXXX_Flasher.UploadStatusType;

namespace RelaysBoard.Tests
{
    /// <summary>
    /// FirmwareParser and STM32FXXX_Flasher as SettingsWindow joins them, on a board that FTDIHandler
    /// opened as the relay link does.
    /// </summary>
    public class FlasherTests
    {
        // An extended linear address record (0x0800), 16 bytes at 0x08000000, 5 at 0x08001000, a
        // start-address record and the end.
        private const string Hex = ":020000040800F2\n:10000000000102030405060708090A0B0C0D0E0F78\n:05100000DEADBEEF01B2\n:0400000508000000EF\n:00000001FF\n";

        /// <summary>
        /// xUnit builds the class anew for each test, so each test gets a fresh, unconnected
        /// handler.
        /// </summary>
        private readonly FTDIHandler _handler = new FTDIHandler { TargetDescrFilter = "Relay-Board" };

        public FlasherTests()
        {
            UsbBus.UnplugAll();
        }

        [Fact]
        public async Task A_hex_file_is_written_to_its_addresses()
        {
            RB10Board board = UsbBus.Plug("Relay-Board-RDP", "RB001");
            Assert.True(_handler.Connect());
            FirmwareParser parser = Parse(Hex, FWSourceType.STM_HEX);
            Assert.True(parser.LoadNewFirmware());
            // The flasher is given the Ftdi object that Connect opened, not a device of its own.
            STM32FXXX_Flasher flasher = new STM32FXXX_Flasher(parser.Firmware, _handler.Ftdi);
            Assert.True(flasher.Init(FWTargetMCU.RB10));
            List<STM32FXXX_Flasher.UploadStatusEventArgs> reports = new List<STM32FXXX_Flasher.UploadStatusEventArgs>();
            flasher.UploadStatus += (s, e) => reports.Add(e);
            flasher.NumberOfTries = 3;

            await flasher.UploadFirmwareAsync();

            Assert.Contains(reports, e => e.UploadStatus == UploadStatusType.StatusMessage && e.Message == "Verifying");
            Assert.Contains(reports, e => e.UploadStatus == UploadStatusType.StatusMessage && e.Message == null);
            Assert.Equal(UploadStatusType.Success, reports.Last().UploadStatus);
            flasher.DeInit();
            byte[] flash = board.Flash;
            Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(), flash.Take(16).ToArray());
            // The second record starts at 0x08001000, which is offset 0x1000 from FlashBase
            // 0x08000000. Its five bytes land there, and the sixth byte is still the erased 0xFF,
            // so nothing past the record was programmed.
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0x01, 0xFF }, flash.Skip(0x1000).Take(6).ToArray());
            // The board runs its firmware again, started by the reset pin, on the relay link's settings.
            uint count = 0, read = 0;
            _handler.Ftdi.GetRxBytesAvailable(ref count);
            byte[] answer = new byte[count];
            _handler.Ftdi.Read(answer, count, ref read);
            Assert.Equal("BOOTUP:0:UNDEFINED:2\n", Encoding.ASCII.GetString(answer));
            _handler.Disconnect();
        }

        [Fact]
        public void Parser_rules()
        {
            FirmwareParser bin = new FirmwareParser(new MemoryStream(new byte[] { 0x12, 0x34, 0xAB, 0xCD, 0xEF }), FWSourceType.BIN);
            // The CPLD_HEXX text holds the same five bytes as the BIN stream, split over lines
            // with spaces, mixed case and CRLF. Both must give equal Data, and this format yields
            // no address.
            FirmwareParser hexx = Parse("12 34\n AB cd\r\nEF\n", FWSourceType.CPLD_HEXX);
            Assert.True(bin.LoadNewFirmware());
            Assert.True(hexx.LoadNewFirmware());
            Assert.Equal(bin.Firmware.Data, hexx.Firmware.Data);
            Assert.Null(hexx.Firmware.Address);

            // The second record's checksum does not match, and the error message starts with the
            // number of the failing line.
            FormatException wrongChecksum = Assert.Throws<FormatException>(() => Parse(":020000040800F2\n:03000000010203F6\n", FWSourceType.STM_HEX).LoadNewFirmware());
            Assert.StartsWith("Line 2", wrongChecksum.Message);
            // A file holding only the end record yields no firmware, so LoadNewFirmware returns
            // false instead of throwing.
            Assert.False(Parse(":00000001FF\n", FWSourceType.STM_HEX).LoadNewFirmware());
        }

        [Fact]
        public async Task Errors_of_the_upload()
        {
            UsbBus.Plug("Relay-Board-RDP", "RB001");
            Assert.True(_handler.Connect());
            FirmwareParser tooLarge = new FirmwareParser(new MemoryStream(new byte[0x10001]), FWSourceType.BIN);
            Assert.True(tooLarge.LoadNewFirmware());
            // Init refuses a 0x10001-byte image, which is one byte more than the board's 0x10000
            // bytes of flash.
            Assert.False(new STM32FXXX_Flasher(tooLarge.Firmware, _handler.Ftdi).Init(FWTargetMCU.RB10));

            FirmwareParser parser = Parse(Hex, FWSourceType.STM_HEX);
            Assert.True(parser.LoadNewFirmware());
            STM32FXXX_Flasher flasher = new STM32FXXX_Flasher(parser.Firmware, _handler.Ftdi);
            Assert.True(flasher.Init(FWTargetMCU.RB10));
            // NumberOfTries is recorded at each isError report. Starting from 3, the values 2 and
            // 1 come before the final Failed.
            List<int> triesLeft = new List<int>();
            UploadStatusType last = UploadStatusType.Success;
            flasher.UploadStatus += (s, e) =>
            {
                if (e.UploadStatus == UploadStatusType.isError)
                    triesLeft.Add(flasher.NumberOfTries);
                last = e.UploadStatus;
            };
            flasher.NumberOfTries = 3;
            // Unplugging after Init leaves the upload with no board to talk to, so its exchanges
            // fail.
            UsbBus.UnplugAll();

            await flasher.UploadFirmwareAsync();

            Assert.Equal(new List<int> { 2, 1 }, triesLeft);
            Assert.Equal(UploadStatusType.Failed, last);
            _handler.Disconnect();
        }

        /// <summary>
        /// Wraps the text as ASCII bytes in a MemoryStream, the input a FirmwareParser takes.
        /// </summary>
        private static FirmwareParser Parse(string text, FWSourceType type)
        {
            return new FirmwareParser(new MemoryStream(Encoding.ASCII.GetBytes(text)), type);
        }
    }
}
