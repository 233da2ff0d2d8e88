/*
 * Checks that DevicesManage turns the shared 8-byte id into its display name and returns null for
 * a null or 7-byte id; finally calls Exit even when an assertion fails.
 */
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
                Assert.Equal("Y10-A67-12345", devicesManage.GetDeviceName(DevicesManageTests.pDeviceIdence));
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
