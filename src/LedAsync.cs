/*
 * Holds the shared protocol constants, the byte-packing and checksum helpers, and hex text
 * formatting. It also declares the COM-visible interface for callers and the enums for command
 * types, frame stages and operation results. The helpers are static and keep no state. The flag
 * constants come in pairs, where the second value is the bitwise complement of the first.
 */
using System;
using System.Runtime.InteropServices;

namespace ledAsync
{
    public class Const
    {
        public const int iVersion = 20180427;
        public const bool bDisplayLog = false;
        public const int iDeviceIdLength = 8;
        
        public const int iTimeOut_CommandAck = 3000;

        public const int iDetectBytes = 20;

        public const int FLASH_PAGE_SIZE = 4096;
        public const int FLASH_SECTIONT_NUM = 1024;
        /// <summary>
        /// Equals FLASH_PAGE_SIZE times FLASH_SECTIONT_NUM: 4096 × 1024 = 4194304.
        /// </summary>
        public const int FLASH_SIZE = 4194304;

        public static byte UCHAR_SPECTIAL_FLAG = 0x55;
        /// <summary>
        /// The complement of 0x55 is 0xAA. Likewise the ushort pair is 0x55AA and 0xAA55, and the
        /// int pair is 0x55AA55AA and 0xAA55AA55, which is negative as an int.
        /// </summary>
        public static byte UCHAR_SPECTIAL_FLAG_REVERSE = (byte)(~UCHAR_SPECTIAL_FLAG);
        public static ushort USHORT_SPECTIAL_FLAG = 0x55AA;
        public static ushort USHORT_SPECTIAL_FLAG_REVERSE = (ushort)(~USHORT_SPECTIAL_FLAG);
        public static int UINT_SPECTIAL_FLAG = 0x55AA55AA;
        public static int UINT_SPECTIAL_FLAG_REVERSE = ~UINT_SPECTIAL_FLAG;

        /// <summary>
        /// The string pair spells the int flags in hexadecimal.
        /// </summary>
        public const string STRING_SPECTIAL_FLAG = "55AA55AA";
        public const string STRING_SPECTIAL_FLAG_REVERSE = "AA55AA55";

        /// <summary>
        /// Writes iValue little-endian into four bytes and advances iOffset by 4; for 0x12345678
        /// the bytes are 78 56 34 12. Returns 0, or -1 for a null buffer. The caller must make sure
        /// four bytes fit from iOffset.
        /// </summary>
        public static int SetIntToByte(int iValue, byte[] pBuffer, ref int iOffset)
        {
            if (pBuffer == null) return -1;
            pBuffer[iOffset++] = ((byte)iValue);
            pBuffer[iOffset++] = ((byte)(iValue >> 8));
            pBuffer[iOffset++] = ((byte)(iValue >> 16));
            pBuffer[iOffset++] = ((byte)(iValue >> 24));
            return 0;
        }

        /// <summary>
        /// Reads four bytes little-endian, the reverse of SetIntToByte. iOffset is passed by value,
        /// so the caller's offset is not advanced. Returns -1 for a null buffer.
        /// </summary>
        public static int GetIntFromByte(byte[] pBuffer, int iOffset)
        {
            int iValue = 0;
            if (pBuffer == null) return -1;
            iValue += pBuffer[iOffset++];
            iValue += (((int)pBuffer[iOffset++]) << 8);
            iValue += (((int)pBuffer[iOffset++]) << 16);
            iValue += (((int)pBuffer[iOffset++]) << 24);
            return iValue;
        }

        /// <summary>
        /// Sums the bytes from iStart up to but excluding iEnd, wrapping modulo 256, and returns
        /// the bitwise complement. For bytes 01 and 02 the sum is 03 and the result is 0xFC; an
        /// empty range gives 0xFF.
        /// </summary>
        public static byte GetCheckCodeIn8(byte[] pBuffer, int iStart, int iEnd)
        {
            byte ucSum = 0x00;

            for (; iStart < iEnd; iStart++)
            {
                ucSum += pBuffer[iStart];
            }

            return (byte)~ucSum;
        }

        public const string strEqual = "=";
        public const string strParamsSeg = ";";

        /// <summary>
        /// Each key constant already ends with strEqual, so appending a value yields a key=value
        /// pair; for example strFunc + strFlashRead gives "Func=FlashRead".
        /// </summary>
        public const string strFunc     = "Func" + strEqual;
        public const string strAddress  = "Address" + strEqual;
        public const string strLength   = "Length" + strEqual;
        public const string strStringLength = "StringLength" + strEqual;
        public const string strFlashRead = "FlashRead";
        public const string strFlashWrite = "FlashWrite";
        public const string strFpgaRead = "FpgaRead";
        public const string strFpgaWrite = "FpgaWrite";
        public const string strRegRead = "RegRead";
        public const string strRegWrite = "RegWrite";
        public const string strGetGiGData = "GetGiGData ";
        public const string strReset = "Reset";

