/*
 * Represents one discovered device and owns its connections. A background thread creates a TCP
 * command channel, a send-file channel and a receive-file channel, but only for ports above zero,
 * and then idles until told to stop. Outbound command data is forwarded to the TCP channel. A
 * requested identity is matched against this device's display ID or IP. Shutdown has two stages:
 * Request_Exit only marks the request and reports this device's host IP to the owning
 * DevicesManage, while Exit stops the thread, then the three channels, and drops the references.
 */
using System;
using System.Threading;

namespace ledAsync
{
    public class DeviceManage
    {
        //-----------------------------------------------------------------------------------------
        private AutoResetEvent exitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Owning collection; Exit sets it to null, after which Request_Exit no longer reports
        /// upward.
        /// </summary>
        public DevicesManage devicesManage;
        private Thread thread;

        /// <summary>
        /// Remote address of the device; the same IP goes to every channel and to the owner's
        /// Request_Exit.
        /// </summary>
        private string hostIP;
        /// <summary>
        /// A port of zero or below means the matching channel is never created.
        /// </summary>
        private int iTcpPort;
        private int iSendFilePort;
        private int iReceFilePort;
        /// <summary>
        /// Heartbeat period in milliseconds, passed unchanged to each channel.
        /// </summary>
        private int iHeartInterval;
        private string strDisplayID;

        private SendFile sendFile;
        private ReceFile receFile;
        private TcpCommunication tcpCommunication;
        //-----------------------------------------------------------------------------------------

        public DeviceManage(DevicesManage devicesManage, string strDisplayID, string hostIP,
            int iTcpPort, int iSendFilePort, int iReceFilePort, int iHeartInterval)
        {
            this.devicesManage = devicesManage;
            this.strDisplayID = strDisplayID;
            this.hostIP = hostIP;
            this.iTcpPort = iTcpPort;
            this.iReceFilePort = iReceFilePort;
            this.iSendFilePort = iSendFilePort;
            this.iHeartInterval = iHeartInterval;

            // The channels are built on this thread, not in the constructor, so construction
            // returns at once. TransData_Byte called right afterwards may find tcpCommunication
            // still null, and then it does nothing.
            thread = new Thread(Process);
            thread.Priority = ThreadPriority.Lowest;
            thread.IsBackground = true;
            thread.Start();
        }

        private void Process()
        {
            if (iTcpPort > 0)
            {
                tcpCommunication = new TcpCommunication(this, hostIP, iTcpPort, iHeartInterval);
            }

            if (iSendFilePort > 0)
            {
                sendFile = new SendFile(this, hostIP, iSendFilePort, iHeartInterval);
            }

            if (iReceFilePort > 0)
            {
                receFile = new ReceFile(this, hostIP, iReceFilePort, iHeartInterval);
            }

            while (!NeedExit())
            {
                try
                {
                    // Waits in 5-second slices so the loop also rechecks NeedExit; a set exitEvent
                    // ends the wait at once.
                    if (exitEvent.WaitOne(5000))
                    {
                        break;
                    }
                }
                catch (Exception err)
                {
                    if (!NeedExit())
                    {
                        Log.Add("DeviceManage Process Error:" + err.ToString());
                    }
                    break;
                }
            }

            // When the loop ended because Exit signalled exitEvent, bNeedExit is already true and
            // this call returns immediately, so the thread does not try to join itself.
            Exit();
        }

        /// <summary>
        /// A null identity matches every device; otherwise the string must equal the display ID or
        /// the host IP exactly, since string.Equals compares ordinally and case-sensitively.
        /// </summary>
        public bool IdenceJundge(string strDeviceIdence)
        {
            if (strDeviceIdence == null) return true;
            if (strDeviceIdence.Equals(GetDisplayID())) return true;
            if (strDeviceIdence.Equals(GetIpAddress())) return true;
            return false;
        }

        public void TransData_Byte(NET_COMMAND_TYPE ucCommand, byte ucIdence, byte ucHashId, byte[] DataBuffer, int iLength, bool bAck)
        {
            if (NeedExit()) return;

            // Copied to a local so that Exit clearing the field between the null check and the
            // call cannot cause a NullReferenceException.
            TcpCommunication curTcpCommunication = tcpCommunication;
            if (curTcpCommunication != null)
            {
                curTcpCommunication.TransData_Byte(ucCommand, ucIdence, ucHashId, DataBuffer, iLength, bAck);
            }

        }

        public int Get_PacketNum()
        {
            TcpCommunication curTcpCommunication = tcpCommunication;
            if (curTcpCommunication != null)
            {
                return curTcpCommunication.Get_PacketNum();
            }

            // -1 means there is no TCP channel: the port was not positive, the channel is not
            // created yet, or Exit has already released it.
            return -1;
        }

        public string GetIpAddress()
        {
            return hostIP;
        }

        public string GetDisplayID()
        {
            return strDisplayID;
        }

        public bool NeedExit()
        {
            return (bNeedExit == true);
        }

        /// <summary>
        /// Order matters here. The flag is set first so calls such as TransData_Byte stop
        /// forwarding. Then the worker thread is woken and joined, and only after that are the
        /// channels shut down and released.
        /// </summary>
        public void Exit()
        {
            if (NeedExit()) return;

            Log.Add("DeviceManage Exit.");
            bNeedExit = true;

            if (thread != null)
            {
                exitEvent.Set();
                thread.Join();
                thread = null;
            }

            if (receFile != null)
            {
                receFile.Exit();
                receFile = null;
            }

            if (sendFile != null)
            {
                sendFile.Exit();
                sendFile = null;
            }

            if (tcpCommunication != null)
            {
                tcpCommunication.Exit();
                tcpCommunication = null;
            }

            // Clearing these makes any later Request_Exit skip the report to the owner.
            hostIP = null;
            devicesManage = null;
        }

        //---------------------------------------------------------------------------------
        private bool bNeedExit = false;
        private bool bHaveRequest = false;

        public bool HaveRequestingExit()
        {
            return (bHaveRequest == true);
        }

        /// <summary>
        /// Reports at most once: the first call sets bHaveRequest and later calls return
        /// immediately. If Exit has already run, the request is recorded but nothing is sent
        /// upward.
        /// </summary>
        public void Request_Exit()
        {
            if (bHaveRequest == true) return;
            bHaveRequest = true;

            if (NeedExit()) return;

            Log.Add("DeviceManage Request_Exit.");
            
            if ((hostIP != null) && (devicesManage != null))
            {
                devicesManage.Request_Exit(hostIP);
            }
        }
    }
}
