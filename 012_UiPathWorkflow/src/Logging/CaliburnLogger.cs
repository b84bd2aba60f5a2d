/*
 * Routes Caliburn.Micro logging for one source type into System.Diagnostics tracing: info messages
 * are dropped, warnings are prefixed with the type's name, and errors trace the full exception
 * text.
 */
using System;
using System.Diagnostics;
using Caliburn.Micro;

namespace UiPath.Workflow.Logging
{
    public class CaliburnLogger : ILog
    {
        readonly Type _type;

        public CaliburnLogger(Type type)
        {
            _type = type;
        }

        public void Info(string format, params object[] args)
        {                          
            // do nothing. Info trace is more of a noise than a value.
        }


         public void Warn(string format, params object[] args)
        {
            Trace.TraceWarning($"{ _type.Name} : {string.Format(format, args)}");
        }
 
        public void Error(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        } 
    }
}
