/*
 * Records a type string for each stream name of a storage and persists the records in a hidden
 * stream of that storage. Each type string is kept once in a list whose positions serve as ids,
 * and a hashtable maps each stream name to an id; both are loaded or created on the first get or
 * set. Changes mark the table dirty, and Flush writes the version, the name-to-id pairs and the
 * type list, or deletes the stream when no names remain. A container opened read-only refuses sets
 * and is never written.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    internal class MimeTypeTable
    {
        internal MimeTypeTable(StorageInfo associatedStorage)
        {
            _tableStreamInfo = new StreamInfo(associatedStorage, MimeTypeTable._tableStreamName);
            _tableStreamExists = _tableStreamInfo.Exists;

            _typeTable = null;
            _streamIDTable = null;
            _tableIsDirty = false;

            _tableIsReadOnly = (FileAccess.Read == associatedStorage.Root.OpenAccess);
        }
        /// <summary>
        /// Loads the stored table the first time either collection is needed, or starts empty ones
        /// if the stream did not exist when this object was built.
        /// </summary>
        private void EnsureTable()
        {
            if (_typeTable == null)
            {
                if (_tableStreamExists)
                {
                    ReadTable();
                    return;
                }

                _typeTable = new ArrayList(MimeTypeTable._typeTableStartSize);
                _streamIDTable = new Hashtable(MimeTypeTable._streamTableStartSize);
            }
        }

        internal void SetTypeForStream(string streamName, string typeString)
        {
            if (_tableIsReadOnly)
            {
                throw new InvalidOperationException(SR.Get(SRID.CFM_ReadOnlyContainer));
            }

            EnsureTable();

            if (typeString == null)
            {  // Treat null as a signal to delete this entry.
                if (_streamIDTable.ContainsKey(streamName))
                {
                    _streamIDTable.Remove(streamName);
                    _tableIsDirty = true;
                }
                return;
            }

            // Each distinct type string is added once and never removed, so ids already given out
            // stay valid; setting "a" and "b" to the same type gives both id 0, and a new type for
            // "a" then adds id 1.
            int typeIndex = _typeTable.IndexOf(typeString);
            if (typeIndex == -1)
            {
                typeIndex = _typeTable.Add(typeString);
            }

            // Only a new or changed id marks the table dirty, so setting the same type again
            // causes no write.
            if ( (!_streamIDTable.ContainsKey(streamName) ) || (((int)_streamIDTable[streamName]) != typeIndex))
            {
                _streamIDTable[streamName] = typeIndex;
                _tableIsDirty = true;
            }
        }

        internal string GetTypeForStream(string streamName)
        {
            EnsureTable();
            // A stream with no recorded type gives null.
            Object id = _streamIDTable[streamName];
            if (id == null)
            {
                return null;
            }
            int typeIndex = (int)id;
            return _typeTable[typeIndex] as string;
        }

        internal void ReadTable()
        {
            using BinaryReader reader = new BinaryReader(_tableStreamInfo.Open(FileMode.Open));

            // Layout is an Int32 version 1, an Int32 name count, the name and id pairs, an Int32
            // type count, then the type strings, each string length-prefixed as BinaryWriter
            // writes it.
            int version = reader.ReadInt32();
            if (version != 1)
            {
                throw new System.NotSupportedException(SR.Get(SRID.CFM_TypeTableFormat));
            }

            int count = reader.ReadInt32();
            if (count < 1)
            {   // The table is stored without the count in the file.  Read stop at the stream name.
                _streamIDTable = new Hashtable();
                string streamName;

                while (true)
                {
                    streamName = reader.ReadString();
                    if (streamName == MimeTypeTable._tableStreamName) { break; }

                    int typeId = reader.ReadInt32();
                    _streamIDTable[streamName] = typeId;
                }
            }
            else
            {
                _streamIDTable = new Hashtable(MimeTypeTable._streamTableStartSize);

                for (int i = 0; i < count; i++)
                {
                    string streamName = reader.ReadString();
                    int typeId = reader.ReadInt32();

                    _streamIDTable[streamName] = typeId;
                }
            }

            count = reader.ReadInt32();
            if (count < 1)
            {   // Read until no more characters in the stream.
                _typeTable = new ArrayList();
                string typeUrl;

                while (-1 != reader.PeekChar())
                {
                    typeUrl = reader.ReadString();
                    _typeTable.Add(typeUrl);
                }
            }
            else
            {
                _typeTable = new ArrayList(MimeTypeTable._typeTableStartSize);

                for (int i = 0; i < count; i++)
                {
                    string typeUrl = reader.ReadString();

                    int index = _typeTable.Add(typeUrl);
                    if (i != index)
                    {
                        //  Enforce that i must match index, as guaranteed by docs for ArrayList.Add().
                        throw new InvalidOperationException();
                    }
                }
            }
            reader.Close();
        }

        internal void Flush()
        {
            if (!_tableIsDirty)
            {
                return;
            }

            if (_tableIsReadOnly)
            {
                return;
            }


            // Only SetTypeForStream marks the table dirty, and it builds the tables first, so
            // _streamIDTable is not null here.
            if (_streamIDTable.Count == 0)
            {   // No stream ID / mime type entries, the table should not be serialized.
                _tableStreamInfo.Delete();
                _tableStreamExists = false;
                _tableIsDirty = false;
                return;
            }
            
            WriteTable();
        }

        private void WriteTable()
        {
            Stream tableStream = null;
            if (!_tableStreamExists)
            {
                tableStream = _tableStreamInfo.Create();
                _tableStreamExists = true;
            }
            else
            {
                tableStream = _tableStreamInfo.Open(FileMode.Open);
                // An existing stream is truncated first so a shorter table leaves no old bytes
                // after its end.
                tableStream.SetLength(0);
            }

            // UTF-8 matches the default encoding of the BinaryReader used by ReadTable.
            BinaryWriter tableWriter = new BinaryWriter(tableStream, new UTF8Encoding());

            tableWriter.Write(1);      //  Wrote the version.

            // Flush calls this only with at least one name, so the written count is at least 1 and
            // ReadTable takes its counted branch.
            tableWriter.Write(_streamIDTable.Count); // Write the number of streams.
            foreach (string keyName in _streamIDTable.Keys)
            {
                tableWriter.Write(keyName);
                tableWriter.Write((int)_streamIDTable[keyName]);
            }

            tableWriter.Write(_typeTable.Count); // Write the number of mime types.
            for (int i = 0; i < _typeTable.Count; i++)
            {
                string typeUrl = (string)_typeTable[i];

                tableWriter.Write(typeUrl);
            }

            _tableIsDirty = false;
            tableWriter.Flush();
            tableWriter.Close();
        }


        private StreamInfo  _tableStreamInfo;
        private bool        _tableStreamExists;
        private ArrayList   _typeTable; // Collection of content type strings.
        private Hashtable   _streamIDTable; // Collection of stream names read from the table
        private bool        _tableIsDirty;
        private bool        _tableIsReadOnly;

        private const string _tableStreamName = "\x0006" + "MimeTypes";

        private const int    _typeTableStartSize = 5;   //  5 mime types in a document is quite a lot.
        private const int    _streamTableStartSize = 5; //  5 specific mime types is quite a lot.
    }

}
