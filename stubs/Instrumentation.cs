// Stand-in for WinStore.Services.Instrumentation: each ETW or Asimov event is one line on standard error.
using System;
using System.IO;

namespace WinStore.Services.Instrumentation
{
    public sealed class StoreEtwLogger
    {
        public void LogInformation(ReadOnlySpan<char> message, int lineNumber, string filePath, string memberName) =>
            Write("Information", message, lineNumber, filePath, memberName, null);

        public void LogWarning(ReadOnlySpan<char> message, int lineNumber, string filePath, string memberName) =>
            Write("Warning", message, lineNumber, filePath, memberName, null);

        public void LogVerbose(ReadOnlySpan<char> message, int lineNumber, string filePath, string memberName) =>
            Write("Verbose", message, lineNumber, filePath, memberName, null);

        public void LogError(int errorCode, ReadOnlySpan<char> message, int lineNumber, string filePath, string memberName) =>
            Write("Error", message, lineNumber, filePath, memberName, $"error 0x{errorCode:X8}");

        public void LogException(ReadOnlySpan<char> message, string exceptionType, int lineNumber, string filePath, string memberName) =>
            Write("Exception", message, lineNumber, filePath, memberName, exceptionType);

        private static void Write(string level, ReadOnlySpan<char> message, int lineNumber, string filePath, string memberName, string detail) =>
            Console.Error.WriteLine($"{level} {Path.GetFileName(filePath)}:{lineNumber} {memberName}: {message.ToString()}{(detail is null ? "" : $" ({detail})")}");
    }

    public sealed class StoreAsimovLogger
    {
        public void AndroidCompatibilityMetrics(int condition, bool result, int hresult) =>
            Console.Error.WriteLine($"Asimov AndroidCompatibilityMetrics condition {condition} result {result} hresult 0x{hresult:X8}");
    }
}
