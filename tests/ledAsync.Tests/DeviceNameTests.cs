using ledAsync;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ledAsync.Tests
{
    public class DeviceNameTests
    {
        [Fact]
        public void GetDeviceName_DecodesEightByteId()
        {
            DevicesManage devicesManage = new DevicesManage();
            try
            {
                byte[] pDeviceIdence = { (byte)'Y', (byte)'1', (byte)'0', (byte)'A', 0x19, 0x6C, 0x66, 0x00 };
                Assert.Equal("Y10-A67-12345", devicesManage.GetDeviceName(pDeviceIdence));
                Assert.Null(devicesManage.GetDeviceName(null));
                Assert.Null(devicesManage.GetDeviceName(new byte[7]));
            }
            finally
            {
                devicesManage.Exit();
            }
        }
    }
}
