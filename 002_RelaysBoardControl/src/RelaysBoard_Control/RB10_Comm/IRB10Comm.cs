/*
 * Lets callers choose a target, connect, write bytes and read framed packets without knowing which
 * transport carries them. In RB10CommD2XX, Start launches a background reader that fills a receive
 * queue, Stop lets it end at its next loop check, and ReadMessage frames packets out of that
 * queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using FTDI_Handler;

namespace RelaysBoard_Control.RB10_Comm
{
    /// <summary>
    /// The link RB10 talks to the board through: RB10CommD2XX (FTDI's D2XX driver) or
    /// RB10CommSerialPort (a COM port).
    /// </summary>
    public interface IRB10Comm : INotifyPropertyChanged
    {
        FTD2XX_NET.FTDI Ftdi { get; }
        FTD2XX_Constants.BAUDRATE Baud { set; }
        string TargetDescrFilter { set; }
        string ConnectedDescription { get; }
        string ConnectedSN { get; }
        bool IsTargetConnected { get; }
        bool Started { get; }

        event EventHandler<ConnectionState> ConnectionStateChanged;
        event EventHandler<string> SerialReadFailed;

        void AutoConnect();
        bool Connect(string targetsn);
        void Disconnect();
        bool GetTargets(out List<TargetInfo> targetlist);
        void Start();
        void Stop();
        FTDI_CommExitCodes Write(byte[] tx);
        RB10RecvStatus ReadMessage(out RB10RecvMSG message);
    }
}
