namespace FTDI_Handler
{
    /// <summary>
    /// Connection state that FTDIHandler reports through ConnectionStateChanged.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        NotConnected,       // no matching target came up within the recognition window
        ToManyConnected,    // more than one target matches the description filter
        Error
    }

    public enum ErrorCodes
    {
        Err_OK,
        Err_FTDI_GetList,
        Err_FTDI_NotAttached,
        Err_FTDI_SetParameters,
        Err_Target_NotAttached,
        Err_Target_ToManySameAttached,
        Err_Target_CannotOpenDevice
    }

    /// <summary>
    /// The last error of an FTDIHandler; FTDIList holds the device dump taken when a connect failed.
    /// </summary>
    public class LastError
    {
        public ErrorCodes ErrCode { get; set; } = ErrorCodes.Err_OK;
        public string FTDIList { get; set; } = string.Empty;
    }

    public enum FTDI_CommExitCodes
    {
        SUCCESS,
        ERR_OPEN,
        ERR_WRITE,
        ERR_READ,
        ERR_TIMEOUT
    }

    public static class FTD2XX_Constants
    {
        public enum BAUDRATE : uint
        {
            Baud115200 = 115200
        }
    }
}