        /// <summary>
        /// Returns the bytes as uppercase hex pairs separated by single spaces, so {0x01, 0xAB}
        /// gives "01 AB". A null or empty array gives null.
        /// </summary>
        public static string BufferToHex(byte[] Databuffer)
        {
            return (Databuffer != null) ? Databuffer.Length > 0 ? (BitConverter.ToString(Databuffer).Replace("-", " ")) : null : null;
        }

        /// <summary>
        /// Formats iData as uppercase hex, left-padded with zeros to iDataNum digits. The loop
        /// starts at iData, or at 1 when iData is not positive, and multiplies by 16 until it
        /// reaches 16^(iDataNum-1), adding one zero per step. Example: iData 0x1A with iDataNum 4
        /// gives a limit of 4096; i goes 26, then 416, then 6656, adding two zeros, so the result
        /// is "001A". Wider values are not truncated, and iDataNum below 1 returns null.
        /// </summary>
        public static string HexToString(int iData, int iDataNum)
        {
            if (iDataNum < 1)
            {
                return null;
            }

            int i;
            string strHex = "";

            iDataNum--;

            for(i = (iData > 0) ? iData : 1; i<(1 << (4 * iDataNum)); i <<= 4)
            {
                strHex += "0";
            }

            strHex += string.Format("{0:X}", iData);

            return strHex;
        }

    }

    //-----------------------------------------------------------------
    //--------------------------用户侧接口--------------------------
    //-----------------------------------------------------------------
    [ComVisible(true), Guid("63EA4C93-4FAE-47FF-AA51-6EEA46B9FF7A")]
    public interface ILedAsync
    {
        /// <summary>
        /// Each operation comes in two forms. The lowercase form takes the device identity as
        /// bytes, with a UInt32 address and UInt16 length. The PascalCase form takes the identity
        /// as a string, with int address and length. Read operations fill pDat through ref. The
        /// interface is exposed to COM under a fixed Guid, so reordering members or changing
        /// signatures changes that contract.
        /// </summary>
        int flash_r(byte[] pDeviceIdence, UInt32 addr, ref byte[] pDat, UInt16 len);
        int FlashRead(string strDeviceIdence, int uiAddress, ref byte[] pDat, int iLength);
        int flash_w(byte[] pDeviceIdence, UInt32 addr, byte[] pDat, UInt16 len, bool bAck);
        int FlashWrite(string strDeviceIdence, int uiAddress, byte[] pDat, int iLength, bool bAck);
        int fpga_r(byte[] pDeviceIdence, UInt32 addr, ref byte[] pDat, UInt16 len);
        int FpgaRead(string strDeviceIdence, int uiAddress, ref byte[] pDat, int iLength);
        int fpga_w(byte[] pDeviceIdence, UInt32 addr, byte[] pDat, UInt16 len, bool bAck);
        int FpgaWite(string strDeviceIdence, int uiAddress, byte[] pDat, int iLength, bool bAck);
        int reg_r(byte[] pDeviceIdence, UInt32 addr, ref byte[] pDat, UInt16 len);
        int RegRead(string strDeviceIdence, int uiAddress, ref byte[] pDat, int iLength);
        int reg_w(byte[] pDeviceIdence, UInt32 addr, byte[] pDat, UInt16 len, bool bAck);
        int RegWrite(string strDeviceIdence, int uiAddress, byte[] pDat, int iLength, bool bAck);
        int get_gig_data(byte[] pDeviceIdence, ref byte[] pDat, UInt16 len);
        int GetGigData(string strDeviceIdence, ref byte[] pDat, int iLength);
        int Reset(byte[] pDeviceIdence);
        int Reset_Software(string strDeviceIdence);

        int GetDeviceNumber();
        int GetDeviceList(ref byte[] pDat);
        string GetDeviceName(byte[] pDeviceIdence);
        int GetVersion();
        string LogGet();
        void LogClr();
        void Exit();
    }

    /// <summary>
    /// TcpCommunication casts these values to a byte when sending; TICK (1) is the heartbeat it
    /// sends each interval. NUM equals the member count before it, 6.
    /// </summary>
    public enum NET_COMMAND_TYPE
    {
        NONE = 0,
        TICK,
        FPGA_SELVITOR,
        UART_SENSOR,
        UART_FPGA,
        UART_EXTENSION,
        NUM,
    };

    /// <summary>
    /// NUM is 8, one past the last stage.
    /// </summary>
    internal enum FRAME_PROTOCAL_STAGE
    {
        NONE = 0,
        HEAD,
        NAMEPALAT,
        STX,
        TEXT,
        ETX,
        CHECK,
        TAIL,

        NUM,
    };

    /// <summary>
    /// SUCCESS is 0, so any nonzero value is a non-success outcome; NUM is 4.
    /// </summary>
    public enum PROCESS_RESAULT
    {
        SUCCESS = 0,
        TIME_OUT,
        STOP,
        FAIL,
        NUM,
    };

}
