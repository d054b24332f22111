/*
 * Holds the shared state of one stream element: its external and internal names, its data space
 * label, the underlying IStream and property storage wrappers, and a list of the Stream objects
 * exposed over it.
 */
namespace System.IO.CompoundFile
{
using MS.Internal.CompoundFile;
using System.Collections;
using System.Security;

internal class StreamInfoCore
  {
    internal string streamNameExternal;
    internal string streamNameInternal;
    internal Native.SecuritySuppressedIStream securitySuppressedIStream;
    internal string dataSpaceLabel;

    // List of referencing StreamStream objects - Would include this and any cloned streams
    // so that it can be possible to synchronize the all streams referencing the same
    // underlying IStream.
    internal ArrayList exposedStreams ;
    internal Native.SecuritySuppressedIPropertyStorage ssips;

    internal StreamInfoCore(string nameExternal, string nameInternal, string label ) : this(nameExternal, nameInternal, label, null) {}

    internal StreamInfoCore(string nameExternal, string nameInternal, string label, Native.SecuritySuppressedIStream securitySuppressedBaseIStream )
      {        
      streamNameExternal = nameExternal;
      streamNameInternal = nameInternal;
      dataSpaceLabel = label;
      securitySuppressedIStream = securitySuppressedBaseIStream;
      // The list starts with room for one exposed stream. The three-argument constructor passes a
      // null IStream.
      exposedStreams = new ArrayList(1);
      }
  }
}
