namespace RelaysBoard_Control.DataEntities
{
    /// <summary>
    /// The link RB10 uses: FTDI's D2XX driver, or the board's virtual COM port.
    /// </summary>
    public enum SerialConnectionType
    {
        FTDI,
        VCOM
    }
}
