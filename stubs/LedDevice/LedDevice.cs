// Stand-in for an LED/FPGA controller device, for running and testing ledAsync without hardware.
// It announces itself by UDP as a device does and answers the library's TCP frames from memory;
// it writes its own framing and does not call the library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class LedDevice
    {
        private const int UDP_PORT = 31306;
        private const byte TICK = 1;
        private const byte FPGA_SELVITOR = 2;
        private const byte UART_EXTENSION = 5;

        private string strDisplayID;
        private IPAddress address;
        private int iTcpPort;
        private int iHeartInterval;
        private Socket udpSocket;
        private TcpListener tcpListener;
        private Socket clientSocket;
        private bool bNeedExit;
        private Dictionary<string, Dictionary<int, byte>> memory = new Dictionary<string, Dictionary<int, byte>>();

        public LedDevice(string strDisplayID, string strAddress, int iTcpPort, int iHeartInterval)
        {
            this.strDisplayID = strDisplayID;
            this.address = IPAddress.Parse(strAddress);
            this.iTcpPort = iTcpPort;
            this.iHeartInterval = iHeartInterval;
            foreach (string strArea in new string[] { "Flash", "Fpga", "Reg", "GiG" })
            {
                memory[strArea] = new Dictionary<int, byte>();
            }

            tcpListener = new TcpListener(address, iTcpPort);
            tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            tcpListener.Start();
            udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udpSocket.Bind(new IPEndPoint(address, 0));

            StartThread(Announce);
            StartThread(Serve);
        }

        public static void Main(string[] args)
        {
            LedDevice device = new LedDevice(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                device.SendUart(strLine);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        // Sends one line to the library as a UART_EXTENSION frame.
        public void SendUart(string strLine)
        {
            Send(UART_EXTENSION, 0, Encoding.ASCII.GetBytes(strLine));
        }

        // Switches the device off: no more announcements, answers or sockets.
        public void Stop()
        {
            bNeedExit = true;
            udpSocket.Close();
            tcpListener.Stop();
            lock (this)
            {
                if (clientSocket != null)
                {
                    clientSocket.Close();
                }
            }
        }

        private static void StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Announce()
        {
            string strAnnounce = "DisplayID=" + strDisplayID + ";iTcpPort=" + iTcpPort + ";iSendFilePort=" + (iTcpPort + 1)
                + ";iReceFilePort=" + (iTcpPort + 2) + ";iHeartInterval=" + iHeartInterval + ";";
            byte[] bytes = Encoding.ASCII.GetBytes(strAnnounce);
            try
            {
                while (!bNeedExit)
                {
                    udpSocket.SendTo(bytes, new IPEndPoint(IPAddress.Loopback, UDP_PORT));
                    Thread.Sleep(1000);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Serve()
        {
            while (!bNeedExit)
            {
                try
                {
                    Socket socket = tcpListener.AcceptSocket();
                    lock (this)
                    {
                        clientSocket = socket;
                    }
                    ReadFrames(new NetworkStream(socket));
                }
                catch (Exception)
                {
                }
            }
        }

        // Frame: 7E 7E 55, command, idence, hash id, ack flag, 00, 4-byte length, payload, check.
        private void ReadFrames(Stream stream)
        {
            int iSync = 0;
            while (!bNeedExit)
            {
                int iData = stream.ReadByte();
                if (iData < 0) return;
                iSync = (iData == 0x7E) ? Math.Min(iSync + 1, 2) : ((iData == 0x55) && (iSync == 2)) ? 3 : 0;
                if (iSync < 3) continue;
                iSync = 0;

                byte[] frame = new byte[9];
                ReadBytes(stream, frame, 0, 9);
                int iLength = BitConverter.ToInt32(frame, 5);
                Array.Resize(ref frame, 9 + iLength + 1);
                ReadBytes(stream, frame, 9, iLength + 1);
                if (CheckCode(frame, 0, 9 + iLength) != frame[9 + iLength]) continue;

                byte[] payload = new byte[iLength];
                Array.Copy(frame, 9, payload, 0, iLength);
                Answer(frame[0], frame[2], frame[3] != 0, payload);
            }
        }

        private static void ReadBytes(Stream stream, byte[] buffer, int iOffset, int iCount)
        {
            while (iCount > 0)
            {
                int iRead = stream.Read(buffer, iOffset, iCount);
                if (iRead <= 0) throw new EndOfStreamException();
                iOffset += iRead;
                iCount -= iRead;
            }
        }

        private void Answer(byte ucCommand, byte ucHashId, bool bAck, byte[] payload)
        {
            if (ucCommand == TICK)
            {
                Send(TICK, 0, new byte[0]);
                return;
            }
            if (ucCommand != FPGA_SELVITOR) return;

            string strText = Encoding.ASCII.GetString(payload);
            string strFunc = Field(strText, "Func");
            int iAddress = int.Parse(Field(strText, "Address"));
            int iLength = int.Parse(Field(strText, "Length"));
            Dictionary<int, byte> area;
            if (strFunc == "Reset")
            {
                foreach (Dictionary<int, byte> each in memory.Values)
                {
                    each.Clear();
                }
            }
            else if (strFunc.EndsWith("Write"))
            {
                if (!memory.TryGetValue(strFunc.Substring(0, strFunc.Length - "Write".Length), out area)) return;
                int iStart = int.Parse(Field(strText, "StringLength"));
                for (int i = 0; (i < iLength) && (iStart + i < payload.Length); i++)
                {
                    area[iAddress + i] = payload[iStart + i];
                }
            }
            else
            {
                string strArea = (strFunc == "GetGiGData ") ? "GiG" : strFunc.Replace("Read", "");
                if (!memory.TryGetValue(strArea, out area)) return;
                byte[] data = new byte[iLength];
                for (int i = 0; i < iLength; i++)
                {
                    byte ucData;
                    data[i] = area.TryGetValue(iAddress + i, out ucData) ? ucData : (byte)(iAddress + i);
                }
                Send(FPGA_SELVITOR, ucHashId, data);
                return;
            }
            if (bAck)
            {
                Send(FPGA_SELVITOR, ucHashId, new byte[0]);
            }
        }

        private static string Field(string strText, string strName)
        {
            return Regex.Match(strText, "(^|;)" + strName + "=([^;]*);").Groups[2].Value;
        }

        private void Send(byte ucCommand, byte ucHashId, byte[] payload)
        {
            byte[] frame = new byte[13 + payload.Length];
            frame[0] = 0x7E;
            frame[1] = 0x7E;
            frame[2] = 0x55;
            frame[3] = ucCommand;
            frame[5] = ucHashId;
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 8);
            payload.CopyTo(frame, 12);
            frame[frame.Length - 1] = CheckCode(frame, 3, frame.Length - 1);
            try
            {
                lock (this)
                {
                    if ((clientSocket != null) && !bNeedExit)
                    {
                        clientSocket.Send(frame);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static byte CheckCode(byte[] buffer, int iStart, int iEnd)
        {
            byte ucSum = 0;
            for (int i = iStart; i < iEnd; i++)
            {
                ucSum += buffer[i];
            }
            return (byte)~ucSum;
        }
    }
}
