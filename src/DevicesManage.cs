/*
 * Exposes device requests to COM clients as read, write, reset and data calls. Each call becomes a
 * text header plus optional payload, sent to the DeviceManage entries whose ID matches. Requests
 * run one at a time under bUsingLock: SelvitorFpgaOpeation advances a one-byte hash id, registers
 * a reply buffer in ackData under it, sends the frame, then waits on sema_DeviceManage.
 * ProtocalParse releases that semaphore after filling the buffer. A low-priority worker wakes
 * every second to carry out removals queued by Request_Exit, and Exit(null) tears down udpRece,
 * the devices and the worker in that order.
 */
namespace ledAsync
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// COM-visible with a fixed ProgId and Guid; clients that create the object by those
    /// identifiers depend on them staying the same.
    /// </summary>
    [ProgId("ledAsync.DevicesManage"), Guid("181A8533-0CA4-4C1F-9EF3-230941AE5DDA"), ComVisible(true)]
    public class DevicesManage : ILedAsync
    {
        /// <summary>
        /// Serialises SelvitorFpgaOpeation so only one request at a time owns the shared hash id,
        /// ackData slot and semaphore.
        /// </summary>
        private object bUsingLock = new object();
        /// <summary>
        /// Maps the decimal text of a request's hash id to the buffer a reply is copied into;
        /// ProtocalParse looks entries up by the same text, so a reply whose id has no entry is
        /// dropped.
        /// </summary>
        public Hashtable ackData = new Hashtable();
        /// <summary>
        /// One-byte request counter; HashNew wraps it from 255 back to 0, so at most 256 ids are
        /// distinct.
        /// </summary>
        private byte ucHashId;
        private Thread thread;
        private UdpRece udpRece;
        /// <summary>
        /// DeviceManage entries; every walker locks on the list itself, and Exit(null) sets it to
        /// null, which is why most callers check for null first.
        /// </summary>
        public ArrayList devicesTable;
        /// <summary>
        /// Set by Exit(null) and never cleared in this class, so a shut-down instance stays shut
        /// down.
        /// </summary>
        private bool bNeedExit;
        /// <summary>
        /// One-slot queue holding the IP address of a device to remove, filled by Request_Exit and
        /// drained by the worker thread.
        /// </summary>
        private string strExitIdence;
        /// <summary>
        /// Maximum count 1: ProtocalParse releases it when a reply fills the pending buffer, and
        /// SelvitorFpgaOpeation waits on it for up to 2 s.
        /// </summary>
        public Semaphore sema_DeviceManage = new Semaphore(0, 1);
        /// <summary>
        /// Set only by Exit(null), after bNeedExit, to cut the worker's one-second wait short.
        /// </summary>
        private AutoResetEvent exitEvent = new AutoResetEvent(false);

        /// <summary>
        /// devicesTable and the UDP receiver are created before the worker starts, so an Exit
        /// straight after construction finds and stops both.
        /// </summary>
        public DevicesManage()
        {
            this.devicesTable = new ArrayList();
            this.udpRece = new UdpRece(this);
            this.thread = new Thread(new ThreadStart(this.Process));
            this.thread.Priority = ThreadPriority.Lowest;
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        /// <summary>
        /// The byte-array entry points unpack the ID with GetDeviceName and cast the unsigned
        /// address to int; an address of 0x80000000 or more wraps to a negative number, which is
        /// then written into the header as a signed value.
        /// </summary>
        public int flash_r(byte[] pDeviceIdence, uint addr, ref byte[] pDat, ushort len)
        {
            return this.FlashRead(this.GetDeviceName(pDeviceIdence), (int) addr, ref pDat, len);
        }

        /// <summary>
        /// Returns -1 for a null buffer or zero length, otherwise SelvitorFpgaOpeation's result: 0
        /// done, 1 no reply within 2 s, 2 shutting down, 3 error. Reads always wait for a reply,
        /// and pDat must hold at least iLength bytes or the final copy throws and 3 is returned.
        /// </summary>
        public int FlashRead(string strDeviceIdence, int addr, ref byte[] pDat, int iLength)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strFlashRead, true, addr, ref pDat, iLength, true);
        }

        public int flash_w(byte[] pDeviceIdence, uint addr, byte[] pDat, ushort len, bool bAck)
        {
            return this.FlashWrite(this.GetDeviceName(pDeviceIdence), (int) addr, pDat, len, bAck);
        }

        /// <summary>
        /// bAck decides whether the call waits for the device's reply; without it the result is 0
        /// as soon as the frame has been handed to the matching devices.
        /// </summary>
        public int FlashWrite(string strDeviceIdence, int addr, byte[] pDat, int iLength, bool bAck)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strFlashWrite, false, addr, ref pDat, iLength, bAck);
        }

        public int fpga_r(byte[] pDeviceIdence, uint addr, ref byte[] pDat, ushort len)
        {
            return this.FpgaRead(this.GetDeviceName(pDeviceIdence), (int) addr, ref pDat, len);
        }

        /// <summary>
        /// Same checks and result codes as FlashRead; only the function name placed in the header
        /// differs.
        /// </summary>
        public int FpgaRead(string strDeviceIdence, int addr, ref byte[] pDat, int iLength)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strFpgaRead, true, addr, ref pDat, iLength, true);
        }

        public int fpga_w(byte[] pDeviceIdence, uint addr, byte[] pDat, ushort len, bool bAck)
        {
            return this.FpgaWite(this.GetDeviceName(pDeviceIdence), (int) addr, pDat, len, bAck);
        }

        /// <summary>
        /// Same as FlashWrite apart from the function name placed in the header.
        /// </summary>
        public int FpgaWite(string strDeviceIdence, int addr, byte[] pDat, int iLength, bool bAck)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strFpgaWrite, false, addr, ref pDat, iLength, bAck);
        }

        public int reg_r(byte[] pDeviceIdence, uint addr, ref byte[] pDat, ushort len)
        {
            return this.RegRead(this.GetDeviceName(pDeviceIdence), (int) addr, ref pDat, len);
        }

        public int RegRead(string strDeviceIdence, int addr, ref byte[] pDat, int iLength)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strRegRead, true, addr, ref pDat, iLength, true);
        }

        public int reg_w(byte[] pDeviceIdence, uint addr, byte[] pDat, ushort len, bool bAck)
        {
            return this.RegWrite(this.GetDeviceName(pDeviceIdence), (int) addr, pDat, len, bAck);
        }

        public int RegWrite(string strDeviceIdence, int addr, byte[] pDat, int iLength, bool bAck)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strRegWrite, false, addr, ref pDat, iLength, bAck);
        }

        public int get_gig_data(byte[] pDeviceIdence, ref byte[] pDat, ushort len)
        {
            return this.GetGigData(this.GetDeviceName(pDeviceIdence), ref pDat, len);
        }

        /// <summary>
        /// Always sends address 0, and like the other reads waits for a reply and copies iLength
        /// bytes back.
        /// </summary>
        public int GetGigData(string strDeviceIdence, ref byte[] pDat, int iLength)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strGetGiGData, true, 0, ref pDat, iLength, true);
        }

        public int Reset(byte[] pDeviceIdence)
        {
            return this.Reset_Software(this.GetDeviceName(pDeviceIdence));
        }

        /// <summary>
        /// A one-byte dummy buffer is passed because SelvitorFpgaOpeation rejects null and zero
        /// length. The reset goes out as an acknowledged write, so the call blocks for up to 2 s
        /// waiting for the reply.
        /// </summary>
        public int Reset_Software(string strDeviceIdence)
        {
            byte[] pDat = new byte[1];
            return this.SelvitorFpgaOpeation(strDeviceIdence, Const.strReset, false, 0, ref pDat, 1, true);
        }

        /// <summary>
        /// Reports 0 once shutdown has begun, even before devicesTable has been cleared.
        /// </summary>
        public int GetDeviceNumber()
        {
            if (this.NeedExit())
            {
                return 0;
            }
            if (this.devicesTable == null)
            {
                return 0;
            }
            return this.devicesTable.Count;
        }

        /// <summary>
        /// Fills pDat with a 4-byte header followed by one packed ID per device. The header holds
        /// the device count, a zero, the per-ID length and another zero. With two devices, pDat
        /// needs 2 × iDeviceIdLength + 4 bytes, or -1 is returned before anything is written.
        /// </summary>
        public int GetDeviceList(ref byte[] pDat)
        {
            if (pDat == null)
            {
                return -1;
            }
            if (this.devicesTable == null)
            {
                return -1;
            }
            int iOffset = 0;
            int deviceNumber = this.GetDeviceNumber();
            if (((Const.iDeviceIdLength * deviceNumber) + 4) > pDat.Length)
            {
                return -1;
            }
            // Only the low 8 bits of the count are stored, so a count of 256 is written as 0.
            pDat[iOffset++] = (byte) (deviceNumber & 0xff);
            pDat[iOffset++] = 0;
            pDat[iOffset++] = Const.iDeviceIdLength;
            pDat[iOffset++] = 0;
            lock (this.devicesTable)
            {
                foreach (DeviceManage manage in this.devicesTable)
                {
                    if (manage != null)
                    {
                        // An entry whose display ID fails the checks in GetDeviceNameToBuffer
                        // writes nothing and leaves iOffset unchanged.
                        this.GetDeviceNameToBuffer(manage.GetDisplayID(), ref pDat, ref iOffset);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the text ID from its packed form: three characters, a dash, one character, then
        /// the integer read from byte 4 printed as seven decimal digits split 2-dash-5. Bytes
        /// 'A','B','C','D' with 1234567 give "ABC-D12-34567", and with 45 give "ABC-D00-00045".
        /// Each digit is taken modulo 10, so only the lowest seven decimal digits appear. Returns
        /// null for a null array or one shorter than iDeviceIdLength.
        /// </summary>
        public string GetDeviceName(byte[] pDat)
        {
            int iOffset = 0;
            if (pDat == null)
            {
                return null;
            }
            if (Const.iDeviceIdLength > pDat.Length)
            {
                return null;
            }
            int iDivisor = 1000000;
            string strName = "";
            strName = strName + new string((char) pDat[iOffset++], 1);
            strName = strName + new string((char) pDat[iOffset++], 1);
            strName = strName + new string((char) pDat[iOffset++], 1);
            strName = strName + "-";
            strName = strName + new string((char) pDat[iOffset++], 1);
            int iNumber = Const.GetIntFromByte(pDat, iOffset);
            strName = strName + ((iNumber / iDivisor) % 10);
            iDivisor /= 10;
            strName = strName + ((iNumber / iDivisor) % 10);
            iDivisor /= 10;
            strName = strName + "-";
            strName = strName + ((iNumber / iDivisor) % 10);
            iDivisor /= 10;
            strName = strName + ((iNumber / iDivisor) % 10);
            iDivisor /= 10;
            strName = strName + ((iNumber / iDivisor) % 10);
            iDivisor /= 10;
            strName = strName + ((iNumber / iDivisor) % 10);
            iDivisor /= 10;
            return (strName + ((iNumber / iDivisor) % 10));
        }

        public int GetVersion()
        {
            return Const.iVersion;
        }

        public string LogGet()
        {
            return Log.Get();
        }

        public void LogClr()
        {
            Log.Clear();
        }

        /// <summary>
        /// Full shutdown for COM clients: Exit(null) stops everything, then the semaphore is
        /// released to wake a request still waiting for a reply. With a maximum count of 1, the
        /// second Release throws SemaphoreFullException once the first has filled it, and that
        /// exception is swallowed.
        /// </summary>
        public void Exit()
        {
            this.Exit(null);
            try
            {
                this.sema_DeviceManage.Release();
                this.sema_DeviceManage.Release();
            }
            catch (SemaphoreFullException)
            {
            }
            LogFile.CloseFile();
        }

        private byte HashGet()
        {
            return this.ucHashId;
        }

        /// <summary>
        /// Runs before each request, so a late reply carrying the previous id finds no ackData
        /// entry; after 255 the byte cast wraps to 0.
        /// </summary>
        private void HashNew()
        {
            this.ucHashId = (byte) (this.ucHashId + 1);
        }

        /// <summary>
        /// Inverse of GetDeviceName. It copies characters 0–2 and 4, skips positions 3 and 7, reads
        /// the digits at 5–6 and 8–12 as one decimal number and stores it with SetIntToByte.
        /// "ABC-D12-34567" writes 'A','B','C','D' and then 1234567, advancing iOffset past
        /// everything written. Returns -1 without writing when the name is not 13 characters long
        /// or pDat has fewer than iDeviceIdLength bytes left.
        /// </summary>
        private int GetDeviceNameToBuffer(string strDeviceName, ref byte[] pDat, ref int iOffset)
        {
            if (strDeviceName == null)
            {
                return -1;
            }
            // The sample literal supplies only the required length, 13 characters.
            if (strDeviceName.Length != "Y10-A67-12345".Length)
            {
                return -1;
            }
            byte[] bytes = Encoding.Default.GetBytes(strDeviceName);
            if (bytes == null)
            {
                return -1;
            }
            if (pDat == null)
            {
                return -1;
            }
            if ((iOffset + Const.iDeviceIdLength) > pDat.Length)
            {
                return -1;
            }
            int iIndex = 0;
            int iNumber = 0;
            pDat[iOffset++] = bytes[iIndex++];
            pDat[iOffset++] = bytes[iIndex++];
            pDat[iOffset++] = bytes[iIndex++];
            iIndex++;
            pDat[iOffset++] = bytes[iIndex++];
            iNumber += bytes[iIndex++] - '0';
            iNumber *= 10;
            iNumber += bytes[iIndex++] - '0';
            iNumber *= 10;
            iIndex++;
            iNumber += bytes[iIndex++] - '0';
            iNumber *= 10;
            iNumber += bytes[iIndex++] - '0';
            iNumber *= 10;
            iNumber += bytes[iIndex++] - '0';
            iNumber *= 10;
            iNumber += bytes[iIndex++] - '0';
            iNumber *= 10;
            iNumber += bytes[iIndex++] - '0';
            Const.SetIntToByte(iNumber, pDat, ref iOffset);
            return 0;
        }

        /// <summary>
        /// Worker loop: each pass first carries out a removal queued by Request_Exit, then waits up
        /// to 1000 ms on exitEvent; a signal ends the loop.
        /// </summary>
        private void Process()
        {
            while (!this.NeedExit())
            {
                if (this.strExitIdence != null)
                {
                    // With an ID, Exit removes only the devices whose IP address equals it; the
                    // worker and the other devices keep running.
                    this.Exit(this.strExitIdence);
                    this.strExitIdence = null;
                }
                lock (this.devicesTable)
                {
                    foreach (DeviceManage manage in this.devicesTable)
                    {
                        if (this.NeedExit())
                        {
                            break;
                        }
                    }
                }
                if (this.exitEvent.WaitOne(1000))
                {
                    if (this.NeedExit())
                    {
                        break;
                    }
                    Log.Add("DevicesManage Process Exit1.");
                    break;
                }
            }
            if (!this.NeedExit())
            {
                Log.Add("DevicesManage Process Exit2.");
            }
            // When shutdown is already under way, Exit returns at once through its NeedExit guard,
            // so the worker never tries to join itself here.
            this.Exit(null);
        }

        /// <summary>
        /// Sends one request and, for reads or acknowledged writes, waits for its reply. Returns -1
        /// for bad arguments, 0 when done, 1 when no reply arrives within 2000 ms, 2 when shutdown
        /// has begun and 3 on an exception. The whole exchange runs under bUsingLock, so a second
        /// caller waits until the first has its reply or has timed out.
        /// </summary>
        private int SelvitorFpgaOpeation(string strDeviceIdence, string strFunc, bool bRead, int uiAddress, ref byte[] pDatabuffer, int iLength, bool bAck)
        {
            if (pDatabuffer == null)
            {
                return -1;
            }
            if (iLength == 0)
            {
                return -1;
            }
            int iResult = 3;
            int iDataLength = 0;
            byte[] datas = null;
            lock (this.bUsingLock)
            {
                if (this.NeedExit())
                {
                    return 2;
                }
                try
                {
                    // Any leftover entry under the new id is removed first, so the Add calls below
                    // cannot hit a duplicate key after the counter wraps.
                    this.HashNew();
                    this.ackData.Remove(this.HashGet().ToString());
                    // The last min(iLength, iDetectBytes) bytes of a read buffer are preset to
                    // UCHAR_SPECTIAL_FLAG; when iLength is no larger than iDetectBytes, the whole
                    // buffer is.
                    int iDetectLength = (iLength <= Const.iDetectBytes) ? iLength : Const.iDetectBytes;
                    iDataLength = iLength - iDetectLength;
                    if (iDataLength < 0)
                    {
                        iDataLength = 0;
                        iDetectLength = iLength;
                    }
                    // The header is text holding function, address and length, each followed by
                    // strParamsSeg, with address and length written as decimal numbers.
                    string strHeader = Const.strFunc + strFunc + Const.strParamsSeg + Const.strAddress + uiAddress + Const.strParamsSeg
                        + Const.strLength + iLength + Const.strParamsSeg;
                    if (bRead)
                    {
                        // A reply shorter than iLength overwrites only the front of this buffer,
                        // so the flag bytes at the end stay in place and are copied back to the
                        // caller.
                        datas = new byte[iLength];
                        for (int i = iDataLength; i < iLength; i++)
                        {
                            datas[i] = Const.UCHAR_SPECTIAL_FLAG;
                        }
                        this.ackData.Add(this.HashGet().ToString(), datas);
                        LogFile.WriteReceiveTextLog(strHeader);
                        // A read sends only the header text, always asks for an acknowledgement,
                        // and passes the header's character count as the length.
                        this.TransData_Byte(strDeviceIdence, NET_COMMAND_TYPE.FPGA_SELVITOR, 0, this.HashGet(), Encoding.Default.GetBytes(strHeader), strHeader.Length, true);
                    }
                    else
                    {
                        // The header states its own final length, digits included. A 40-character
                        // header plus constants totalling 10 characters gives 50, and adding 2
                        // digits makes 52. Appending the constants and "52" then makes the header
                        // exactly 52 characters long.
                        int iHeaderLength = strHeader.Length + Const.strStringLength.Length + Const.strParamsSeg.Length;
                        iHeaderLength += iHeaderLength.ToString().Length;
                        strHeader = strHeader + Const.strStringLength + iHeaderLength + Const.strParamsSeg;
                        datas = new byte[iHeaderLength + iLength];
                        // Copies strHeader.Length bytes of the encoded header, which assumes
                        // Encoding.Default gives one byte per character for this ASCII text.
                        Array.Copy(Encoding.Default.GetBytes(strHeader), datas, strHeader.Length);
                        // The payload starts right after the header at strHeader.Length, so datas
                        // is the header followed by iLength bytes with no gap.
                        for (int i = 0; i < iLength; i++)
                        {
                            datas[strHeader.Length + i] = pDatabuffer[i];
                        }
                        this.ackData.Add(this.HashGet().ToString(), datas);
                        LogFile.WriteReceiveTextLog(strHeader);
                        this.TransData_Byte(strDeviceIdence, NET_COMMAND_TYPE.FPGA_SELVITOR, 0, this.HashGet(), datas, datas.Length, bAck);
                    }
                    if (bRead || bAck)
                    {
                        // ProtocalParse releases the semaphore only after copying the reply into
                        // datas, so a successful wait means the buffer is already filled.
                        if (!this.sema_DeviceManage.WaitOne(2000))
                        {
                            LogFile.WriteReceiveTextLog("waitone sema_DeviceManage Time out");
                            iResult = 1;
                        }
                        else
                        {
                            if (bRead)
                            {
                                // Copies all iLength bytes of datas; if pDatabuffer is shorter
                                // this throws, and the catch makes the result 3.
                                Array.Copy(datas, pDatabuffer, datas.Length);
                            }
                            iResult = 0;
                        }
                    }
                    else
                    {
                        iResult = 0;
                    }
                    // The entry is removed while the lock is still held, so a reply arriving after
                    // a timeout finds no buffer and releases nothing.
                    this.ackData.Remove(this.HashGet().ToString());
                    LogFile.WriteReceiveTextLog("RECV : " + Const.BufferToHex(pDatabuffer));
                }
                catch (Exception exception)
                {
                    // During shutdown the exception is not logged and iResult keeps its current
                    // value, 3 unless already changed.
                    if (!this.NeedExit())
                    {
                        iResult = 3;
                        Log.Add("SelvitorFpgaOpeation Error:" + exception.ToString());
                    }
                }
            }
            return iResult;
        }

        public ArrayList GetDevicesTable()
        {
            return this.devicesTable;
        }

        /// <summary>
        /// Forwards the frame to each device whose IdenceJundge accepts the ID. If several match,
        /// each one receives it; if none match, nothing is sent, and the request only shows up as a
        /// reply timeout.
        /// </summary>
        public void TransData_Byte(string strDeviceIdence, NET_COMMAND_TYPE ucCommand, byte ucIdence, byte ucHashId, byte[] DataBuffer, int iLength, bool bAck)
        {
            if (!this.NeedExit())
            {
                if (this.devicesTable != null)
                {
                    lock (this.devicesTable)
                    {
                        foreach (DeviceManage manage in this.devicesTable)
                        {
                            if (this.NeedExit())
                            {
                                break;
                            }
                            if ((manage != null) && manage.IdenceJundge(strDeviceIdence))
                            {
                                manage.TransData_Byte(ucCommand, ucIdence, ucHashId, DataBuffer, iLength, bAck);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first matching device's address, or null when none matches or shutdown has
        /// begun.
        /// </summary>
        public string GetIpAddress(string strDeviceIdence)
        {
            if (this.NeedExit())
            {
                return null;
            }
            if (this.devicesTable == null)
            {
                return null;
            }
            lock (this.devicesTable)
            {
                foreach (DeviceManage manage in this.devicesTable)
                {
                    if (this.NeedExit())
                    {
                        break;
                    }
                    if ((manage != null) && manage.IdenceJundge(strDeviceIdence))
                    {
                        return manage.GetIpAddress();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns -1 when the table is gone or no device matches.
        /// </summary>
        public int Get_PacketNum(string strDeviceIdence)
        {
            if (this.devicesTable == null)
            {
                return -1;
            }
            lock (this.devicesTable)
            {
                foreach (DeviceManage manage in this.devicesTable)
                {
                    if ((manage != null) && manage.IdenceJundge(strDeviceIdence))
                    {
                        return manage.Get_PacketNum();
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// True only for a matching device that has not begun its own exit.
        /// </summary>
        public bool JundgeHostExist(string strDeviceIdence)
        {
            if (this.devicesTable == null)
            {
                return false;
            }
            lock (this.devicesTable)
            {
                foreach (DeviceManage manage in this.devicesTable)
                {
                    if ((manage != null) && manage.IdenceJundge(strDeviceIdence))
                    {
                        return !manage.NeedExit();
                    }
                }
            }
            return false;
        }

        public bool NeedExit()
        {
            return this.bNeedExit;
        }

        /// <summary>
        /// With a null ID this is full shutdown: it sets bNeedExit, stops udpRece, and exits and
        /// removes every device that reports an IP address. It then signals and joins the worker
        /// and drops devicesTable. With an ID it only exits and removes devices whose IP address
        /// equals that ID. Once shutdown has begun, later calls do nothing.
        /// </summary>
        public void Exit(string strExitID)
        {
            if (!this.NeedExit())
            {
                Log.Add("DevicesManage Exit1.");
                if (strExitID == null)
                {
                    this.bNeedExit = true;
                    if (this.udpRece != null)
                    {
                        this.udpRece.Exit();
                        this.udpRece = null;
                    }
                }
                lock (this.devicesTable)
                {
                    if (this.devicesTable.Count > 0)
                    {
                        // Walking backwards keeps the indices of not-yet-visited entries valid
                        // after RemoveAt.
                        for (int i = this.devicesTable.Count - 1; i >= 0; i--)
                        {
                            DeviceManage manage = (DeviceManage) this.devicesTable[i];
                            if (manage != null)
                            {
                                string ipAddress = manage.GetIpAddress();
                                // Devices reporting no IP address stay in the table here; on full
                                // shutdown the table is cleared afterwards anyway.
                                if (ipAddress != null)
                                {
                                    if (this.NeedExit() || ipAddress.Equals(strExitID))
                                    {
                                        manage.Exit();
                                        this.devicesTable.RemoveAt(i);
                                        Log.Add("Removed: " + strExitID + " DevicesTable.Count: " + this.devicesTable.Count);
                                    }
                                }
                            }
                        }
                    }
                }
                if (this.NeedExit())
                {
                    if (this.thread != null)
                    {
                        Log.Add("DevicesManage Exit2.");
                        this.exitEvent.Set();
                        // Join blocks until the worker, woken by exitEvent, has returned from
                        // Process.
                        this.thread.Join();
                        this.thread = null;
                    }
                    if (this.devicesTable != null)
                    {
                        this.devicesTable.Clear();
                        this.devicesTable = null;
                    }
                }
            }
        }

        /// <summary>
        /// Queues one device removal for the worker thread. If another is already pending, this
        /// request waits up to 6 seconds for it to be taken, then is queued.
        /// </summary>
        public void Request_Exit(string strDeviceIdence)
        {
            // Polls every 100 ms and gives up after the 61st sleep; the new ID then overwrites one
            // that is still pending.
            for (int i = 1; this.strExitIdence != null; i++)
            {
                Thread.Sleep(100);
                if (i > 60)
                {
                    break;
                }
            }
            Log.Add("DevicesManage Request_Exit:" + strDeviceIdence);
            this.strExitIdence = strDeviceIdence;
        }
    }
}
