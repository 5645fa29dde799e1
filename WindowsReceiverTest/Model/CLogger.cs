using System;
using System.Diagnostics;
using System.Globalization;

namespace Windows_Receiver_Test.Model
{
    // CLogger class
    public class CLogger
    {
        public BeamOpServer mybeamopserver = null;
        public CLogger()
        {
        }
        /// <summary>
        /// Frame 1 is the caller, so by default this returns "[Class::Method]" of whoever called
        /// it; a logger passes a deeper frame to name its own caller. Any reflection failure
        /// yields an empty string.
        /// </summary>
        public static String __Function(int frame = 1)
        {
            try
            {
                StackTrace st = new StackTrace();
                String sClassName = st.GetFrame(frame).GetMethod().ReflectedType.Name;
                String sFunc = st.GetFrame(frame).GetMethod().Name;

                return String.Format("[{0}::{1}]", sClassName, sFunc);
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        public void LogConsole(String sNote, String msg)
        {
            // Frame 2 skips LogConsole itself, so the tag names the original caller.
            Console.WriteLine(GetTimeStamp() + "\t[" + __Function(2) + "][" + sNote + "]" + msg);
        }

        public void LogConsole(string sClass, string sFun, String msg)
        {
            Console.WriteLine(GetTimeStamp() + "\t[" + sClass + "][" + sFun  + "]" + msg);
        }

        public String GetTimeStamp()
        {
            // Time of day only, to milliseconds, e.g. "14:05:09.123"; the invariant culture keeps
            // the separators fixed.
            return DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
