/*
 * Maintains one TCP connection to a device's command port. A background thread creates the socket
 * and a StreamPort around it, starts an asynchronous connect, then sends a TICK heartbeat every
 * iHeartInterval milliseconds. Once connected, receive callbacks feed each incoming byte to
 * StreamPort.ReceFrame and then start the next receive. Tick resets the missed-reply counter; four
 * heartbeat intervals without a Tick end the loop. Every failure path calls Request_Exit, which
 * passes the request up to the owning DeviceManage once; only Exit stops the thread and closes the
 * socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ledAsync
{
    internal class TcpCommunication
    {
        //--------------------------------------------------------------------------
        private AutoResetEvent exitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Exit clears this, after which Request_Exit cannot report upward.
        /// </summary>
        public DeviceManage deviceManage;
        private Thread thread;
        private StreamPort streamPort;

        private int iTcpPort;
        private int iHeartInterval;
        private string hostIP;
        private Socket clientSocket;
        /// <summary>
        /// Allocated in Process with room for StreamPort.MAX_PACKET_SIZE plus 256 bytes, and reused
        /// for every receive.
        /// </summary>
        private byte[] ReceBuffer;

        /// <summary>
        /// Heartbeat intervals since the last Tick; Tick_TimeOut compares it against 3.
        /// </summary>
        private int iCounter;
        /// <summary>
        /// Counts Tick calls since start; Get_PacketNum returns it.
        /// </summary>
        private int iPacketNum;
        //--------------------------------------------------------------------------

        public TcpCommunication(DeviceManage deviceManage, string hostIP, int iTcpPort, int iHeartInterval)
        {
            this.deviceManage = deviceManage;
            this.hostIP = hostIP;
            this.iTcpPort = iTcpPort;
            this.iHeartInterval = iHeartInterval;

            thread = new Thread(Process);
            thread.Priority = ThreadPriority.Lowest;
            thread.IsBackground = true;
            thread.Start();
        }
 
        /// <summary>
        /// Commands are dropped silently once exit is needed or requested, and also before Process
        /// has created streamPort.
        /// </summary>
        public void TransCommand(string strCommand)
        {
            if (NeedExit()) return;
            if (HaveRequestingExit()) return;

            if (streamPort != null)
            {
                streamPort.TransCommand(strCommand);
            }
        }

        public void TransData_Byte(NET_COMMAND_TYPE ucCommand, byte ucIdence, byte ucHashId, byte[] DataBuffer, int iLength, bool bAck)
        {
            // Casts the enum to its byte value, so TICK goes out as 1.
            TransData_Byte((byte)ucCommand, ucIdence, ucHashId, DataBuffer, iLength, bAck);
        }

        private void TransData_Byte(byte ucCommand, byte ucIdence, byte ucHashId, byte[] DataBuffer, int iLength, bool bAck)
        {
            if (NeedExit()) return;
            if (HaveRequestingExit()) return;

            if (streamPort != null)
            {
                streamPort.TransData_Byte(ucCommand, ucIdence, ucHashId, DataBuffer, iLength, bAck);
            }
        }

        private void Process()
        {
            ReceBuffer = new byte[StreamPort.MAX_PACKET_SIZE + 256];

            try
            {
                IPAddress ip = IPAddress.Parse(hostIP);
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // streamPort exists before the connect completes, so the first heartbeat below is
                // handed to it while the connection may still be pending.
                streamPort = new StreamPort(this, clientSocket);

                // The socket is passed as state so ConnectCallback can finish the connect on it.
                clientSocket.BeginConnect(ip, iTcpPort, new AsyncCallback(ConnectCallback), clientSocket);
            }
            catch (Exception err)
            {
                if (!NeedExit())
                {
                    Log.Add("TcpCommunication Process Error:" + err.ToString());
                }
                // A bad address or a socket failure reports upward and ends the thread at once.
                Request_Exit();
                return;
            }

            while (!NeedExit())
            {
                if(HaveRequestingExit()) break;

                try
                {
                    // Heartbeat: a TICK with no payload and no acknowledgement, sent before each
                    // wait.
                    TransData_Byte(NET_COMMAND_TYPE.TICK, 0x00, 0x00, null, 0, false);
                    if (exitEvent.WaitOne(iHeartInterval))
                    {
                        if (!NeedExit())
                        {
                            Log.Add("TcpCommunication Process Ready Exit.");
                        }
                        break;
                    }
                }
                catch (Exception err)
                {
                    if (!NeedExit())
                    {
                        Log.Add("TcpCommunication Error:" + err.ToString());
                    }
                    break;
                }

                // The counter passes 3 on the fourth interval with no Tick. With iHeartInterval
                // 3000 that is about 12 seconds without a reply.
                Tick_Counter();
                if (Tick_TimeOut())
                {
                    Log.Add("TcpCommunication Process Time Out.");
                    break;
                }
            }

            if (!NeedExit())
            {
                Log.Add("TcpCommunication Process Exit.");
            }

            // Also reached when Exit woke the thread. deviceManage is cleared only after the join,
            // so the request is still reported upward once.
            Request_Exit();
        }

        public int Get_PacketNum()
        {
            return iPacketNum;
        }

        /// <summary>
        /// Resets the missed-heartbeat count to zero and advances the number that Get_PacketNum
        /// returns.
        /// </summary>
        public void Tick()
        {
            iCounter = 0;   // 清除计数器
            iPacketNum++;   // 收到回应包之后包的序号
        }

        private void Tick_Counter()
        {
            iCounter++;     // 增加计数器
        }

        private bool Tick_TimeOut()
        {
            return (iCounter > 3); // 判断是否超时
        }

        private void Tick_Clear()
        {
            iCounter = 0;   // 计数器清除
            iPacketNum = 0; // 清除包序号
        }

        public void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Uses the field rather than the async state, because receives are started with
                // null state.
                int bytesRead = clientSocket.EndReceive(ar);

                // Zero bytes means the remote side closed the connection. That case, and any count
                // beyond the buffer, leads to Request_Exit instead of another receive.
                if (bytesRead > 0 && bytesRead <= ReceBuffer.Length)
                {
                    for (int i = 0; i < bytesRead; i++)
                    {
                        // Bytes are handed over one at a time in arrival order. The next receive
                        // starts only after all of them are consumed, so ReceFrame calls never
                        // overlap.
                        streamPort.ReceFrame(ReceBuffer[i]);
                    }
                    clientSocket.BeginReceive(ReceBuffer, 0, ReceBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
                }
                else
                {
                    if (!NeedExit())
                    {
                        Log.Add("TcpCommunication ReceiveCallback Error1.");
                    }
                    Request_Exit();
                }
            }
            catch (Exception err)
            {
                if (!NeedExit())
                {
                    Log.Add("TcpCommunication ReceiveCallback Error2:" + err.ToString());
                }
                Request_Exit();
            }
        }

        public void SendCallback(IAsyncResult ar)
        {
            try
            {
                // The send must have been started with the socket as its state object; a failed
                // send requests exit.
                Socket handler = (Socket)ar.AsyncState;
                handler.EndSend(ar);
            }
            catch (Exception err)
            {
                if (!NeedExit())
                {
                    Log.Add("TcpCommunication SendCallback Error:" + err.ToString());
                }
                Request_Exit();
            }
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);

                // The first receive is started only after the connect succeeds.
                clientSocket.BeginReceive(ReceBuffer, 0, ReceBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
            }
            catch (Exception err)
            {
                if (!NeedExit())
                {
                    Log.Add("TcpCommunication ConnectCallback Error:" + err.ToString());
                }
                Request_Exit();
            }
        }

        public bool NeedExit()
        {
            return (bNeedExit == true);
        }

        /// <summary>
        /// Signals exitEvent so the heartbeat wait returns at once, joins the thread, then closes
        /// the socket. Closing ends any pending receive with an exception, which the callback
        /// catches without logging because bNeedExit is already set.
        /// </summary>
        public void Exit()
        {
            if (NeedExit()) return;

            Log.Add("TcpCommunication Exit.");
            bNeedExit = true;

            if (thread != null)
            {
                exitEvent.Set();
                thread.Join();
                thread = null;
            }

            if (clientSocket != null)
            {
                clientSocket.Close();
                clientSocket = null;
            }

            deviceManage = null;
        }

        //---------------------------------------------------------------------------------
        private bool bNeedExit = false;
        private bool bHaveRequest = false;

        public bool HaveRequestingExit()
        {
            return (bHaveRequest == true);
        }

        /// <summary>
        /// Runs its body only once. The first call logs and passes the request to the owning
        /// DeviceManage, which in turn reports the host to its own owner.
        /// </summary>
        public void Request_Exit()
        {
            if (bHaveRequest == true) return;
            bHaveRequest = true;

            Log.Add("TcpCommunication Request_Exit.");

            if (deviceManage != null)
            {
                deviceManage.Request_Exit();
            }
        }
    }

}
