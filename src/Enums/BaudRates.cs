/*
 * Named serial baud rates whose values equal the rate itself, with Unknown as zero.
 */
namespace ZWave.Enums
{
    public enum BaudRates
    {
        Unknown = 0,

        Rate_115200 = 115200,

        Rate_230400 = 230400,
    }
}
