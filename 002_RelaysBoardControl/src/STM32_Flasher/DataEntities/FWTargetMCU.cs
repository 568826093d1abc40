namespace STM32_Flasher.DataEntities
{
    /// <summary>
    /// The MCU a firmware is written to; STM32FXXX_Flasher.Init knows each one's flash.
    /// </summary>
    public enum FWTargetMCU
    {
        RB10    // the relay board's STM32: flash at 0x08000000, 64 KiB
    }
}
