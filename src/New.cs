namespace ledAsync
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    [StructLayout(LayoutKind.Sequential)]
    internal class New
    {
        public object obj;
        private Thread thread;
        private bool bNeedExit;
        private AutoResetEvent exitEvent = new AutoResetEvent(false);

        public New(object obj)
        {
            this.obj = obj;
            this.thread = new Thread(new ThreadStart(this.Process));
            this.thread.Priority = ThreadPriority.Lowest;
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        /// <summary>
        /// Idles, waking every 5 seconds, until Exit signals exitEvent. An exception logs where it
        /// happened and then ends the loop.
        /// </summary>
        private void Process()
        {
            while (!this.NeedExit())
            {
                try
                {
                    if (this.exitEvent.WaitOne(5000))
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    Log.Add("New Process Error:" + exception.ToString(), false);
                    if (!this.NeedExit())
                    {
                        try
                        {
                            StackFrame frame = new StackFrame(true);
                            if (frame != null)
                            {
                                StackTrace trace = new StackTrace(frame);
                                if (trace == null)
                                {
                                    Log.Add("stackTrace null！", false);
                                }
                                else
                                {
                                    StackFrame frame2 = trace.GetFrame(0);
                                    if (frame2 == null)
                                    {
                                        Log.Add("stackFrame null！", false);
                                    }
                                    else
                                    {
                                        string fileName = frame2.GetFileName();
                                        if (fileName == null)
                                        {
                                            Log.Add("strFilePathAndName null！", false);
                                        }
                                        else
                                        {
                                            string strFileName = fileName.Substring(frame2.GetFileName().LastIndexOf('\\') + 1);
                                            if (strFileName == null)
                                            {
                                                Log.Add("strFileName null！", false);
                                            }
                                            else
                                            {
                                                string name = frame2.GetMethod().Name;
                                                if (name == null)
                                                {
                                                    Log.Add("strFunctionName null！", false);
                                                }
                                                else
                                                {
                                                    // One is added to the frame's line number before
                                                    // logging, so the logged line is one past what the
                                                    // frame reports.
                                                    int iLine = frame2.GetFileLineNumber() + 1;
                                                    Log.Add(strFileName + "-->" + name + "()-->L" + iLine, false);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Log.Add("stackFrame0 null！", false);
                            }
                        }
                        catch (Exception exception2)
                        {
                            Log.Add("New Process Error:" + exception2.ToString(), false);
                        }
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
        /// Idempotent: the flag makes repeat calls no-ops. Join waits for the worker, which wakes
        /// on exitEvent at once.
        /// </summary>
        public void Exit()
        {
            if (!this.NeedExit())
            {
                this.bNeedExit = true;
                if (this.thread != null)
                {
                    this.exitEvent.Set();
                    this.thread.Join();
                    this.thread = null;
                }
                this.obj = null;
            }
        }
    }
}
