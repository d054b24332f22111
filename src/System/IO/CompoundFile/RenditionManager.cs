/*
 * Loads, edits and saves a compound file's list of renditions. A RenditionList is read from a
 * fixed-name stream in a storage root, or from a stream the caller supplies, and each entry is
 * wrapped in a RenditionInfo held in a parallel ArrayList. CreateRendition, RemoveRendition and
 * RemoveAllRenditions keep the two lists in step and invalidate every collection that Renditions
 * handed out earlier. OnRenditionListTag checks rendition-list XML against an embedded schema and
 * builds renditions from it, resolving each path through reflection callbacks on the caller, then
 * hands the serialized list back through another callback. Write saves the list to a storage root,
 * or deletes the stream when there is no list.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.Windows;
    using MS.Internal.CompoundFile;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Schema;
  
    public sealed class RenditionManager
    {
        /// <summary>
        /// Name of the stream that holds the serialized list, relative to the storage root. The
        /// same value is passed to the caller's AddContainerStream callback.
        /// </summary>
        private static readonly string RLStreamPath = "\x0006RenditionList";
        /// <summary>
        /// Schema used by OnRenditionListTag: a RenditionList holds one or more Rendition elements.
        /// Each Rendition needs RenditionID and MIMEType and holds one or more File elements, each
        /// with a required RelPath and an optional StartStream whose only allowed value is True.
        /// </summary>
        private static readonly string RLSchema = 
        "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n"+
        "            <xsd:schema xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n" +
        "            <xsd:annotation>\r\n" +
        "                <xsd:documentation xml:lang=\"en\">\r\n" +
        "                    Schema for Fabrikam (R) RenditionList element used in avproj\r\n" +
        "                    Copyright (C) 2002 Fabrikam Corporation. All rights reserved.\r\n" +
        "                </xsd:documentation>\r\n" +
        "            </xsd:annotation>\r\n" +
        "\r\n" +
        "            <!--+++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++-->\r\n" +
        "            <!-- Top Element -->\r\n" +
        "            <!--+++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++-->\r\n" +
        "\r\n" +
        "            <xsd:element name=\"RenditionList\" type=\"RenditionListElemType\" />\r\n" +
        "\r\n" +
        "            <!--+++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++-->\r\n" +
        "            <!-- Type Definitions for Elements -->\r\n" +
        "            <!--+++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++-->\r\n" +
        "\r\n" +
        "            <xsd:complexType name=\"RenditionListElemType\">\r\n" +
        "                <xsd:sequence>\r\n" +
        "                    <xsd:element name=\"Rendition\" type=\"RenditionElemType\" minOccurs=\"1\" maxOccurs=\"unbounded\" />\r\n" +
        "                </xsd:sequence>\r\n" +
        "                <xsd:attribute name=\"Action\" use=\"optional\">\r\n" +
        "                    <xsd:simpleType>\r\n" +
        "                        <xsd:restriction base=\"xsd:string\">\r\n" +
        "                            <xsd:pattern value=\"(Encrypt|Compress|Sign)(;(Encrypt|Compress|Sign))*\" />\r\n" +
        "                        </xsd:restriction>\r\n" +
        "                    </xsd:simpleType>\r\n" +
        "                </xsd:attribute>\r\n" +
        "            </xsd:complexType>\r\n" +
        "\r\n" +
        "            <xsd:complexType name=\"RenditionElemType\">\r\n" +
        "                <xsd:sequence>\r\n" +
        "                    <xsd:element name=\"File\" type=\"FileElemType\" minOccurs=\"1\" maxOccurs=\"unbounded\" />\r\n" +
        "                </xsd:sequence>\r\n" +
        "                <xsd:attribute name=\"RenditionID\" type=\"xsd:string\" use=\"required\" />\r\n" +
        "                <xsd:attribute name=\"MIMEType\" type=\"xsd:string\" use=\"required\" />\r\n" +
        "                <xsd:attribute name=\"Description\" type=\"xsd:string\" use=\"optional\" />\r\n" +
        "            </xsd:complexType>\r\n" +
        "\r\n" +
        "            <xsd:complexType name=\"FileElemType\">\r\n" +
        "                <xsd:attribute name=\"RelPath\" type=\"xsd:string\" use=\"required\" />\r\n" +
        "                <xsd:attribute name=\"StartStream\" use=\"optional\">\r\n" +
        "                    <xsd:simpleType>\r\n" +
        "                        <xsd:restriction base=\"xsd:string\">\r\n" +
        "                            <xsd:enumeration value=\"True\" />\r\n" +
        "                        </xsd:restriction>\r\n" +
        "                    </xsd:simpleType>\r\n" +
        "                </xsd:attribute>\r\n" +
        "            </xsd:complexType>\r\n" +
        "            </xsd:schema>";
        
        /// <summary>
        /// Null until a list is loaded or CreateRendition makes one, and set back to null by
        /// RemoveAllRenditions. Write treats null as a sign that the stream should be deleted.
        /// </summary>
        RenditionList renditionList;
		/// <summary>
		/// Wrappers for the entries in renditionList, in the same order when
		/// GenerateRenditionInfoList builds them. RemoveRendition searches this list by ID.
		/// </summary>
		ArrayList renditionInfos;
		/// <summary>
		/// Every collection returned by Renditions since the last change, kept so that
		/// InvalidateAllCollections can reach them.
		/// </summary>
		ArrayList _returnedCollections;
		// The caller object with which this RenditionManager communicates while parsing a rendition list.
		object callbackObj;
        
        /////////////////////////////////////// PUBLIC METHODS/PROPERTIES

         public RenditionManager()
         {
         }

        // An overloaded flavor of the function to open a stream from the StorageRoot.
        public RenditionManager(StorageRoot root)
        {
            if (root == null)
                throw new ArgumentNullException("root");

            // The root is used as a StorageInfo, so the list stream is looked up directly under
            // it.
            StreamInfo rendStream = new StreamInfo(root, RLStreamPath);
            
            //
            // Rendition List is not initialized, if rendition list does not exists within the root. 
            //
            if (!rendStream.Exists)
                return;
                        
            // Reached only when the stream exists. A missing stream leaves both fields null, and
            // Renditions then treats the set as empty.
            using Stream rendStreamHandle = rendStream.Open(FileMode.Open, FileAccess.Read);

            // Initialize the RenditionList structure from rendStreamHandle
            renditionList = new RenditionList(rendStreamHandle);
            renditionInfos = GenerateRenditionInfoList(renditionList);
            
            rendStreamHandle.Close();
        }

        // An overloaded flavor of the function to accept a stream handle.
        public RenditionManager(Stream stream)
        {
            if(stream == null)
                throw new ArgumentNullException("stream");

            // The stream is read but not closed here; the caller keeps ownership of it.
            renditionList = new RenditionList(stream);
            renditionInfos = GenerateRenditionInfoList(renditionList);
        }

        //
        // Generates collection of RenditionInfo objects
        //
        public RenditionInfoCollection Renditions
        {
            get
            {
                if (renditionInfos == null)
                {
                    // A manager with nothing loaded gets an empty backing list here, so the getter
                    // never returns null.
                    renditionInfos = new ArrayList(4);
                }
                // The collection is built from a copy, so later changes to renditionInfos do not
                // reach it; it is invalidated instead.
                ArrayList tempRenditionInfoList = new ArrayList(renditionInfos.Count);
                foreach(RenditionInfo ri in renditionInfos)
                {
                    tempRenditionInfoList.Add(ri);
                }
                RenditionInfoCollection returnCollection = new RenditionInfoCollection(tempRenditionInfoList);
                if (_returnedCollections == null)
                {
                    // We're keeping a list of collections so we can invalidate them later.
                    _returnedCollections = new ArrayList(4);
                }
                // Each read of this property adds another entry, and the list empties only when
                // InvalidateAllCollections runs, so repeated reads without changes make it grow.
                _returnedCollections.Add(returnCollection);
                return returnCollection;
            }
        }
        
   public void OnRenditionListTag(object caller, string data)
   {
      if (caller == null)
         throw new ArgumentNullException("caller");  
         
      // Null or empty data is ignored, and nothing is parsed or written back.
      if ( (data != null) && (data.Length > 0) )
      {
      // create a validating xml reader to validate the attributes of rel_list file
      // Open the schema file
      XmlTextReader schemaReader = new XmlTextReader(new StringReader(RLSchema));
      // Create a schema collection, add the schema into schema collection
      // and then destory the XmlReader
      XmlSchemaCollection schemas = new XmlSchemaCollection();
      schemas.Add (null, schemaReader);
      schemaReader.Close();
      schemaReader = null;

      // Open the XML text
      XmlTextReader textReader = new XmlTextReader (new StringReader(data));
      // Resolvers are cleared on both readers so that the XML cannot pull in external resources.
      textReader.XmlResolver = null;
      // With whitespace nodes dropped, each Read lands on an element or end tag, which the
      // LocalName checks below depend on.
      textReader.WhitespaceHandling = WhitespaceHandling.None;
      XmlValidatingReader reader = new XmlValidatingReader(textReader);
      reader.XmlResolver = null;
      reader.ValidationType = ValidationType.Schema;
      reader.Schemas.Add(schemas);

		// Save the caller object for callbacks and begin to validate the RenditionList
		callbackObj = caller;
		// The caller is stored just above, before any parsing, because DoFileTag calls back into
		// it for every File element. This Read moves to the first node, which is expected to be
		// the RenditionList element.
		reader.Read();

		if (reader.HasAttributes == true)
		{
			// Some operations for result/signature on RL element, we don't support
			reader.MoveToNextAttribute();
			throw new NotImplementedException(SR.Get(SRID.RenditionListActionsNYI));
		}

		// Jump to child node, eg. Rendition
		reader.Read();

		// The schema requires at least one Rendition, so one call is made before the test. Each
		// DoRenditionTag leaves the reader just past its Rendition, on either the next Rendition
		// or the list's end tag; the end tag ends the loop.
		do
		{
			DoRenditionTag(reader);
		} while(reader.LocalName == "Rendition");

		// Moves past the RenditionList end tag unless the reader has already reached the end of
		// the input.
		if(!reader.EOF)
      {
			reader.Read();
      }
		reader.Close();
		reader = null;

		// Save the RL content into memory stream for the caller

		MemoryStream buffer = new MemoryStream();
		// Serializes the whole list, which now holds every rendition created while parsing as well
		// as any made before this call.
		renditionList.Write(buffer);
		// Rewound so that the callback reads the list from its start.
		buffer.Position = 0;

		// Pass to the caller to save the memory stream into the storage.
		Type callerType = callbackObj.GetType();
		BindingFlags flag = BindingFlags.Public | 
			BindingFlags.Instance |
			BindingFlags.InvokeMethod;
		object[] arguments = { RLStreamPath, buffer };

		// The caller must have a public instance method named AddContainerStream that takes the
		// stream path and the buffer. It is looked up by name at run time, so a missing or
		// mismatched method fails only when this line runs.
		callerType.InvokeMember("AddContainerStream", 
			flag,
			null,
			callbackObj,
			arguments,
			System.Globalization.CultureInfo.InvariantCulture);
	}
   }

        public RenditionInfo CreateRendition(string renditionID)
        {
            if (renditionID == null)
                throw new ArgumentNullException("renditionID");
               
            if (renditionID.Length <= 0)
                throw new ArgumentException(SR.Get(SRID.ZeroLengthRenditionID));

            // The new entry is added to renditionList and wrapped in a RenditionInfo that shares
            // it, so edits through the returned object change what Write saves.
            RenditionEntry re = new RenditionEntry(renditionID);
            if (renditionList == null)
            {
                renditionList = new RenditionList();
            }
            renditionList.AddRenditionEntry(re, false);

            RenditionInfo rendInfo = new RenditionInfo(re);

            if(renditionInfos == null )
            {
                renditionInfos = new ArrayList(4);
            }
            renditionInfos.Add(rendInfo);
            // Collections handed out earlier would miss the new rendition, so all of them are
            // invalidated.
            InvalidateAllCollections();
            return rendInfo;
        }

        //
        // Removes rendition from the list and potentially deletes
        // streams and storages referenced by the rendition
        //
        public void RemoveRendition(string renditionID, bool deleteStreams)
        { 
            if (renditionID == null)
                throw new ArgumentNullException("renditionID");
            
            if (renditionID.Length == 0)
                throw new ArgumentException(SR.Get(SRID.ZeroLengthRenditionID));
    
            if (deleteStreams)
        throw new NotImplementedException(SR.Get(SRID.RemoveRenditionDeleteStreamsNYI));

            if (renditionInfos != null)
            {
                // Only the first RenditionInfo with a matching ID is removed. An ID that is not
                // present leaves everything unchanged and invalidates nothing.
                for (int i = 0; i < renditionInfos.Count; ++i)
                {
                    if (((RenditionInfo)renditionInfos[i]).ID == renditionID)
                    {
                        renditionInfos.RemoveAt(i);
                        InvalidateAllCollections();
                        // The entry is removed from renditionList as well, which keeps the list
                        // that Write saves in step with renditionInfos.
                        renditionList.RemoveRenditionEntry(renditionID);
                        break;
                    }
                }
            }
        }

        //
        // Removes all renditions from the list  and potentially deletes
        // streams and storages referenced by the renditions
        // Return value: RenditionCountRemoved
        
        public int RemoveAllRenditions(bool deleteStreams)
        {
            if(deleteStreams)
        throw new NotImplementedException(SR.Get(SRID.RemoveRenditionDeleteStreamsNYI));

            int numOfRendRemoved = 0;
            // With no list loaded or created, the result is 0 and no collection is invalidated.
            if (renditionList != null)
            {
                numOfRendRemoved = renditionList.RemoveAllRenditionEntries();
                InvalidateAllCollections();
                // Both fields return to null, so Write deletes the stream and Renditions starts a
                // new, empty backing list.
                renditionList = null;
                renditionInfos = null;
            }
            return(numOfRendRemoved);
        }

        //
        // Save the rendition list to the storage root.
        //
        public void Write(StorageRoot root)
        {
            // Check to make sure that the caller has set storage
            // Stream object to a valid object.
            if (root == null)
                throw new ArgumentNullException("root");
                        
            // Save the rendition list to the storage

            StorageInfo storageInfo = root;
            StreamInfo rendStream = new StreamInfo(storageInfo, RLStreamPath);        

            
            // A null list means there is nothing to save, so any stream left from an earlier save
            // is deleted rather than kept.
            if(renditionList == null)
            {
                if (rendStream.Exists)
                    rendStream.Delete();
                return;
            }
            
            // FileMode.Create replaces any existing stream content with the newly written list.
            using Stream rendStreamHandle = rendStream.Open(FileMode.Create, FileAccess.ReadWrite);
            
            // write the Renditio list to the stream
            renditionList.Write(rendStreamHandle);
            rendStreamHandle.Close();            
        }

        // generates an ArrayList of RenditionInfo objects 
        // with size as the count of renditions in the passed-in renditionList
        private ArrayList GenerateRenditionInfoList(RenditionList renditionList)
        {
            // Returns null for a null list, which leaves renditionInfos null, the same as when no
            // stream exists.
            if (renditionList == null)
                return null;
            
            IEnumerator listEnum = ((IEnumerable)renditionList).GetEnumerator();
            ArrayList rendInfoList = new ArrayList();
        
            while(listEnum.MoveNext())
            {
                // Each wrapper shares its entry with renditionList instead of copying it, so edits
                // made through a RenditionInfo reach what Write saves.
                rendInfoList.Add(new RenditionInfo((RenditionEntry)listEnum.Current));
            }
    
            return rendInfoList;
  
        }

    // rendTag will simply fill in the correct data and add attributes to itself, voila
    private void DoRenditionTag(XmlReader reader)
    {
        // An attribute that is left out keeps its empty default. The length check below turns a
        // missing RenditionID or MIMEType into a FormatException, while Description may stay
        // empty.
        string renditionID = "";
        string mimeType = "";
        string desc = "";
     RenditionInfo ri = null;

        // Enumerate all attributes of the Rendition element in RL, save it to RenditionInfo object.
        while(reader.MoveToNextAttribute())
        {
            // Attribute names are matched exactly and by case, and unknown attributes are ignored.
            switch(reader.LocalName)
            {
			case "RenditionID":
				renditionID = reader.Value;
				break;
			case "MIMEType":
				mimeType = reader.Value;
				break;
			case "Description":
				desc = reader.Value;
				break;
			default:
				break;
			}// end switch
        } // end while
        
        if (renditionID.Length <= 0 || mimeType.Length <= 0)
			throw new FormatException(SR.Get(SRID.RenditionIDAndMimeTypeRequired));
		
        // Going through CreateRendition adds the entry to the list and invalidates earlier
        // collections, the same as for a direct caller.
        ri = CreateRendition(renditionID);
        ri.MimeType = mimeType;
        ri.Name = desc;

		// Moves from the last attribute to the first child, which the schema requires to be a File
		// element.
		reader.Read();
        do
        {
			// Each DoFileTag leaves the reader on the next sibling. Once that sibling is not a
			// File, it is the Rendition end tag.
			DoFileTag(reader, ri);
        } while (reader.LocalName == "File");

		// Steps past the Rendition end tag, so the caller sees the next Rendition or the
		// RenditionList end tag.
		reader.Read();
	} // end DoRenditionTag

	private void DoFileTag(XmlReader reader, RenditionInfo rend)
    {
        string relPath = "";
        string isStart = "";
        // Read before moving to the attributes, because once the reader sits on an attribute
        // IsEmptyElement reports false.
        bool isEmptyFileTag = reader.IsEmptyElement;

		while (reader.MoveToNextAttribute())
		{
			switch(reader.LocalName)
			{
			case "RelPath":
				relPath = reader.Value;
				break;
			case "StartStream":
				isStart = reader.Value;
				break;
			default:
				break;
			}
		}
		if (relPath.Length <= 0)
			throw new FormatException(SR.Get(SRID.SourcePathAttributeRequired));

		// callback to get the streaminfo object.
		Type callerType = callbackObj.GetType();
		BindingFlags flag = BindingFlags.Public | 
							 BindingFlags.Instance |
							 BindingFlags.InvokeMethod;
		object[] arguments = { relPath };
		// The caller must expose a public instance method named GetContainerStreamInfo that takes
		// the relative path. Its result is cast directly, so any return type other than StreamInfo
		// throws InvalidCastException.
		StreamInfo si = (StreamInfo)callerType.InvokeMember("GetContainerStreamInfo", 
                                                    flag,
                                                    null,
                                                    callbackObj,
                                                    arguments,
                                                    System.Globalization.CultureInfo.InvariantCulture);
		
		// Only the exact string True marks a start stream. For example, StartStream="True" calls
		// AddStartStream, and a second such File in the same rendition throws
		// InvalidOperationException; without the attribute, AddReference is called instead.
		if (isStart == "True")
			rend.AddStartStream(si);
		else 
  		    rend.AddReference(si);

		// A File element written with separate start and end tags needs one more Read to pass its
		// end tag; the schema allows no content between the two.
		if (!isEmptyFileTag)
			reader.Read();

		// Leaves the reader on the node that follows this File, which DoRenditionTag then checks.
		reader.Read();
    }

	//
	// called within functions that modify the collection; invalidates all collections
	// previously returned from the Renditions property.
	//
	private void InvalidateAllCollections()
	{
		// Invalidated collections are removed from the list afterwards, so they are not
		// invalidated again or kept alive.
		if (_returnedCollections != null)
		{
			foreach (RenditionInfoCollection c in _returnedCollections)
				c.Invalidate();
			_returnedCollections.Clear();
		}
	}


    }   // class

}// namespace
