/*
 * Frames outgoing data and parses incoming bytes for one TCP connection. ReceFrame is fed one byte
 * at a time through four stages: sync head, fixed header, payload and checksum. It stores bytes in
 * ReceBuffer and exposes command type, idence, hash id and payload length as public fields for
 * ProtocalParse, which it calls when a checksum matches. TransData_Byte builds frames in the same
 * layout and calls BeginSend under a lock on the socket; send failures ask tcpCommunication to
 * exit.
 */
namespace ledAsync
{
    using System;
    using System.Net.Sockets;
    using System.Text;

    internal class StreamPort
    {
        /// <summary>
        /// Holds 256 bytes more than MAX_PACKET_SIZE (0x400000, 4,194,304 bytes); a payload may use
        /// up to ReceBuffer.Length - 2 of them.
        /// </summary>
        public byte[] ReceBuffer = new byte[MAX_PACKET_SIZE + 256];
        private FRAME_PROTOCAL_STAGE frameProtocalStage = FRAME_PROTOCAL_STAGE.HEAD;
        private byte ucCheckCode;
        /// <summary>
        /// Bytes stored in the current stage; it resets to 0 at each stage change, so within a
        /// stage it counts from 1.
        /// </summary>
        private int iReceCounter;
        private Socket clientSocket;
        private ProtocalParse protocalParse;
        public TcpCommunication tcpCommunication;
        public int iReceLength;
        public NET_COMMAND_TYPE ucCommandType;
        public byte ucIdence;
        public byte ucHashId;
        /// <summary>
        /// Outgoing frames start 7E 7E 55; the parser also accepts 7E 55.
        /// </summary>
        private static byte STREAM_SYNC_HEAD = 0x7e;
        private static byte STREAM_SYNC_HEAD2 = 0x55;
        public static int MAX_PACKET_SIZE = 0x400000;

        public StreamPort(TcpCommunication tcpCommunication, Socket clientSocket)
        {
            this.tcpCommunication = tcpCommunication;
            this.clientSocket = clientSocket;
            this.protocalParse = new ProtocalParse(this);
        }

        public void ReceFrame(byte ucReceData)
        {
            // A zero always follows the last stored byte. The payload length bound keeps the
            // counter at most ReceBuffer.Length - 1 here, so this write stays in range.
            this.ReceBuffer[this.iReceCounter++] = ucReceData;
            this.ReceBuffer[this.iReceCounter] = 0;
            switch (this.frameProtocalStage)
            {
                case FRAME_PROTOCAL_STAGE.HEAD:
                    if (this.ReceHead(ucReceData))
                    {
                        this.frameProtocalStage = FRAME_PROTOCAL_STAGE.NAMEPALAT;
                    }
                    break;

                case FRAME_PROTOCAL_STAGE.NAMEPALAT:
                    if (this.ReceNamepalat(ucReceData))
                    {
                        // A zero-length frame goes straight to the check byte.
                        this.frameProtocalStage = (this.iReceLength > 0) ? FRAME_PROTOCAL_STAGE.TEXT : FRAME_PROTOCAL_STAGE.CHECK;
                    }
                    break;

                case FRAME_PROTOCAL_STAGE.TEXT:
                    if (this.ReceText(ucReceData))
                    {
                        this.frameProtocalStage = FRAME_PROTOCAL_STAGE.CHECK;
                    }
                    break;

                case FRAME_PROTOCAL_STAGE.CHECK:
                    if (this.ReceCheck(ucReceData) && (this.protocalParse != null))
                    {
                        this.protocalParse.Process();
                    }
                    // The stage resets whether or not the checksum matched, so a bad frame is
                    // simply dropped.
                    this.ReceClear();
                    break;

                default:
                    this.ReceClear();
                    break;
            }
        }

        /// <summary>
        /// Accepts 7E 7E 55 or 7E 55: a 55 as the second byte jumps the count to 3, as if both 7E
        /// bytes had arrived. Any other byte resets, so 7E 7E 7E drops all three and waits for a
        /// new 7E. The byte after the sync is the command type and seeds the checksum.
        /// </summary>
        private bool ReceHead(byte ucReceData)
        {
            switch (this.iReceCounter)
            {
                case 1:
                case 2:
                    if (ucReceData != STREAM_SYNC_HEAD)
                    {
                        if (ucReceData != STREAM_SYNC_HEAD2)
                        {
                            this.ReceClear();
                        }
                        else if (this.iReceCounter == 2)
                        {
                            this.iReceCounter = 3;
                        }
                        else
                        {
                            this.ReceClear();
                        }
                    }
                    break;

                case 3:
                    if (ucReceData != STREAM_SYNC_HEAD2)
                    {
                        this.ReceClear();
                    }
                    break;

                case 4:
                    this.ucCheckCode = ucReceData;
                    this.ucIdence = 0;
                    this.ucHashId = 0;
                    this.ucCommandType = (NET_COMMAND_TYPE) ucReceData;
                    this.ReceClear();
                    return true;

                default:
                    this.ReceClear();
                    break;
            }
            return false;
        }

