/*
 * Static wrappers that forward messages to one shared ETW logger. The compiler fills in the
 * caller's line number, member name and file path through caller-info attributes, so callers pass
 * only the message and, where needed, an error code or exception.
 */
using System;
using System.Runtime.CompilerServices;
using WinStore.Services.Instrumentation;

namespace WinStore.DesktopExtension
{
    static class Log
    {
        private static readonly StoreEtwLogger _storeEtwLogger = new StoreEtwLogger();

        /// <summary>
        /// Leave the three trailing parameters unset so that the call site is recorded.
        /// </summary>
        public static void LogInformation(string message,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "")
        {
            _storeEtwLogger.LogInformation(message.AsSpan(), lineNumber, filePath, memberName);
        }

        public static void LogError(string message,
            uint errorCode,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "")
        {
            // The unsigned code is cast to int, so values above int.MaxValue turn negative; for
            // example, 0x80004005 is logged as -2147467259.
            _storeEtwLogger.LogError((int)errorCode, message.AsSpan(), lineNumber, filePath, memberName);
        }

        public static void LogException(string message, Exception ex,
          [CallerLineNumber] int lineNumber = 0,
          [CallerMemberName] string memberName = "",
          [CallerFilePath] string filePath = "")
        {
            // Only the exception's full type name is logged, not its message or stack trace, and a
            // null ex throws here.
            _storeEtwLogger.LogException(message.AsSpan(), ex.GetType().FullName, lineNumber, filePath, memberName);
        }

        public static void LogWarning(string message,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "")
        {
            _storeEtwLogger.LogWarning(message.AsSpan(), lineNumber, filePath, memberName);
        }

        public static void LogVerbose(string message,
            [CallerLineNumber] int lineNumber = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string filePath = "")
        {
            _storeEtwLogger.LogVerbose(message.AsSpan(), lineNumber, filePath, memberName);
        }
    }
}
