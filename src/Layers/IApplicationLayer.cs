/*
 * Contract for the top layer, which is set up with the session and transport layers and a storage
 * flag, and which reports an API type byte.
 */
namespace ZWave.Layers
{
    public interface IApplicationLayer
    {
        void Init(ISessionLayer sessionLayer, ITransportLayer transportLayer, bool useExternalCommandClassesStorage);

        byte ApiType { get; }
    }
}
