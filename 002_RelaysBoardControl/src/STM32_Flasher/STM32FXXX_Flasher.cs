using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;
using STM32_Flasher.DataEntities;

namespace STM32_Flasher
{
    /// <summary>
    /// Writes a firmware image to an STM32 through its system bootloader, on an FTDI link that is
    /// already open. The FTDI chip's CBUS pins drive the MCU: CBUS0 is NRST, CBUS1 is BOOT0.
    /// </summary>
    public class STM32FXXX_Flasher
    {
        public enum UploadStatusType
        {
            Success,
            StatusMessage,  // a phase's text, or null for each block written
            isError,        // an attempt failed; another one follows
            Failed          // no try is left
        }

        public class UploadStatusEventArgs : EventArgs
        {
            public UploadStatusType UploadStatus { get; }
            public string Message { get; }

            public UploadStatusEventArgs(UploadStatusType uploadStatus, string message)
            {
                UploadStatus = uploadStatus;
                Message = message;
            }
        }

        private const byte ACK = 0x79, NACK = 0x1F;
        private const byte CmdWrite = 0x31, CmdRead = 0x11, CmdErase = 0x43;
        private const int BlockSize = 256;

        // CBUS bit-bang masks: high nibble, the pins driven (CBUS0 and CBUS1); low nibble, their levels.
        private const byte PinsResetBoot0High = 0x32, PinsRunBoot0High = 0x33, PinsResetBoot0Low = 0x30;

        private readonly FirmwareImage _firmware;
        private readonly FTDI _ftdi;
        private uint _address;

        public int NumberOfTries { get; set; } = 1;

        public event EventHandler<UploadStatusEventArgs> UploadStatus;

        public STM32FXXX_Flasher(FirmwareImage firmware, FTDI ftdi)
        {
            _firmware = firmware;
            _ftdi = ftdi;
        }

        /// <summary>
        /// Takes the target's flash and sets the link for the bootloader (8 data bits, even parity, 1
        /// stop bit). False when the image does not fit the flash or the FTDI call fails.
        /// </summary>
        public bool Init(FWTargetMCU target)
        {
            uint flashBase = 0x08000000, flashSize = 0x10000;   // FWTargetMCU.RB10
            _address = _firmware.Address ?? flashBase;
            if (_address < flashBase || _address + (uint)_firmware.Data.Length > flashBase + flashSize)
                return false;
            return _ftdi.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_EVEN) == FTDI.FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Returns at once; the upload runs on a worker and reports through UploadStatus. A failed
        /// attempt costs one of NumberOfTries; after the last, the board goes back to its firmware
        /// and Failed is raised.
        /// </summary>
        public Task UploadFirmwareAsync()
        {
            return Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        upload();
                        raise(UploadStatusType.Success, null);
                        return;
                    }
                    catch (Exception ex)
                    {
                        if (--NumberOfTries > 0)
                        {
                            raise(UploadStatusType.isError, ex.Message);
                            continue;
                        }
                        DeInit();
                        raise(UploadStatusType.Failed, ex.Message);
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// BOOT0 low and a reset pulse, so the firmware starts; the link back to 8 data bits, no parity,
        /// 1 stop bit, then the CBUS pins given back.
        /// </summary>
        public void DeInit()
        {
            _ftdi.SetBitMode(PinsResetBoot0Low, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG);
            Thread.Sleep(10);
            _ftdi.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
            _ftdi.SetBitMode(0, FTDI.FT_BIT_MODES.FT_BIT_MODE_RESET);
        }

        private void upload()
        {
            raise(UploadStatusType.StatusMessage, "Starting the bootloader");
            check(_ftdi.SetBitMode(PinsResetBoot0High, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG), "set the CBUS pins");
            Thread.Sleep(10);
            check(_ftdi.SetBitMode(PinsRunBoot0High, FTDI.FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG), "set the CBUS pins");
            Thread.Sleep(50);
            check(_ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX), "purge");

            raise(UploadStatusType.StatusMessage, "Connecting to the bootloader");
            send(0x7F);
            expectAck("Sync", 1000);

            raise(UploadStatusType.StatusMessage, "Erasing the flash");
            command(CmdErase, "Erase");
            send(0xFF, 0x00);
            expectAck("Erase", 30000);

            raise(UploadStatusType.StatusMessage, "Writing");
            for (int offset = 0; offset < _firmware.Data.Length; offset += BlockSize)
            {
                byte[] block = blockAt(offset);
                command(CmdWrite, "Write");
                sendAddress(offset, "Write");
                byte[] frame = new[] { (byte)(block.Length - 1) }.Concat(block).ToArray();
                send(frame.Concat(new[] { xor(frame) }).ToArray());
                expectAck("Write at 0x" + (_address + offset).ToString("X8"), 1000);
                raise(UploadStatusType.StatusMessage, null);
            }

            raise(UploadStatusType.StatusMessage, "Verifying");
            for (int offset = 0; offset < _firmware.Data.Length; offset += BlockSize)
            {
                byte[] block = blockAt(offset);
                command(CmdRead, "Read");
                sendAddress(offset, "Read");
                send((byte)(block.Length - 1), (byte)((block.Length - 1) ^ 0xFF));
                expectAck("Read", 1000);
                if (!receive(block.Length, 1000).SequenceEqual(block))
                    throw new IOException("Verification failed in the block at 0x" + (_address + offset).ToString("X8"));
            }
        }

        /// <summary>At most BlockSize bytes, padded with 0xFF (erased flash) to a multiple of 4.</summary>
        private byte[] blockAt(int offset)
        {
            int length = Math.Min(BlockSize, _firmware.Data.Length - offset);
            byte[] block = Enumerable.Repeat((byte)0xFF, (length + 3) / 4 * 4).ToArray();
            Array.Copy(_firmware.Data, offset, block, 0, length);
            return block;
        }

        private void command(byte code, string what)
        {
            send(code, (byte)(code ^ 0xFF));
            expectAck(what, 1000);
        }

        private void sendAddress(int offset, string what)
        {
            uint address = _address + (uint)offset;
            byte[] bytes = { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address };
            send(bytes.Concat(new[] { xor(bytes) }).ToArray());
            expectAck(what + " address", 1000);
        }

        private static byte xor(byte[] bytes)
        {
            return bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));
        }

        private void send(params byte[] bytes)
        {
            uint written = 0;
            check(_ftdi.Write(bytes, bytes.Length, ref written), "write");
        }

        private void expectAck(string what, int timeoutMs)
        {
            byte answer = receive(1, timeoutMs)[0];
            if (answer != ACK)
                throw new IOException(what + ": the bootloader answered " + (answer == NACK ? "NACK" : "0x" + answer.ToString("X2")));
        }

        private byte[] receive(int count, int timeoutMs)
        {
            byte[] buffer = new byte[count];
            int got = 0;
            Stopwatch waited = Stopwatch.StartNew();
            while (got < count)
            {
                byte[] part = new byte[count - got];
                uint read = 0;
                check(_ftdi.Read(part, (uint)part.Length, ref read), "read");
                Array.Copy(part, 0, buffer, got, read);
                got += (int)read;
                if (got < count && waited.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("No answer from the bootloader");
            }
            return buffer;
        }

        private static void check(FTDI.FT_STATUS status, string what)
        {
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new IOException("FTDI " + what + ": " + status);
        }

        private void raise(UploadStatusType type, string message)
        {
            UploadStatus?.Invoke(this, new UploadStatusEventArgs(type, message));
        }
    }
}
