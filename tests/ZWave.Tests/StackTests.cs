/*
 * Checks that ZWaveManager gives the frame and application layers the same transport, gives the
 * application layer a session layer, and sends an operation's request to the frame layer.
 */
using Xunit;

namespace ZWave.Tests
{
    public class StackTests
    {
        [Fact]
        public void J1_ManagerJoinsTheLayersAndRunsAnOperationThroughThem()
        {
            var stack = new TestStack();

            Assert.NotNull(stack.FrameLayer.TransportLayer);
            Assert.Same(stack.FrameLayer.TransportLayer, stack.Transport);
            Assert.NotNull(stack.Session);

            var operation = new RequestOperation(0x01, 0x02);
            stack.Session.ExecuteAsync(operation);

            Assert.Same(operation.Request, stack.FrameLayer.Next());
        }
    }
}
