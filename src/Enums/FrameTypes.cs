/*
 * Distinguishes request frames from response frames.
 */
namespace ZWave.Enums
{
    public enum FrameTypes
    {
        Request,

        Response,
    }
}
