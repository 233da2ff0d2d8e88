using System;
using System.Threading;
using ledAsync;
using Stubs;
using Xunit;

namespace ledAsync.Tests
{
    // Each test runs a DevicesManage as a caller does, against stand-in devices on loopback addresses.
    public class DevicesManageTests : IDisposable
    {
        private const string strName = "Y10-A67-12345";
        /// <summary>
        /// The 8-byte id form of strName: fpga_w, fpga_r, get_gig_data, Reset and GetDeviceName
        /// take this form, the other calls the name.
        /// </summary>
        internal static readonly byte[] pDeviceIdence = { (byte)'Y', (byte)'1', (byte)'0', (byte)'A', 0x19, 0x6C, 0x66, 0x00 };

        private DevicesManage devicesManage = new DevicesManage();
        /// <summary>
        /// The last argument is the heartbeat interval the device announces, 200 ms here, which
        /// keeps the heartbeat waits short.
        /// </summary>
        private LedDevice device = new LedDevice(strName, "127.0.0.2", 31297, 200);

        public DevicesManageTests()
        {
            Assert.True(WaitFor(() => devicesManage.Get_PacketNum(strName) > 0));
        }

        public void Dispose()
        {
            device.Stop();
            devicesManage.Exit();
        }

        /// <summary>
        /// Polls up to 100 times 100 ms apart, about 10 s, returning false rather than throwing so
        /// the caller's Assert.True reports the timeout.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void FindsAnnouncedDevice()
        {
            Assert.Equal(1, devicesManage.GetDeviceNumber());
            byte[] pList = new byte[12];
            Assert.Equal(0, devicesManage.GetDeviceList(ref pList));
            // One device gives header bytes 1, 0, 8, 0, starting with the count, then its id at
            // offset 4; 12 bytes fit exactly, and 11 are one short and give -1.
            Assert.Equal(new byte[] { 1, 0, 8, 0 }, new ArraySegment<byte>(pList, 0, 4));
            Assert.Equal(pDeviceIdence, new ArraySegment<byte>(pList, 4, 8));
            Assert.Equal(strName, devicesManage.GetDeviceName(pDeviceIdence));
            Assert.Equal("127.0.0.2", devicesManage.GetIpAddress(strName));
            byte[] pShort = new byte[11];
            Assert.Equal(-1, devicesManage.GetDeviceList(ref pShort));
        }

        [Fact]
        public void WritesAndReadsMemoryAreas()
        {
            byte[] pData = { 1, 2, 3, 4 };
            byte[] pRead = new byte[4];
            Assert.Equal(0, devicesManage.fpga_w(pDeviceIdence, 16, pData, 4, true));
            Assert.Equal(0, devicesManage.fpga_r(pDeviceIdence, 16, ref pRead, 4));
            Assert.Equal(pData, pRead);

            // Flash and Reg are written at the same address 16 with different bytes, so reading
            // both back shows the areas are kept apart.
            Assert.Equal(0, devicesManage.FlashWrite(strName, 16, new byte[] { 9, 9 }, 2, false));
            Assert.Equal(0, devicesManage.RegWrite(strName, 16, new byte[] { 7, 7 }, 2, true));
            byte[] pFlash = new byte[2];
            byte[] pReg = new byte[2];
            Assert.Equal(0, devicesManage.FlashRead(strName, 16, ref pFlash, 2));
            Assert.Equal(0, devicesManage.RegRead(strName, 16, ref pReg, 2));
            Assert.Equal(new byte[] { 9, 9 }, pFlash);
            Assert.Equal(new byte[] { 7, 7 }, pReg);

            Assert.Equal(-1, devicesManage.FpgaWite(strName, 16, null, 4, true));
            Assert.Equal(-1, devicesManage.FpgaRead(strName, 16, ref pRead, 0));
            // An unknown name returns 1 rather than -1, separating a missing device from a bad
            // argument.
            Assert.Equal(1, devicesManage.FpgaRead("Y10-A67-99999", 16, ref pRead, 4));
        }

        [Fact]
        public void GetsGigData()
        {
            byte[] pData = new byte[4];
            Assert.Equal(0, devicesManage.get_gig_data(pDeviceIdence, ref pData, 4));
            // The stub answers never-written bytes with the low byte of their address, and this
            // read starts at 0, so it gets 0, 1, 2, 3.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, pData);
        }

        [Fact]
        public void HeartbeatDropsSilentDeviceAndFindsItAgain()
        {
            int iPacketNum = devicesManage.Get_PacketNum(strName);
            // Three more packets show the count grows while the device answers; after Stop it must
            // drop out, and the same name and address must be found again.
            Assert.True(WaitFor(() => devicesManage.Get_PacketNum(strName) > iPacketNum + 2));
            device.Stop();
            Assert.True(WaitFor(() => devicesManage.GetDeviceNumber() == 0));
            device = new LedDevice(strName, "127.0.0.2", 31297, 200);
            Assert.True(WaitFor(() => devicesManage.Get_PacketNum(strName) > 0));

            // A device that closes its connection is removed before its next heartbeat is due.
            LedDevice slow = new LedDevice("Y10-A67-54321", "127.0.0.3", 31297, 5000);
            Assert.True(WaitFor(() => devicesManage.Get_PacketNum("Y10-A67-54321") > 0));
            slow.Stop();
            // 5 s matches the announced 5000 ms interval, so the removal checked here cannot rest
            // on a missed heartbeat.
            Thread.Sleep(5000);
            Assert.Null(devicesManage.GetIpAddress("Y10-A67-54321"));
        }

        [Fact]
        public void RemovesTwoDevicesStoppedAtOnce()
        {
            // Both devices share TCP port 31297 on different loopback addresses and stop back to
            // back; the count must still reach 0.
            LedDevice second = new LedDevice("Y10-A67-54321", "127.0.0.3", 31297, 200);
            Assert.True(WaitFor(() => devicesManage.Get_PacketNum("Y10-A67-54321") > 0));
            device.Stop();
            second.Stop();
            Assert.True(WaitFor(() => devicesManage.GetDeviceNumber() == 0));
        }

        [Fact]
        public void ResetForgetsWrittenBytes()
        {
            byte[] pRead = new byte[4];
            Assert.Equal(0, devicesManage.fpga_w(pDeviceIdence, 16, new byte[] { 1, 2, 3, 4 }, 4, true));
            Assert.Equal(0, devicesManage.Reset(pDeviceIdence));
            Assert.Equal(0, devicesManage.fpga_r(pDeviceIdence, 16, ref pRead, 4));
            // Reset clears the stub's written bytes, so reading at 16 gives 16 to 19, not 1 to 4.
            Assert.Equal(new byte[] { 16, 17, 18, 19 }, pRead);
        }

        [Fact]
        public void LogsUartExtensionAsHex()
        {
            devicesManage.LogClr();
            device.SendUart("ABC");
            // "ABC" is logged as the hex 41 42 43; the wait allows for the frame arriving on
            // another thread.
            Assert.True(WaitFor(() => devicesManage.LogGet().Contains("41 42 43")));
            devicesManage.LogClr();
            Assert.Equal("", devicesManage.LogGet());
        }

        [Fact]
        public void ExitStopsDevicesAndRequests()
        {
            devicesManage.Exit();
            // After Exit the manager lists no devices and requests return 2, though the stub keeps
            // running until Dispose.
            Assert.Equal(0, devicesManage.GetDeviceNumber());
            byte[] pRead = new byte[4];
            Assert.Equal(2, devicesManage.FpgaRead(strName, 16, ref pRead, 4));
        }
    }
}
