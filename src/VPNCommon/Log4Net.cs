using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Core;

namespace VPNCommon
{
    /// <summary>
    /// The tunnel client's logger: a log4net logger named for the class that asks for it. Whoever hosts the
    /// library configures log4net.
    /// </summary>
    public class Log4Net
    {
        private readonly ILog log;

        private Log4Net(Type owner)
        {
            log = LogManager.GetLogger(owner);
        }

        /// <summary>
        /// Called from a static field initializer, so the calling frame belongs to the owning class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Log4Net GetLogger()
        {
            return new Log4Net(new StackFrame(1).GetMethod().DeclaringType);
        }

        public void TraceLog(string format, params object[] args)
        {
            Write(Level.Trace, format, args);
        }

        public void DebugLog(string format, params object[] args)
        {
            Write(Level.Debug, format, args);
        }

        public void InfoLog(string format, params object[] args)
        {
            Write(Level.Info, format, args);
        }

        public void WarnLog(string format, params object[] args)
        {
            Write(Level.Warn, format, args);
        }

        public void ErrorLog(string format, params object[] args)
        {
            Write(Level.Error, format, args);
        }

        public void LogException(Exception ex, string context)
        {
            log.Error(context, ex);
        }

        private void Write(Level level, string format, object[] args)
        {
            if (log.Logger.IsEnabledFor(level))
            {
                log.Logger.Log(typeof(Log4Net), level, string.Format(format, args), null);
            }
        }
    }
}