        /// <summary>
        /// Reads the eight header bytes after the command: 1 is idence, 2 the hash id, 3–4 are not
        /// stored (the ack flag and a zero in TransData_Byte frames), and 5–8 the payload length at
        /// ReceBuffer[4]. A length outside 0 to ReceBuffer.Length - 2 leaves the stage at HEAD,
        /// dropping the frame. The 2 bytes kept free hold the check byte and its trailing zero.
        /// </summary>
        private bool ReceNamepalat(byte ucReceData)
        {
            this.ucCheckCode = (byte) (this.ucCheckCode + ucReceData);
            switch (this.iReceCounter)
            {
                case 1:
                    this.ucIdence = ucReceData;
                    break;

                case 2:
                    this.ucHashId = ucReceData;
                    break;

                case 8:
                    this.iReceLength = Const.GetIntFromByte(this.ReceBuffer, 4);
                    this.ReceClear();
                    if ((this.iReceLength >= 0) && (this.iReceLength <= (this.ReceBuffer.Length - 2)))
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        private bool ReceText(byte ucReceData)
        {
            this.ucCheckCode = (byte) (this.ucCheckCode + ucReceData);
            // Payload bytes land at ReceBuffer[0] onward, because the counter was reset after the
            // header.
            return (this.iReceCounter == this.iReceLength);
        }

        private bool ReceCheck(byte ucReceData)
        {
            // Valid when the 8-bit sum of the command, header and payload bytes equals the
            // complement of the check byte; a sum of 0x35 needs a check byte of 0xCA.
            if (this.ucCheckCode == ((byte) ~ucReceData))
            {
                // Overwrites the check byte with zero, so the payload in ReceBuffer ends with a
                // zero when ProtocalParse reads it.
                this.ReceBuffer[this.iReceCounter - 1] = 0;
                return true;
            }
            Log.Add("Need CheckCode: " + this.ucCheckCode + ",Error Received: " + ((byte) ~ucReceData));
            return false;
        }

        public void ReceivedStringCommand()
        {
            if (this.iReceCounter > 0)
            {
                Log.Add("Received String Command: " + Encoding.UTF8.GetString(this.ReceBuffer, 0, this.iReceCounter));
            }
        }

        private void ReceClear()
        {
            this.frameProtocalStage = FRAME_PROTOCAL_STAGE.HEAD;
            this.iReceCounter = 0;
        }

        /// <summary>
        /// Sends the text as plain UTF-8 with no frame header or checksum; null or empty text sends
        /// nothing.
        /// </summary>
        public void TransCommand(string strCommand)
        {
            if ((strCommand != null) && (strCommand.Length != 0))
            {
                if (this.clientSocket.Connected)
                {
                    try
                    {
                        lock (this.clientSocket)
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(strCommand);
                            this.clientSocket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(this.tcpCommunication.SendCallback), this.clientSocket);
                        }
                    }
                    catch (Exception exception)
                    {
                        if (!this.tcpCommunication.NeedExit())
                        {
                            Log.Add("StreamPort Error:" + exception.ToString());
                        }
                        this.tcpCommunication.Request_Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Frame layout is 7E 7E 55, command, idence, hash id, ack flag (1 or 0), a zero byte, the
        /// length via SetIntToByte, the payload, then one check byte. A command of 0 is never sent.
        /// </summary>
        public void TransData_Byte(byte ucCommand, byte ucIdence, byte ucHashId, byte[] DataBuffer, int iLength, bool bAck)
        {
            if (((this.clientSocket != null) && this.clientSocket.Connected) && (ucCommand != 0))
            {
                int iOffset = 0;
                // Leaves 16 bytes for framing around the payload; only the first iOffset bytes are
                // sent.
                byte[] bytes = new byte[((iLength + 4) + 4) + 4 + 1 + 3];
                bytes[iOffset++] = STREAM_SYNC_HEAD;
                bytes[iOffset++] = STREAM_SYNC_HEAD;
                bytes[iOffset++] = STREAM_SYNC_HEAD2;
                bytes[iOffset++] = ucCommand;
                bytes[iOffset++] = ucIdence;
                bytes[iOffset++] = ucHashId;
                if (bAck)
                {
                    bytes[iOffset++] = 1;
                }
                else
                {
                    bytes[iOffset++] = 0;
                }
                bytes[iOffset++] = 0;
                Const.SetIntToByte(iLength, bytes, ref iOffset);
                if ((DataBuffer != null) && (iLength > 0))
                {
                    Array.Copy(DataBuffer, 0, bytes, iOffset, iLength);
                    iOffset += iLength;
                }
                // The check byte covers the frame from the command byte onward, the same span the
                // receiver sums.
                bytes[iOffset] = Const.GetCheckCodeIn8(bytes, 3, iOffset);
                iOffset++;
                try
                {
                    lock (this.clientSocket)
                    {
                        // Checked again under the lock, since the socket may have disconnected or
                        // the connection begun exiting after the first check.
                        if (((this.clientSocket != null) && this.clientSocket.Connected) && ((this.tcpCommunication != null) && !this.tcpCommunication.NeedExit()))
                        {
                            if (!this.tcpCommunication.HaveRequestingExit())
                            {
                                this.clientSocket.BeginSend(bytes, 0, iOffset, SocketFlags.None, new AsyncCallback(this.tcpCommunication.SendCallback), this.clientSocket);
                                LogFile.WriteReceiveTextLog("Send : " + Const.BufferToHex(bytes));
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (this.tcpCommunication != null)
                    {
                        if (!this.tcpCommunication.NeedExit())
                        {
                            Log.Add("StreamPort TransData_Byte Error:" + exception.ToString());
                        }
                        this.tcpCommunication.Request_Exit();
                    }
                }
            }
        }
    }
}
