/*
 * Minimal data source contract: a settable name identifying the source.
 */
namespace ZWave.Layers
{
    public interface IDataSource
    {
        string SourceName { get; set; }
    }
}
