using System;
using System.Collections.Generic;
using System.Threading;
using FTDI_Handler;

namespace RelaysBoard_Control.RB10_Comm
{
    /// <summary>
    /// The link over FTDI's D2XX driver. FTDIHandler connects and writes; a reader thread moves the
    /// received bytes into a queue, which ReadMessage frames as RB10CommSerialPort does.
    /// </summary>
    public class RB10CommD2XX : FTDIHandler, IRB10Comm
    {
        private readonly object _rxsync = new object();
        private readonly List<byte> _rxqueue = new List<byte>();
        private Thread _tRead;

        public event EventHandler<string> SerialReadFailed;

        public bool Started { get; private set; }

        public void Start()
        {
            if (Started)
                return;

            // The reader of an earlier session ends first, so two readers never share the bytes; a
            // restart from its own SerialReadFailed handler does not wait for itself.
            if (_tRead != null && _tRead != Thread.CurrentThread)
                _tRead.Join();

            // Drops bytes left from an earlier session so old partial frames do not join new data.
            lock (_rxsync)
                _rxqueue.Clear();

            Started = true;
            _tRead = new Thread(readThread) { IsBackground = true };
            _tRead.Start();
        }

        public void Stop()
        {
            // The reader thread exits at its next loop check.
            Started = false;
        }

        public RB10RecvStatus ReadMessage(out RB10RecvMSG message)
        {
            return RB10CommSerialPort.ReadMessage(_rxqueue, _rxsync, out message);
        }

        private void readThread()
        {
            byte[] rx = new byte[0];

            while (Started)
            {
                if (Read(ref rx) != FTDI_CommExitCodes.SUCCESS)
                {
                    // A read that fails after Stop (the handle closing) is not reported. Started stays
                    // set, as RB10CommSerialPort leaves it, so a restart from the SerialReadFailed
                    // handler starts no second reader; Stop clears it on Disconnected.
                    if (Started)
                        SerialReadFailed?.Invoke(this, "readThread: FTDI read failed");
                    return;
                }

                if (rx.Length == 0)
                {
                    // Nothing came: wait a millisecond instead of holding a core.
                    Thread.Sleep(1);
                    continue;
                }

                lock (_rxsync)
                    _rxqueue.AddRange(rx);
            }
        }
    }
}
