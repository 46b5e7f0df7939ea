/*
 * Result of a communication step, such as ITransportLayer.Connect: busy, done or failed.
 */
namespace ZWave.Enums
{
    public enum CommunicationStatuses
    {
        Busy,

        Done,

        Failed,
    }
}
