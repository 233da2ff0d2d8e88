/*
 * Listens for device announcements on a fixed UDP port and turns each new one into a DeviceManage
 * added to the owner's device table. A background thread receives datagrams, skips senders whose
 * IP the owner already knows, decodes the payload as text and parses semicolon-separated key=value
 * pairs into fields. When at least one known key is found, a DeviceManage is built from the
 * display ID, ports and heartbeat interval those fields currently hold. The loop runs until a
 * receive fails, which includes Exit closing the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ledAsync
{
    internal class UdpRece
    {
        private static int IP_PORT_BASE = 31296;
        /// <summary>
        /// 31296 + 10 = 31306, bound on all local addresses.
        /// </summary>
        private static int UDP_PORT = IP_PORT_BASE + 10;

        /// <summary>
        /// Lower bound in milliseconds applied to a parsed heartbeat interval.
        /// </summary>
        public static int TIME_MIN_INTERVAL = 100;
        private static int HEART_INTERVAL = 3000;

        //---------------------------------------------------------------------
        private AutoResetEvent exitEvent = new AutoResetEvent(false);
        private Thread thread;
        private Socket socket;
        public DevicesManage devicesManage;

        /// <summary>
        /// Parsed values stay in these fields between datagrams, so a key missing from a later
        /// announcement keeps the earlier value. Ports start at 0, which DeviceManage treats as no
        /// channel.
        /// </summary>
        private int iTcpPort;
        private int iSendFilePort;
        private int iReceFilePort;
        private int iHeartInterval = HEART_INTERVAL;
        private string strDisplayID;

        /// <summary>
        /// Starts at 2, so the constructor never opens the log file, and the LogFile writes in this
        /// class take effect only while LogFile is open.
        /// </summary>
        int iOpenLogFileFlag = 2;
        //---------------------------------------------------------------------

        public UdpRece(DevicesManage devicesManage)
        {
            this.devicesManage = devicesManage;

            if (iOpenLogFileFlag == 0)
            {
                LogFile.OpenFile("system");
                LogFile.WriteReceiveTextLog("open file");
                iOpenLogFileFlag = 1;
            }

            thread = new Thread(Process);
            thread.Priority = ThreadPriority.Lowest;
            thread.IsBackground = true;
            thread.Start();
        }

        private void Process()
        {
            LogFile.WriteReceiveTextLog("Process");
            if (NeedExit()) return;
            byte[] ReceBuffer = new byte[1024];
            string strReceTmp = "";

            EndPoint LocalIP_EndPoint = new IPEndPoint(IPAddress.Any, UDP_PORT);
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(LocalIP_EndPoint);
            }
            catch (Exception err)
            {
                if (!NeedExit())
                {
                    Log.Add("UdpRece Process Error1:" + err.ToString());
                }
                return;
            }

            EndPoint RemoteIP_EndPoint = new IPEndPoint(IPAddress.Any, 0);
            while (!NeedExit())
            {
                try
                {
                    int receiveLength = socket.ReceiveFrom(ReceBuffer, ref RemoteIP_EndPoint);
                    LogFile.WriteReceiveTextLog("socket.ReceiveFrom");
                    // Splits the endpoint text at its first colon to get the IP, so "a.b.c.d:5000"
                    // gives "a.b.c.d". This relies on the IPv4 text form of the InterNetwork
                    // endpoint.
                    string str_port = RemoteIP_EndPoint.ToString().Substring(RemoteIP_EndPoint.ToString().IndexOf(':'));
                    string remoteIp = RemoteIP_EndPoint.ToString().Substring(0, RemoteIP_EndPoint.ToString().Length - str_port.Length);
                    // Announcements from an IP that already has a device are ignored before any
                    // parsing.
                    if (devicesManage.JundgeHostExist(remoteIp)) continue;
                    strReceTmp = Encoding.Default.GetString(ReceBuffer, 0, receiveLength);

                    if (ReceCommand(strReceTmp))
                    {
                        LogFile.WriteReceiveTextLog("checked controller");
                        // Locking the owner serialises device creation against other code that
                        // locks it; the table is locked separately for the Add.
                        lock (devicesManage)
                        {
                            // The device starts its own thread and connections during
                            // construction, before it is added to the table.
                            DeviceManage dCurDevice = new DeviceManage(devicesManage, strDisplayID, remoteIp, iTcpPort, iSendFilePort, iReceFilePort, iHeartInterval);
                            if (dCurDevice != null)
                            {
                                lock (devicesManage.devicesTable)
                                {
                                    devicesManage.devicesTable.Add(dCurDevice);
                                }
                            }
                        }
                        
                    }
                }
                catch (Exception err)
                {
                    if (!NeedExit())
                    {
                        Log.Add("UdpRece Process Error2:" + err.ToString());
                    }
                    // Any receive failure ends listening. Once Exit has closed the socket the
                    // exception is expected and is not logged.
                    break;
                }
            }

            Exit();
        }

        /// <summary>
        /// Walks the text segment by segment. Each pass takes the text up to the next ';', or the
        /// rest when none follows, moves past it, and matches a key by substring. Returns true if
        /// at least one recognised key was seen. Trace for "DisplayID=AB;iTcpPort=5000": the first
        /// ';' is at 12, so "DisplayID=AB" sets strDisplayID to "AB" and the position becomes 13.
        /// The rest, "iTcpPort=5000", has no ';', so it is taken whole and sets iTcpPort to 5000;
        /// two keys give true.
        /// </summary>
        private bool ReceCommand(string receDataBuffer)
        {
            int iParamsNum = 0;

            int iLastSegment = 0;
            int iSegmentLength;
            int iBufferLength = receDataBuffer.Length;

            if (iBufferLength <= 0) return false;

            try
            {
                while (iLastSegment < iBufferLength)
                {
                    string pCurData = receDataBuffer.Substring(iLastSegment);
                    iSegmentLength = pCurData.IndexOf(';');
                    if (iSegmentLength > 0)
                    {
                        iLastSegment++;
                    }
                    else
                    {
                        iSegmentLength = iBufferLength - iLastSegment;
                    }

                    iLastSegment += iSegmentLength;

                    string pCur = pCurData.Substring(0, iSegmentLength);
                    int iParam = -1;
                    int iEqualPos = pCur.IndexOf('=');
                    string strRightSeg = pCur.Substring(iEqualPos + 1);
                    // DisplayID is checked first and takes the text after '=' as it is; every
                    // other key needs a numeric value.
                    if (pCur.IndexOf("DisplayID") >= 0)
                    {
                        iParamsNum++;

                        strDisplayID = strRightSeg;
                    }
                    else if (strRightSeg.Length > 0 && !int.TryParse(strRightSeg, out iParam))
                    {
                        iParam = -1;
                    }
                    else if (pCur.IndexOf("iTcpPort") >= 0)
                    {
                        iParamsNum++;

                        // Ports above 65535 become -1, which DeviceManage treats as no TCP
                        // channel.
                        iTcpPort = (iParam <= IPEndPoint.MaxPort) ? iParam : -1;
                    }
                    else if (pCur.IndexOf("iSendFilePort") >= 0)
                    {
                        iParamsNum++;

                        iSendFilePort = iParam;
                    }
                    else if (pCur.IndexOf("iReceFilePort") >= 0)
                    {
                        iParamsNum++;

                        iReceFilePort = iParam;
                    }
                    else if (pCur.IndexOf("iHeartInterval") >= 0)
                    {
                        iParamsNum++;

                        // Clamped to at least 100 ms, so "iHeartInterval=50" gives 100.
                        iHeartInterval = Math.Max(iParam, TIME_MIN_INTERVAL);
                    }
                    else
                    {
                        // Logged but not counted.
                        Log.Add("UdpRece ReceCommand  No use command params : " + pCurData);
                    }
                }
            }
            catch (Exception ex)
            {
                // Keys matched before the failure still count toward the result.
                Log.Add("UdpRece ReceCommand Error:" + ex.Message);
            }

            return (iParamsNum > 0);
        }

        string strHostIpAddress = "";
        public string HostIpAdress
        {
            get { return this.strHostIpAddress; }
            set { this.strHostIpAddress = value; }
        }

        /// <summary>
        /// Closes the socket first, which makes the blocking ReceiveFrom throw and lets the thread
        /// leave its loop. The join is skipped when Process itself calls Exit after its loop,
        /// because a thread cannot wait for itself.
        /// </summary>
        public void Exit()
        {
            if (NeedExit()) return;

            Log.Add("UdpRece Exit.");
            bNeedExit = true;

            if (socket != null)
            {
                socket.Close();
            }
            socket = null;

            if (thread != null)
            {
                exitEvent.Set();
                if (thread != Thread.CurrentThread)
                {
                    thread.Join();
                }
                thread = null;
            }

            HostIpAdress = "";
        }

        //---------------------------------------------------------------------------------
        private bool bNeedExit = false;

        public bool NeedExit()
        {
            return (bNeedExit == true);
        }
    }

}
