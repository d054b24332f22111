/*
 * Wraps one RenditionEntry as a public rendition object. Its properties read and write the entry's
 * ID, MIME type, descriptive name and reference collection directly. The Add and Remove overloads
 * turn StreamInfo, StorageInfo or path arguments into compound file references and pass them to
 * the entry. Overloads that take an array skip null elements, while overloads that take a single
 * item reject null. Changes made here go straight into the shared entry, so they appear in the
 * rendition list that the manager later writes.
 */
namespace System.IO.CompoundFile
{
using System;
 using System.Windows;
using MS.Internal.CompoundFile;
    
public class RenditionInfo {
    /// <summary>
    /// The wrapped entry. Every member reads or changes it, and Clone gives its copy the result of
    /// the entry's own Clone rather than this same reference.
    /// </summary>
    RenditionEntry info;

    public string ID {
       get { return (info.RenditionID); }
    }
    
    public string MimeType {
       get {
           return (info.MimeType);
       }
       set {
           // Null and empty values are refused, so a MIME type set through this property is never
           // empty.
           if (value == null)
               throw new ArgumentNullException("MimeType");
           if (value.Length == 0)
               throw new ArgumentException(SR.Get(SRID.EmptyMimeType));
           info.MimeType = value;
       }
    }

    public string Name {
       get {
           return (info.DescriptiveName);
       }
       set {
           // Unlike MimeType, any value is accepted here, including null or an empty string.
           info.DescriptiveName = value;
       }
    }
        
    public CompoundFileReferenceCollection RenditionCompoundFileReferences {
       get {
           return (info.ReferenceCollection);
       }
    }
    
    internal RenditionInfo(RenditionEntry rendEntry)
    {
        info = rendEntry;
    }
    
    public string GetStartStreamPath()
    {
        CompoundFileReference cfr;
         
        cfr = info.PathToFirstStream;
        // Returns String.Empty rather than null when no start stream has been set, so callers can
        // test Length without a null check.
        if (cfr == null)
            return (String.Empty);
        else
            return(cfr.FullName);
    }
    
    public void AddStartStream(StreamInfo startStream)
    {
        CompoundFileStreamReference cfsr;
        
        if (startStream == null)
            throw new ArgumentNullException("startStream");
            
        // A rendition can have only one start stream, so a second call throws even if it names the
        // same stream again.
        if(info.PathToFirstStream != null)
            throw new InvalidOperationException(SR.Get(
                                                   SRID.StartStreamAlreadySpecified));

        cfsr = new CompoundFileStreamReference(startStream.StorageName, startStream.Name);
        info.PathToFirstStream = cfsr;
        // The start stream is also recorded as an ordinary reference, so it appears in
        // RenditionCompoundFileReferences along with the others.
        info.AddReference(cfsr);
    }
    
    public void AddReference(StreamInfo stream)
    {
       if (stream == null)
           throw new ArgumentNullException("stream");
       info.AddReference(new CompoundFileStreamReference(stream));
    }

    public void AddReference(CompoundFileReference reference)
    {
       if (reference == null)
           throw new ArgumentNullException("reference");
       info.AddReference(reference);
    }
 
    public void AddReference(StreamInfo[] streams)
    {
       if (streams == null)
           throw new ArgumentNullException("streams");

       foreach(StreamInfo stream in streams)
       {
          // Null elements are skipped without error, and an empty array adds nothing.
          if (stream != null)
              AddReference(stream);
       }
    }

    public void AddReference(StorageInfo storage)
    {
       if (storage == null)
           throw new ArgumentNullException("storage");
       info.AddReference(new CompoundFileStorageReference(storage));
    }

    public void AddReference(StorageInfo[] storages)
    {
       if (storages == null)
           throw new ArgumentNullException("storages");

       foreach(StorageInfo storage in storages)
       {
          // Null elements are skipped here as well, so a partly filled array is accepted.
          if (storage != null)
              AddReference(storage);
       }
    }

    public void RemoveReference(CompoundFileReference cfr)
    {
       if (cfr == null)
           throw new ArgumentNullException("cfr");
       info.RemoveReference(cfr);
    }

    public void RemoveReference(StorageInfo storage)
    {
       if (storage == null)
           throw new ArgumentNullException("storage");
       info.RemoveReference(new CompoundFileStorageReference(storage));
    }

    public void RemoveReference(StreamInfo stream)
    {
       if (stream == null)
           throw new ArgumentNullException("stream");
       info.RemoveReference(new CompoundFileStreamReference(stream));
    }

    public void RemoveReference(StorageInfo[] storages)
    {
       if (storages == null)
           throw new ArgumentNullException("storages");

       foreach(StorageInfo s in storages)
       {
          if (s != null)
              RemoveReference(s);
       }
    }

    public void RemoveReference(string fullPath)
    {
        if ((fullPath != null) && (fullPath.Length > 0))
        {
            info.RemoveReference(new CompoundFileStreamReference(fullPath));
            info.RemoveReference(new CompoundFileStorageReference(fullPath));
        }
    }

    public void RemoveReference(StreamInfo[] streams)
    {
       if (streams == null)
           throw new ArgumentNullException("streams");

       foreach(StreamInfo s in streams)
       {
          if (s != null)
              RemoveReference(s);
       }
    }

    public int DeleteStreamsAndStoragesForThisRendition(bool deleteStreams)
    {
        if (deleteStreams)
            throw new NotImplementedException();

		// When deleteStreams is false, only the entry's references are cleared, and the method
		// returns the count that RemoveAllReferences reports.
		return info.RemoveAllReferences();
	}
	
	
    internal RenditionInfo Clone()
    {
        // The copy wraps the result of info.Clone(), not this object's entry reference.
        return new RenditionInfo(info.Clone());    
    
    }
}
}
