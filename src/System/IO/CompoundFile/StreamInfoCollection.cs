using System.Collections;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace System.IO.CompoundFile
{
	/// <summary> 
	/// A collection of StreamInfo objects.
	/// </summary>
	public sealed class StreamInfoCollection : IList
	{
		#region Constructors

		/// <summary>        
		/// Create an empty array or a list of StreamInfo objects that is stored as serialized
		/// form. Extract the collection if any from the property tag
		/// </summary>
		public StreamInfoCollection(string propertyTag, StreamInfo streamInfo)
		{
			if (streamInfo == null)
			{
				throw new ArgumentNullException("streamInfo");
			}

			if (propertyTag == null)
			{
				throw new ArgumentNullException("propertyTag");
			}

			if (propertyTag.Trim() == string.Empty)
			{
				throw new ArgumentException(SR.Get(SRID.PropertyTagEmptyString));
			}

            _rootStorage = streamInfo.Storage.Root;

            _metadataDictionary = streamInfo.Metadata();

            _collectionIsReadOnly = _metadataDictionary.IsReadOnly;

			_propertyKey = new CompoundFileMetadataKey(propertyTag.Trim(), _metadataNamespace);

			_xmlSerializer = new XmlSerializer(typeof(ArrayList));
		    _serializationStringWriter = null;

			if (_metadataDictionary.Contains(_propertyKey))
			{
				string streamPathObject = _metadataDictionary[_propertyKey];

                //remove any namespace info from the deserialized xml
                //we don't want to expose the serialization details to users  
                streamPathObject = streamPathObject.Replace("xmlns=\"" + _metadataNamespace + "\"", string.Empty);

			    _streamInfoPathList = (ArrayList)_xmlSerializer.Deserialize(new StringReader(streamPathObject));
			    _streamInfoList = new ArrayList(0);

                //create a streamInfo object for each path found in the serialized XML

                foreach(string streamPath in _streamInfoPathList)
                {
                    if (streamPath != null)
                    {
                        _streamInfoList.Add(new StreamInfo(_rootStorage, streamPath));
                    }
                    else
                    {
                        _streamInfoList.Add(null);
                    }
                }
			}
			else // Nothing serialized
			{
				_streamInfoList = new ArrayList(0);
				_streamInfoPathList = new ArrayList(0);
			}

		}

		#endregion

		#region IList interface implementation

		public bool IsFixedSize
		{
			// Blocking Add/Remove operation
			get { return _collectionIsReadOnly; }
		}

		public bool IsReadOnly
		{
			get { return _collectionIsReadOnly; }
		}

		object IList.this[int index]
		{
			get
			{
				return _streamInfoList[index];
			}

			set
			{
				ReadOnlyCheck();

				CheckStronglyTyped(value);

				_streamInfoList[index] = value;
				if (value == null)
					_streamInfoPathList[index] = value;
				else
					_streamInfoPathList[index] = ((StreamInfo)value).FullName;
			}
		}

		public StreamInfo this[int index]
		{
			get
			{
				return (StreamInfo)_streamInfoList[index];
			}

			set
			{
				ReadOnlyCheck();

				CheckStronglyTyped(value);

				_streamInfoList[index] = value;
				if (value == null)
					_streamInfoPathList[index] = value;
				else
					_streamInfoPathList[index] = value.FullName;
			}

		}

		public int Count
		{
			get
			{
				return _streamInfoList.Count;
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public object SyncRoot
		{
			get
			{
				return this;
			}
		}


		public int Add(object value)
		{
			ReadOnlyCheck();

			CheckStronglyTyped(value);

			int index = _streamInfoList.Add(value);

			if (value == null)
				_streamInfoPathList.Add(value);
			else
				_streamInfoPathList.Add(((StreamInfo)value).FullName);

			return index;
		}

		public void Clear()
		{
			ReadOnlyCheck();

			_streamInfoList.Clear();
			_streamInfoPathList.Clear();
		}

		public bool Contains(object value)
		{
			return _streamInfoList.Contains(value);
		}

		public int IndexOf(object value)
		{
			return _streamInfoList.IndexOf(value);
		}

		public void Insert(int index, object value)
		{
			ReadOnlyCheck();

			CheckStronglyTyped(value);

			_streamInfoList.Insert(index, value);

			if (value == null)
				_streamInfoPathList.Insert(index, value);
			else
				_streamInfoPathList.Insert(index, ((StreamInfo)value).FullName);
		}

		public void Remove(object value)
		{
			ReadOnlyCheck();

			// Do not throw a InvalidCast exception when we have objects which are not StreamInfo
			// This is inline with the IList interface implementation
			if (value is StreamInfo)
			{
				int index = _streamInfoList.IndexOf(value);
				if (index >= 0)
				{
					_streamInfoList.RemoveAt(index);
					_streamInfoPathList.RemoveAt(index);
				}
			}
		}

		public void RemoveAt(int index)
		{
			ReadOnlyCheck();

			_streamInfoList.RemoveAt(index);
			_streamInfoPathList.RemoveAt(index);
		}

		public void CopyTo(Array array, int index)
		{
			_streamInfoList.CopyTo(array, index);
		}

		public IEnumerator GetEnumerator()
		{
			return _streamInfoList.GetEnumerator();
		}

		#endregion

		#region Public implementation

		/// <summary>
		/// Persist the list of stream paths into the property tag of the container's metadata dictionary
		/// </summary>
		public void Flush()
		{
            ReadOnlyCheck();

			if (_serializationStringWriter == null)
			{
				_serializationStringWriter = new StringWriter(new StringBuilder(_initialBufferSize));
			}
			else // reuse the old writer, avoid unnecessary buffer allocation the next writer.
			{   // just reset the buffer length, which will be reused
				_serializationStringWriter.GetStringBuilder().Length = 0;
			}

			XmlTextWriter xmlTextWriter = new XmlTextWriterWithoutProcessingInstructions(_serializationStringWriter);
			_xmlSerializer.Serialize(xmlTextWriter, _streamInfoPathList);
			xmlTextWriter.Flush();

			// stick in serialized string into the properties object tree
			_metadataDictionary[_propertyKey] = _serializationStringWriter.ToString();

		    _metadataDictionary.Flush();
		}

		#endregion

		#region private helpers

		/// <summary>
		/// Throw if the value is neither null nor a StreamInfo
		/// </summary>
		private void CheckStronglyTyped(object value)
		{
			if ((value != null) && !(value is StreamInfo))
				throw new ArrayTypeMismatchException(SR.Get(SRID.StreamInfoExpected));
		}

		/// <summary>
		/// Throw if this collection is read only
		/// </summary>
		private void ReadOnlyCheck()
		{
			if (_collectionIsReadOnly)
				throw new InvalidOperationException(SR.Get(SRID.CFM_ReadOnlyContainer));
		}

		#endregion

		#region private data

	    private ArrayList _streamInfoList;
		private ArrayList _streamInfoPathList;
	    private StorageRoot _rootStorage;

	    private CompoundFileMetadataDictionary _metadataDictionary;
		private CompoundFileMetadataKey _propertyKey;
		private bool _collectionIsReadOnly;

		private StringWriter _serializationStringWriter;
		private XmlSerializer _xmlSerializer;

		// metadata is a standard single string property, but we serialize
		// this object underneath. Give it a name that is expected to external 
		// consumption in case, but still tells you the intended type.
		private static readonly string _metadataNamespace = "System.IO.CompoundFile.StreamInfoCollection";
		private const int _initialBufferSize = 0x1000;

		#endregion

		#region helper class

		private class XmlTextWriterWithoutProcessingInstructions : XmlTextWriter
		{
			internal XmlTextWriterWithoutProcessingInstructions(TextWriter textWriter)
				: base(textWriter)
			{ }

			public override void WriteStartDocument()
			{
				// suppress <?xml version="1.0" encoding="utf-8"?>
			}
		}
		#endregion  
	}
}
