/*
 * Chip generations stored in one byte, numbered upward from UNKNOWN at zero, so ZW010x is 1 and
 * ZW040x is 4.
 */
namespace ZWave.Enums
{
    public enum ChipTypes : byte
    {
        UNKNOWN = 0,
        
        ZW010x,
        
        ZW020x,
        
        ZW030x,
        
        ZW040x,
    }
}
