/*
 * Declares enums for a transfer direction and a cancel or notavailable reason.
 */
namespace PrireRex.FileTransfer
{
    public enum DirectionType
    {
        incoming,
        outgoing
    }

    public enum Reason
    {
        cancel,
        notavailable
    }
}
