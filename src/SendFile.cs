/*
 * Holds the device, host, port and interval it is given, and keeps a low-priority background
 * thread sleeping iHeartInterval milliseconds per pass until Exit sets bNeedExit.
 */
namespace ledAsync
{
    using System;
    using System.Threading;

    internal class SendFile
    {
        public DeviceManage deviceManage;
        private Thread thread;
        private string hostIP;
        private int iTcpPort;
        private int iHeartInterval;
        private bool bNeedExit;

        public SendFile(DeviceManage deviceManage, string hostIP, int iTcpPort, int iHeartInterval)
        {
            this.deviceManage = deviceManage;
            this.hostIP = hostIP;
            this.iTcpPort = iTcpPort;
            this.iHeartInterval = iHeartInterval;
            this.thread = new Thread(new ThreadStart(this.Process));
            this.thread.Priority = ThreadPriority.Lowest;
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        private void Process()
        {
            while (!this.NeedExit())
            {
                try
                {
                    // A negative interval other than -1 makes Sleep throw, which is logged and
                    // ends the loop; -1 makes it sleep indefinitely.
                    Thread.Sleep(this.iHeartInterval);
                }
                catch (Exception exception)
                {
                    if (!this.NeedExit())
                    {
                        Log.Add("SendFile Process Error:" + exception.ToString());
                    }
                    break;
                }
            }
            this.Exit();
        }

        public bool NeedExit()
        {
            return this.bNeedExit;
        }

        /// <summary>
        /// The thread gets 1 s to return after bNeedExit is set, or it is aborted. An interval
        /// longer than that, or -1, can leave it mid-sleep at the deadline.
        /// </summary>
        public void Exit()
        {
            if (!this.NeedExit())
            {
                this.bNeedExit = true;
                if (this.thread != null)
                {
                    if (!this.thread.Join(1000))
                    {
                        this.thread.Abort();
                    }
                    this.thread = null;
                }
                this.deviceManage = null;
            }
        }
    }
}
