/*
 * Writes timestamped messages through one static writer to a daily text file in a Log folder
 * beside the application. OpenFile must run first: before it and after CloseFile, both write
 * methods return without doing anything. A second OpenFile while the file is open is ignored.
 */
using System;
using System.Text;
using System.IO;

namespace ledAsync
{
    class LogFile
    {
        private static int iOpenFlag = 0;
        private static StreamWriter sw;
        //--------------------------------------------------------------------
        public static void OpenFile(String strFileName)
        {
            if (iOpenFlag != 0) return;

            string strFileDir = AppDomain.CurrentDomain.BaseDirectory + "Log\\";
            if (!Directory.Exists(strFileDir))
            {
                Directory.CreateDirectory(strFileDir);
            }

            DateTime dDateTime = DateTime.Now;
            // The name is the date as yyyy-MM-dd followed directly by strFileName, so "system"
            // gives yyyy-MM-ddsystem.txt. Reopening on the same day appends to that file.
            string strFilePath = strFileDir + dDateTime.ToString("yyyy-MM-dd") + strFileName + ".txt";

            if (!File.Exists(strFilePath))
            {
                sw = File.CreateText(strFilePath);
            }
            else
            {
                sw = File.AppendText(strFilePath);
            }

            iOpenFlag = 1;
        }

        public static void WriteTextLog(String strMessage)
        {
            if (iOpenFlag != 1) return;
            
            StringBuilder sb = new StringBuilder();
            DateTime dateTime = DateTime.Now;
            sb.Append("Time:" + dateTime + ";Message: " + strMessage + "\r\n");
            // WriteLine adds its own line break after the appended \r\n, so entries are separated
            // by a blank line. Nothing is flushed here, so text reaches the file when the writer's
            // buffer fills or when CloseFile runs.
            sw.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Same format and destination as WriteTextLog.
        /// </summary>
        public static void WriteReceiveTextLog(String strMessage)
        {
            if (iOpenFlag != 1) return;
            
            StringBuilder sb = new StringBuilder();
            DateTime dateTime = DateTime.Now;
            sb.Append("Time:" + dateTime + ";Message: " + strMessage + "\r\n");
            sw.WriteLine(sb.ToString());
        }

        public static void CloseFile()
        {
            if (iOpenFlag != 1) return;
            // The flag is cleared before Close, so any write that checks it afterwards is skipped.
            iOpenFlag = 0;

            sw.Close();
        }

    }
}
