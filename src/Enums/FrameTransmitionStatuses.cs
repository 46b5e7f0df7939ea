/*
 * Marks a frame as sent, received, or received but not valid.
 */
namespace ZWave.Enums
{
    public enum FrameTransmitionStatuses
    {
        Sent,

        Received,

        NotValidReceived,
    }
}
