/*
 * Tells whether communication runs over a serial port or from a file.
 */
namespace ZWave.Enums
{
    public enum CommunicationSourceTypes
    {
        SerialPort,

        File,
    }
}
