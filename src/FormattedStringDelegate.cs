/*
 * Callback taking a format string and a variable list of arguments to fill it.
 */
namespace ZWave
{
    public delegate void FormattedStringDelegate(string message, params object[] args);
}
