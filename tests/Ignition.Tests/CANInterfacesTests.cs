using CANInterfaces;
using Xunit;

namespace Ignition.Tests
{
    public class CANInterfacesTests
    {
        [Fact]
        public void MessageHoldsAStandardFrameUnlessSizedForABlock()
        {
            var frame = new Message();
            var block = new Message(256);

            Assert.Equal(8, frame.Data.Length);
            Assert.Equal(256, block.Data.Length);
            Assert.Equal(Message.BlockTypes.None, block.Block);
        }
    }
}
