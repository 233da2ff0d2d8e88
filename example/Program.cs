// Uses ledAsync as a COM client does: Example.exe <address> <hex bytes>, e.g. Example.exe 16 01020304
using System;
using System.Threading;
using ledAsync;

class Program
{
    static int Main(string[] args)
    {
        uint uiAddress = uint.Parse(args[0]);
        // Each pair of hex digits becomes one byte, so "01020304" gives {1, 2, 3, 4}; an odd
        // trailing digit is dropped by the integer division.
        byte[] pData = new byte[args[1].Length / 2];
        for (int i = 0; i < pData.Length; i++)
        {
            pData[i] = Convert.ToByte(args[1].Substring(2 * i, 2), 16);
        }

        DevicesManage devicesManage = new DevicesManage();
        ILedAsync led = devicesManage;
        // A device is ready once it has answered a heartbeat; before that a request can go unsent.
        for (int i = 0; (i < 100) && (devicesManage.Get_PacketNum(null) <= 0); i++)
        {
            Thread.Sleep(100);
        }
        // Still no heartbeat after 100 polls 100 ms apart means giving up with exit code 1,
        // calling Exit first.
        if (devicesManage.Get_PacketNum(null) <= 0)
        {
            Console.WriteLine("No device answered within 10 s.");
            led.Exit();
            return 1;
        }

        Console.WriteLine("Version: " + led.GetVersion());
        Console.WriteLine("Devices: " + led.GetDeviceNumber());
        // Room for the 4-byte header and 8 bytes per device for up to 255 devices, since the count
        // is read from the single byte pList[0].
        byte[] pList = new byte[4 + 8 * 255];
        led.GetDeviceList(ref pList);
        byte[] pDeviceIdence = new byte[8];
        for (int i = 0; i < pList[0]; i++)
        {
            Array.Copy(pList, 4 + 8 * i, pDeviceIdence, 0, 8);
            Console.WriteLine("Device: " + led.GetDeviceName(pDeviceIdence));
        }

        // Writes and reads back on the first listed device, with a read buffer of the written
        // length so the two can be compared.
        Array.Copy(pList, 4, pDeviceIdence, 0, 8);
        Console.WriteLine("fpga_w: " + led.fpga_w(pDeviceIdence, uiAddress, pData, (ushort)pData.Length, true));
        byte[] pRead = new byte[pData.Length];
        Console.WriteLine("fpga_r: " + led.fpga_r(pDeviceIdence, uiAddress, ref pRead, (ushort)pRead.Length));
        Console.WriteLine("Read: " + Const.BufferToHex(pRead));
        Console.Write("Log:\n" + led.LogGet());
        led.Exit();
        return 0;
    }
}
