namespace Zalretec.Bootloader.Model
{
    /// <summary>
    /// These values differ from ZalretecProtocol's ACK and NACK, so the two must not be mixed.
    /// </summary>
    public enum STM32Resps
    {
        ACK = 0x79,

        NACK = 0x1F
    }
}
