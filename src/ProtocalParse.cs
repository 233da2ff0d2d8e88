/*
 * Acts on each complete, checksum-valid frame collected by StreamPort, reading the command type,
 * hash id and payload straight from StreamPort's public fields. It first walks the connection
 * chain to the owning DevicesManage and stops if any link is missing or the connection is exiting.
 * It then ticks the connection unless an exit has been requested and dispatches on the command
 * type. Request replies go back to DevicesManage, UART_EXTENSION payloads are logged as hex, and
 * other types are ignored.
 */
namespace ledAsync
{
    using System;

    internal class ProtocalParse
    {
        private StreamPort streamPort;

        public ProtocalParse(StreamPort streamPort)
        {
            this.streamPort = streamPort;
        }

        /// <summary>
        /// Called for each frame whose checksum is valid. For FPGA_SELVITOR it copies the payload
        /// into the buffer registered under the echoed hash id and wakes the waiting request.
        /// </summary>
        public void Process()
        {
            if ((((this.streamPort != null) && (this.streamPort.tcpCommunication != null)) && ((this.streamPort.tcpCommunication.deviceManage != null) && (this.streamPort.tcpCommunication.deviceManage.devicesManage != null))) && !this.streamPort.tcpCommunication.NeedExit())
            {
                if (!this.streamPort.tcpCommunication.HaveRequestingExit())
                {
                    this.streamPort.tcpCommunication.Tick();
                }
                switch (this.streamPort.ucCommandType)
                {
                    case NET_COMMAND_TYPE.FPGA_SELVITOR:
                        try
                        {
                            // byte.ToString gives the same decimal key SelvitorFpgaOpeation uses;
                            // id 7 becomes "7".
                            string strHashId = this.streamPort.ucHashId.ToString();
                            if (strHashId != null)
                            {
                                byte[] buffer = (byte[]) this.streamPort.tcpCommunication.deviceManage.devicesManage.ackData[strHashId];
                                // A reply longer than the registered buffer is dropped without a
                                // release, so the waiting request times out and returns 1. A
                                // missing entry, as after a timeout, is dropped the same way.
                                if ((buffer != null) && (buffer.Length >= this.streamPort.iReceLength))
                                {
                                    Array.Copy(this.streamPort.ReceBuffer, buffer, this.streamPort.iReceLength);
                                    this.streamPort.tcpCommunication.deviceManage.devicesManage.sema_DeviceManage.Release();
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Add("ProtocalParse Process Error:" + exception.ToString());
                        }
                        break;

                    case NET_COMMAND_TYPE.UART_EXTENSION:
                    {
                        if (this.streamPort.iReceLength > 0)
                        {
                            string strHex = Const.BufferToHex(this.streamPort.ReceBuffer);
                            // Keeps iReceLength * 3 characters, the payload's share of the hex
                            // text when each byte takes three characters.
                            string strBuffer = strHex.Substring(0, this.streamPort.iReceLength * 3) + ";";
                            Log.Add(strBuffer);
                        }
                        break;
                    }
                    case NET_COMMAND_TYPE.TICK:
                    case NET_COMMAND_TYPE.UART_SENSOR:
                    case NET_COMMAND_TYPE.UART_FPGA:
                    default:
                        break;
                }
            }
        }
    }
}
