/*
 * Contract for the frame layer, which is set up over a transport layer. It writes command messages
 * for a given session id and raises FrameTransmition with frames.
 */
using System;

namespace ZWave.Layers
{
    public interface IFrameLayer
    {
        void Init(ITransportLayer transportLayer);

        bool ReadMode { get; }

        event Action<IDataFrame> FrameTransmition;

        void Write(byte sessionId, CommandMessage commandMessage);

        void StartClient(byte sessionId);

        void CloseClient(byte sessionId);
    }
}
