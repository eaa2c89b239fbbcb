/*
 * Acknowledge and reject reply codes of the Zalretec protocol.
 */
namespace Zalretec.Bootloader.Model
{
    public enum ZalretecProtocol
    {
        ACK = 0x06,

        NACK = 0x15
    }
}
