/*
 * Keeps a reference to obj alongside a low-priority background thread that only waits on exitEvent
 * in 5-second slices until Exit is called. Exit sets bNeedExit, signals the event, joins the
 * thread and then clears obj, so the reference is released only after the thread has finished. If
 * the wait throws, the thread logs the exception and the file, method and line of its own catch
 * site, then leaves the loop.
 */
namespace ledAsync
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// Fields keep declaration order in memory, which matters only if an instance is marshalled to
    /// unmanaged code.
    /// </summary>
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

        private void Process()
        {
            while (!this.NeedExit())
            {
                try
                {
                    // The 5000 ms timeout only leads to a fresh NeedExit check; a signal from Exit
                    // ends the loop at once.
                    if (this.exitEvent.WaitOne(5000))
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    Log.Add("New Process Error:" + exception.ToString());
                    if (!this.NeedExit())
                    {
                        try
                        {
                            // StackFrame(true) describes this Process method at this point, not
                            // the frame that threw, so the logged location is the catch block.
                            // File name and line come back null and 0 when debug symbols are
                            // unavailable.
                            StackFrame stackFrame0 = new StackFrame(true);
                            if (stackFrame0 != null)
                            {
                                StackTrace stackTrace = new StackTrace(stackFrame0);
                                if (stackTrace == null)
                                {
                                    Log.Add("stackTrace null！");
                                }
                                else
                                {
                                    StackFrame stackFrame = stackTrace.GetFrame(0);
                                    if (stackFrame == null)
                                    {
                                        Log.Add("stackFrame null！");
                                    }
                                    else
                                    {
                                        string strFilePathAndName = stackFrame.GetFileName();
                                        if (strFilePathAndName == null)
                                        {
                                            Log.Add("strFilePathAndName null！");
                                        }
                                        else
                                        {
                                            // Keeps the text after the last backslash; with no
                                            // backslash, LastIndexOf gives -1 and the whole path
                                            // is kept.
                                            string strFileName = strFilePathAndName.Substring(strFilePathAndName.LastIndexOf('\\') + 1);
                                            if (strFileName == null)
                                            {
                                                Log.Add("strFileName null！");
                                            }
                                            else
                                            {
                                                string strFunctionName = stackFrame.GetMethod().Name;
                                                if (strFunctionName == null)
                                                {
                                                    Log.Add("strFunctionName null！");
                                                }
                                                else
                                                {
                                                    // The logged line number is one more than the frame
                                                    // reports.
                                                    int iLine = stackFrame.GetFileLineNumber() + 1;
                                                    Log.Add(strFileName + "-->" + strFunctionName + "()-->L" + iLine);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Log.Add("stackFrame0 null！");
                            }
                        }
                        catch (Exception exception2)
                        {
                            Log.Add("New Process Error:" + exception2.ToString());
                        }
                    }
                    break;
                }
            }
            // When the loop ended through Exit, bNeedExit is already set and this call returns at
            // once.
            this.Exit();
        }

        public bool NeedExit()
        {
            return this.bNeedExit;
        }

        public void Exit()
        {
            if (!this.NeedExit())
            {
                this.bNeedExit = true;
                if (this.thread != null)
                {
                    this.exitEvent.Set();
                    // Join waits for Process to return before obj is dropped.
                    this.thread.Join();
                    this.thread = null;
                }
                this.obj = null;
            }
        }
    }
}
