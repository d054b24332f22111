/*
 * STAND-IN for the operating system's event tracing provider, which cannot be had here. No tracing
 * session ever enables it, so EventTrace.IsEnabled answers false and TraceEvent records nothing.
 */
using System;
using MS.Utility;

namespace Microsoft.Win32.Diagnostics
{
    public class TraceProvider
    {
        public TraceProvider(string applicationName, Guid controlGuid)
        {
        }

        public bool IsEnabled
        {
            get { return false; }
        }

        public uint Flags
        {
            get { return 0; }
        }

        public uint Level
        {
            get { return 0; }
        }

        public void TraceEvent(Guid eventGuid, EventTrace.Event eventType, params object[] data)
        {
        }
    }
}

// The native interop namespace that EventTrace.cs names; the stand-in above needs nothing from it.
namespace MS.Internal.Interop
{
}
