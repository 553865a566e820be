/*
 * An immutable record of a crash, holding source, version, exception type, description and system
 * info, either given directly or collected from a live exception.
 */
using System;

namespace Zalsabex.Exceptions
{
    public class ExceptionInfo
    {
        public string Source
        {
            get;
            private set;
        }
        public Eldelin.Version Version
        {
            get;
            private set;
        }
        public string ExceptionType
        {
            get;
            private set;
        }
        public string Description
        {
            get;
            private set;
        }
        public string SystemInfo
        {
            get;
            private set;
        }

        public ExceptionInfo(string source, Eldelin.Version vers, string extype, string desc, string sysinfo)
        {
            ExceptionType = extype;
            Description = desc;
            Version = vers;
            Source = source;
            SystemInfo = sysinfo;
        }
        /// <summary>
        /// Source, version and system info come from shared state. The type name and the
        /// description are each guarded, so a failure there yields fallback text instead of a
        /// second exception. prefix is passed through to ExceptionUtils.ExceptionToString.
        /// </summary>
        public ExceptionInfo(Exception objException, string prefix = null)
        {
            Source = Eldelin.Debug.Source;
            Version = Eldelin.Debug.Version;

            SystemInfo = ExceptionUtils.SysInfoToString();

            try
            {
                ExceptionType = objException.GetType().FullName;
            }
            catch
            {
                ExceptionType = "UNKNOWN EXCEPTION TYPE";
            }

            try
            {
                Description = ExceptionUtils.ExceptionToString("", objException, prefix);
            }
            catch (Exception e)
            {
                Description = "Error while generating exception string:\n" + e;
            }
        }

        /// <summary>
        /// Puts the system info first, then the description, with a newline between them.
        /// </summary>
        public override string ToString()
        {
            return SystemInfo + "\n" + Description;
        }
    }
}
