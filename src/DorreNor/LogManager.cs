/*
 * Wraps log4net so that each static call logs under a logger named after the type that called it.
 * Each level method walks the stack to find the calling type and fetches that type's logger. It
 * writes only when the level is enabled, except the Fatal methods, which skip that test.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

using log4net;

namespace DorreNor
{
    public class LogManager
    {
        /// <summary>
        /// Stored per thread, so concurrent callers cannot replace each other's logger between the
        /// lookup and the write. It is reassigned on every call and holds nothing across calls.
        /// </summary>
        [ThreadStatic]
        static ILog _log;

        /// <summary>
        /// Testing IsDebugEnabled first avoids the Debug call entirely when debug output is off for
        /// the caller's logger; the other level methods follow the same pattern.
        /// </summary>
        public static void Debug(object message)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsDebugEnabled)
            {
                _log.Debug(message);
            }
        }

        public static void Debug(object message, Exception exception)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsDebugEnabled)
            {
                _log.Debug(message, exception);
            }
        }

        public static void Info(object message)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsInfoEnabled)
            {
                _log.Info(message);
            }
        }

        public static void Info(object message, Exception exception)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsInfoEnabled)
            {
                _log.Info(message, exception);
            }
        }

        public static void Warn(object message)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsWarnEnabled)
            {
                _log.Warn(message);
            }
        }

        public static void Warn(object message, Exception exception)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsWarnEnabled)
            {
                _log.Warn(message, exception);
            }
        }

        public static void Error(object message)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsErrorEnabled)
            {
                _log.Error(message);
            }
        }

        public static void Error(object message, Exception exception)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            if (_log.IsErrorEnabled)
            {
                _log.Error(message, exception);
            }
        }

        /// <summary>
        /// Unlike the other levels, no enabled test is made before Fatal is called.
        /// </summary>
        public static void Fatal(object message)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            _log.Fatal(message);
        }

        public static void Fatal(object message, Exception exception)
        {
            _log = log4net.LogManager.GetLogger(GetCallingType());

            _log.Fatal(message, exception);
        }

        /// <summary>
        /// Frames are walked from the innermost outward. This method and the public LogManager
        /// method come first, so the first frame declared by another type belongs to the code that
        /// called LogManager. If every frame belongs to LogManager, LogManager itself is returned.
        /// </summary>
        private static Type GetCallingType()
        {
            System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
            System.Diagnostics.StackFrame[] frames = stackTrace.GetFrames();

            foreach (System.Diagnostics.StackFrame frame in frames)
            {
                if (frame.GetMethod().DeclaringType != typeof(LogManager))
                {
                    return frame.GetMethod().DeclaringType;
                }
            }

            return typeof(LogManager);
        }

        /// <summary>
        /// Returns "Namespace.Type.Method" for the first frame declared neither by the given type
        /// nor by LogManager, or "" when no such frame exists.
        /// </summary>
        private static string GetCallingMethod(Type type)
        {
            System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
            System.Diagnostics.StackFrame[] frames = stackTrace.GetFrames();

            foreach (System.Diagnostics.StackFrame frame in frames)
            {
                if (frame.GetMethod().DeclaringType != type && frame.GetMethod().DeclaringType != typeof(LogManager))
                {
                    return frame.GetMethod().DeclaringType.FullName + "." + frame.GetMethod().Name;
                }
            }

            return string.Empty;
        }
    }
}
