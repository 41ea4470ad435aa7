// Stand-in for the RCP client wrapper COM interop (RcpClientWrapper8Lib.dll, registered on Windows):
// own code written from the callers in this repository; not the vendor's code.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Type library holder of the RCP client wrapper: the class id that AppCore looks up.
/// </summary>
public static class RcpClientWrapperLib
{
    public static readonly Guid CLSID = new Guid("6C2D3B1E-52F4-4E9A-9B0E-6A3C1F2E8D41");
}

namespace RcpClientWrapperImport
{
    /// <summary>
    /// Log levels the wrapper reports with.
    /// </summary>
    public enum LogLevel
    {
        DebugPriority,
        ErrorPriority,
        LowPriority,
        NormalPriority
    }

    /// <summary>
    /// Receives the wrapper's log messages.
    /// </summary>
    public interface ILogCallback
    {
        void WriteLog(LogLevel level, string msg);
    }

    public interface IRcpClientWrapper8
    {
        void SetLogCallback(ILogCallback logCallback);
    }

    [ComVisible(true)]
    [Guid("6C2D3B1E-52F4-4E9A-9B0E-6A3C1F2E8D41")]
    public class RcpClientWrapper8 : IRcpClientWrapper8
    {
        private ILogCallback m_logCallback;

        public void SetLogCallback(ILogCallback logCallback)
        {
            m_logCallback = logCallback;
        }

        /// <summary>
        /// Path of the library that serves the wrapper.
        /// </summary>
        public void GetMyName(ref string path)
        {
            path = typeof(RcpClientWrapper8).Assembly.Location;
            m_logCallback?.WriteLog(LogLevel.DebugPriority, "GetMyName: " + path);
        }
    }
}
