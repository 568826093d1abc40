// STAND-IN for an RB10 relay board behind its FTDI chip: the relay-board firmware and the STM32 system
// bootloader, as each talks over the link; tests read and change the board through its public members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace FTD2XX_NET
{
    public class RB10Board
    {
        public const uint FlashBase = 0x08000000;
        public const int FlashSize = 0x10000;

        // BOOTUP reasons: the numbers of the program's BootMessage members.
        public const int BootPowerOn = 0, BootSoftwareReset = 1, BootResetPin = 2;

        private const byte ACK = 0x79, NACK = 0x1F;
        private const byte CmdWrite = 0x31, CmdRead = 0x11, CmdErase = 0x43;

        private enum Program { InReset, Firmware, Bootloader }
        private enum Stage { Sync, Command, Erase, Address, WriteData, ReadLength }

        private readonly object _sync = new object();
        private readonly List<byte> _toHost = new List<byte>();     // sent by the board, not read yet
        private readonly List<byte> _received = new List<byte>();   // everything the host wrote
        private readonly List<byte> _pending = new List<byte>();    // received, not used yet by the MCU
        private readonly Dictionary<string, bool> _outputs = new Dictionary<string, bool>();
        private readonly byte[] _flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
        private Program _program;
        private Stage _stage;
        private byte _command;
        private int _offset;
        private int _inputs;
        private bool _button;
        private bool _events;

        // The link as the host set the FTDI chip; bytes sent with other settings are lost.
        internal uint Baud = 9600;
        internal byte DataBits = 8;
        internal byte Parity = FTDI.FT_PARITY.FT_PARITY_NONE;
        internal uint ReadTimeout;

        public string Description { get; }
        public string SerialNumber { get; }
        public string Version { get; set; } = "1.04";
        public bool Plugged { get; private set; } = true;

        internal RB10Board(string description, string serialNumber)
        {
            Description = description;
            SerialNumber = serialNumber;
            foreach (string output in new[] { "REL1", "REL2", "REL3", "REL4", "USB1", "USB2", "LED1", "LED2", "LED3", "BUS0" })
                _outputs[output] = false;
            lock (_sync)
                startFirmware(BootPowerOn);
        }

        #region For tests

        /// <summary>Every byte the host has written to the board.</summary>
        public byte[] Received
        {
            get { lock (_sync) return _received.ToArray(); }
        }

        public byte[] Flash
        {
            get { lock (_sync) return (byte[])_flash.Clone(); }
        }

        /// <summary>State of an output: IsOn("REL", 1), IsOn("BUS", 0).</summary>
        public bool IsOn(string command, int number)
        {
            lock (_sync) return _outputs[command + number];
        }

        /// <summary>Input 1..8 changes; with events on, the firmware reports it.</summary>
        public void SetInput(int number, bool on)
        {
            lock (_sync)
            {
                int inputs = on ? _inputs | 1 << (number - 1) : _inputs & ~(1 << (number - 1));
                if (inputs != _inputs && _events && _program == Program.Firmware)
                    send("IN", number, onOff(on), string.Empty);
                _inputs = inputs;
            }
        }

        public void SetButton(bool pressed)
        {
            lock (_sync)
            {
                if (pressed != _button && _events && _program == Program.Firmware)
                    send("BTN", 0, onOff(pressed), string.Empty);
                _button = pressed;
            }
        }

        /// <summary>The board sends these bytes as they are.</summary>
        public void Send(string raw)
        {
            lock (_sync)
                toHost(Encoding.ASCII.GetBytes(raw));
        }

        #endregion

        #region Driver side

        internal void Unplug()
        {
            lock (_sync)
            {
                Plugged = false;
                Monitor.PulseAll(_sync);
            }
        }

        internal int ToHostCount
        {
            get { lock (_sync) return _toHost.Count; }
        }

        internal void PurgeToHost()
        {
            lock (_sync)
                _toHost.Clear();
        }

        /// <summary>Waits for count bytes until the read timeout, then takes what came.</summary>
        internal int TakeToHost(byte[] buffer, int count)
        {
            lock (_sync)
            {
                DateTime deadline = DateTime.Now.AddMilliseconds(ReadTimeout);
                while (_toHost.Count < count && Plugged)
                {
                    TimeSpan left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        break;
                    Monitor.Wait(_sync, left);
                }
                int taken = Math.Min(count, _toHost.Count);
                _toHost.CopyTo(0, buffer, 0, taken);
                _toHost.RemoveRange(0, taken);
                return taken;
            }
        }

        internal void Receive(byte[] data, int count)
        {
            lock (_sync)
            {
                _received.AddRange(data.Take(count));
                if (DataBits != FTDI.FT_DATA_BITS.FT_BITS_8)
                    return;
                if (_program == Program.Firmware && Parity == FTDI.FT_PARITY.FT_PARITY_NONE && Baud == 115200)
                {
                    _pending.AddRange(data.Take(count));
                    firmwareReceive();
                }
                else if (_program == Program.Bootloader && Parity == FTDI.FT_PARITY.FT_PARITY_EVEN)
                {
                    // Bytes reach this stub's bootloader at any baud rate, since only the parity
                    // is checked. The real STM32 bootloader takes its rate from the 0x7F sync byte
                    // and then works at that rate.
                    _pending.AddRange(data.Take(count));
                    bootloaderReceive();
                }
            }
        }

        /// <summary>
        /// NRST low holds the MCU in reset; on release it runs the bootloader when BOOT0 is high,
        /// else its firmware.
        /// </summary>
        internal void SetPins(bool nrst, bool boot0)
        {
            lock (_sync)
            {
                if (!nrst)
                {
                    _program = Program.InReset;
                    _pending.Clear();
                }
                else if (_program == Program.InReset)
                {
                    if (boot0)
                    {
                        _program = Program.Bootloader;
                        _stage = Stage.Sync;
                        _pending.Clear();
                    }
                    else
                    {
                        startFirmware(BootResetPin);
                    }
                }
            }
        }

        #endregion

        #region Firmware

        private void startFirmware(int reason)
        {
            _program = Program.Firmware;
            _pending.Clear();
            foreach (string output in _outputs.Keys.ToList())
                _outputs[output] = false;
            _events = false;
            send("BOOTUP", 0, "UNDEFINED", reason.ToString());
        }

        private void firmwareReceive()
        {
            int end;
            while ((end = _pending.IndexOf((byte)'\n')) >= 0)
            {
                string packet = Encoding.ASCII.GetString(_pending.Take(end).ToArray());
                _pending.RemoveRange(0, end + 1);
                firmwareCommand(packet.Split(':'));
            }
        }

        /// <summary>COMMAND:PARAMETER:STATE:TEXT; a packet it cannot read, or a number out of range, gets no answer.</summary>
        private void firmwareCommand(string[] fields)
        {
            int number;
            if (fields.Length != 4 || !int.TryParse(fields[1], out number))
                return;
            string command = fields[0], state = fields[2], output = command + number;
            bool switching = state == "ON" || state == "OFF";

            if (_outputs.ContainsKey(output))
            {
                if (switching)
                    _outputs[output] = state == "ON";
                else if (state != "REQUEST")
                    return;
                send(command, number, onOff(_outputs[output]), string.Empty);
                return;
            }
            if (number != 0)
                return;

            if (command == "BTN" && state == "REQUEST")
                send("BTN", 0, onOff(_button), string.Empty);
            else if (command == "INA" && state == "REQUEST")
                send("INA", 0, "UNDEFINED", _inputs.ToString());
            else if (command == "VER" && state == "REQUEST")
                send("VER", 0, "UNDEFINED", Version);
            else if (command == "EVT" && switching)
            {
                _events = state == "ON";
                send("EVT", 0, state, string.Empty);
            }
            else if (command == "RST")
                startFirmware(BootSoftwareReset);
        }

        private void send(string command, int number, string state, string text)
        {
            toHost(Encoding.ASCII.GetBytes(command + ":" + number + ":" + state + ":" + text + "\n"));
        }

        private static string onOff(bool on)
        {
            return on ? "ON" : "OFF";
        }

        #endregion

        #region Bootloader

        private void bootloaderReceive()
        {
            int used;
            while (_pending.Count > 0 && (used = bootloaderStep()) > 0)
                _pending.RemoveRange(0, used);
        }

        /// <summary>Acts on the bytes at the head of _pending; the count it used, 0 while more must come.</summary>
        private int bootloaderStep()
        {
            List<byte> p = _pending;
            switch (_stage)
            {
                case Stage.Sync:
                    if (p[0] == 0x7F)
                    {
                        _stage = Stage.Command;
                        toHost(ACK);
                    }
                    return 1;

                case Stage.Command:
                    if (p.Count < 2)
                        return 0;
                    _command = p[0];
                    // Only Erase, Write and Read are served. Any other command, such as the STM32
                    // bootloader's Get, Get ID or Go, gets a NACK here, while the real bootloader
                    // carries those out.
                    if (p[1] != (byte)(p[0] ^ 0xFF) || (_command != CmdErase && _command != CmdWrite && _command != CmdRead))
                        return nack(2);
                    _stage = _command == CmdErase ? Stage.Erase : Stage.Address;
                    toHost(ACK);
                    return 2;

                case Stage.Erase:
                    if (p.Count < 2)
                        return 0;
                    // This stub accepts only the global erase, 0xFF followed by 0x00, and answers
                    // NACK to anything else. The real bootloader's Erase also takes a page count
                    // and a list of pages to erase.
                    if (p[0] != 0xFF || p[1] != 0x00)
                        return nack(2);
                    for (int i = 0; i < FlashSize; i++)
                        _flash[i] = 0xFF;
                    return ack(2);

                case Stage.Address:
                    if (p.Count < 5)
                        return 0;
                    uint address = (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
                    if ((p[0] ^ p[1] ^ p[2] ^ p[3]) != p[4] || address < FlashBase || address >= FlashBase + FlashSize)
                        return nack(5);
                    _offset = (int)(address - FlashBase);
                    _stage = _command == CmdWrite ? Stage.WriteData : Stage.ReadLength;
                    toHost(ACK);
                    return 5;

                case Stage.WriteData:
                    if (p.Count < p[0] + 3)
                        return 0;
                    int length = p[0] + 1;
                    byte checksum = 0;
                    for (int i = 0; i <= length; i++)
                        checksum ^= p[i];
                    if (checksum != p[length + 1] || length % 4 != 0 || _offset + length > FlashSize)
                        return nack(length + 2);
                    // Programming only clears bits: what was not erased keeps its zeros.
                    for (int i = 0; i < length; i++)
                        _flash[_offset + i] &= p[1 + i];
                    return ack(length + 2);

                default: // Stage.ReadLength
                    if (p.Count < 2)
                        return 0;
                    int count = p[0] + 1;
                    if (p[1] != (byte)(p[0] ^ 0xFF) || _offset + count > FlashSize)
                        return nack(2);
                    ack(2);
                    toHost(_flash.Skip(_offset).Take(count).ToArray());
                    return 2;
            }
        }

        private int ack(int used)
        {
            _stage = Stage.Command;
            toHost(ACK);
            return used;
        }

        private int nack(int used)
        {
            _stage = Stage.Command;
            toHost(NACK);
            return used;
        }

        #endregion

        private void toHost(params byte[] data)
        {
            _toHost.AddRange(data);
            Monitor.PulseAll(_sync);
        }
    }
}
