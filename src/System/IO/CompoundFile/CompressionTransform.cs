/*
 * Holds the settings of a compression data transform and hands out streams that compress with
 * them. When the environment's primary instance data is non-empty, the constructor reads block
 * size, preallocated block table size and cache size from it. Otherwise it uses defaults and
 * leaves them changeable. Setters work only until MakeReady, which fixes the settings and writes a
 * version header followed by the three values; loaded settings start out fixed.
 * GetTransformedStream records two of the settings in the transform context and wraps the encoded
 * stream in a CompressionStream built from them.
 */
using System;
using System.IO;
using System.Resources;
using System.Globalization;
using String = System.String;
using System.Collections;
using System.Runtime.Serialization;
using System.Windows;

using MS.Internal.CompoundFile;

namespace System.IO.CompoundFile
{
    public class CompressionTransform : IDataTransform
    {
        #region Data transform interface

        /// <summary>
        /// Explicit interface member forwarding to the static identifier, so every instance reports
        /// the same value.
        /// </summary>
        object IDataTransform.TransformIdentifier
        {
            get { return TransformIdentifier; }
        }

        TransformIdentifierTypes IDataTransform.TransformIdentifierType
        {
            get { return TransformIdentifierTypes.PredefinedTransformName; }
        }

        /// <summary>
        /// IsReady and FixedSettings both follow _ready: once settings are loaded or MakeReady has
        /// run, they can no longer change.
        /// </summary>
        bool IDataTransform.IsReady
        {
            get { return _ready; }
        }

        bool IDataTransform.FixedSettings
        {
            get { return _ready; }
        }

        public Stream GetTransformedStream(
            Stream encodedStream,
            IDictionary       transformContext)
        {
            // Record the current settings in the transform context
            transformContext["Compression PreAllocatedBlockTableSize"] = leadingBlockTableSize;
            transformContext["Compression BlockSize"] = _blockSize;

            // The stream is opened read-only when the loaded data is not updatable by this version
            // or when the encoded stream cannot be written.
            return new MS.Internal.CompoundFile.CompressionStream(
                    encodedStream,
                    _blockSize,
                    leadingBlockTableSize,
                    _cacheSize,
                    (_readOnly || !encodedStream.CanWrite)
                    );
        }

        /// <summary>
        /// MakeReady - fixes the settings and persists them to the instance data
        /// </summary>
        public void MakeReady()
        {
            // only if we haven't already done so
            if (!_ready)
            {
                // Setting _ready first makes every setter throw from here on. Settings loaded from
                // instance data already set _ready, so only fresh settings reach
                // PersistInstanceData.
                _ready = true;
                PersistInstanceData();
            }
        }

        #endregion Data transform interface

        #region Public properties

        /// <summary>
        /// Size of each decompressed block; like the other two settings it can be changed only
        /// before the transform is ready.
        /// </summary>
        public int BlockSize
        {
            get { return _blockSize; }

            set
            {
                if (_ready)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TransformParametersFixed));
                }
                _blockSize = value;
            }
        }

        public int PreAllocatedBlockTableSize
        {
            get { return leadingBlockTableSize; }

            set
            {
                if (_ready)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TransformParametersFixed));
                }
                leadingBlockTableSize = value;
            }
        }

        public int BlockCacheSize
        {
            get { return _cacheSize; }

            set
            {
                if (_ready)
                {
                    throw new InvalidOperationException(SR.Get(SRID.TransformParametersFixed));
                }
                _cacheSize = value;
            }
        }

        /// <summary>
        /// Identifier of the compression data transform
        /// </summary>
        public static object TransformIdentifier
        {
            // Comes from DataSpaceManager, so the transform is identified by a predefined name
            // rather than a type.
            get { return DataSpaceManager.CompressionTransformIdentifier; }
        }

        #endregion Public properties

        #region Constructor

        /// <summary>
        /// This constructor opens an instance of a CompressionTransform object
        /// </summary>
        public CompressionTransform(TransformEnvironment myEnvironment) : base()
        {
            // Go grab the initial state from the specified TransformEnvironment
            transformEnvironment = myEnvironment;

            // set up reasonable defaults
            if (!LoadInstanceData())
            {
                // Defaults of 4096-byte blocks, an 8-entry table and a 3-block cache apply only
                // when the instance data is empty; _ready stays false so callers can adjust them
                // before MakeReady.
                _blockSize = defaultBlockSize;
                leadingBlockTableSize = defaultLeadingTableSize;
                _cacheSize = defaultCacheSize;
                _readOnly = false;
                _ready = false;
            }
        }

        #endregion Constructor

        #region Private functions

        /// <summary>
        /// Persist the settings of this CompressionTransform instance
        /// </summary>
        private void PersistInstanceData()
        {
            // settings cannot be written if we are read-only
            if (_readOnly)
            {
                throw new SerializationException(SR.Get(SRID.NotUpdatableByVersion,
                    _version.UpdaterVersion, "CompressionTransform"));
            }
            else
            {
                // Writing from offset 0 overwrites any earlier settings in place: a FormatVersion
                // header, then three Int32 values in the order LoadInstanceData reads them.
                Stream stream = transformEnvironment.GetPrimaryInstanceData();
                stream.Seek(0, SeekOrigin.Begin);

                _version.Write(stream);

                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(_blockSize);
                writer.Write(leadingBlockTableSize);
                writer.Write(_cacheSize);

                // The writer is flushed but not disposed, because disposing a BinaryWriter would
                // also close the instance data stream it wraps.
                writer.Flush();
            }
}
        /// <summary>
        /// Load the settings of this CompressionTransform instance, if any were persisted
        /// </summary>
        private bool LoadInstanceData()
        {
            Stream stream = transformEnvironment.GetPrimaryInstanceData();

            // An empty stream means no settings were ever saved, and the constructor falls back to
            // defaults.
            if (0 < stream.Length)
            {
                BinaryReader reader = new BinaryReader(stream);

                int byteCount;
                // FormatVersion.Read consumes the header, and the reader then continues at the
                // stream position where it ended.
                _streamVersion = FormatVersion.Read(stream, out byteCount);

                // The feature name is compared case-insensitively; data written for another
                // feature is refused.
                if (String.Compare(_streamVersion.FeatureIdentifier, _featureIdentifier, true, CultureInfo.InvariantCulture) != 0)
                {
                    throw new SerializationException(SR.Get(SRID.FeatureIDMismatch));
                }
                if (!_streamVersion.IsReadableBy(_thisVersion))
                {
                    throw new SerializationException(SR.Get(SRID.NotReadableByVersion,
                        _version.ReaderVersion, "CompressionTransform"));
                }
                // Data that this version can read but not update is still loaded, but later writes
                // through PersistInstanceData throw.
                _readOnly = !_streamVersion.IsUpdatableBy(_thisVersion);

                // Read in the same order PersistInstanceData writes: block size, table size, cache
                // size.
                _blockSize = reader.ReadInt32();
                leadingBlockTableSize = reader.ReadInt32();
                _cacheSize = reader.ReadInt32();
                // Loaded settings are fixed at once, so the setters throw and MakeReady does not
                // rewrite them.
                _ready = true;
                return true;
            }
            else
            {
                return false;
            }
}
        #endregion Private functions
        
        
        #region Fields
        //------------------------------------------------------
        //
        //  Private fields
        //
        //------------------------------------------------------
        static readonly private string          _featureIdentifier = @"Microsoft.Metadata.CompressionTransform";
        //  encode the version of this instance, and prefix the data
        static readonly private VersionTuple    _thisVersion = new VersionTuple(1, 0);
        /// <summary>
        /// The reader and updater tuples are written into the header so data from this version is
        /// readable and updatable only by versions that accept 1.0.
        /// </summary>
        static readonly private VersionTuple    _readerVersionTuple = new VersionTuple(1, 0);
        static readonly private VersionTuple    _updaterVersionTuple = new VersionTuple(1, 0);
        static readonly private FormatVersion   _version = new FormatVersion(
            _featureIdentifier,
            _thisVersion,
            _readerVersionTuple,
            _updaterVersionTuple);
        /// <summary>
        /// Version header read from existing instance data; stays null when the settings were
        /// defaulted.
        /// </summary>
        private FormatVersion               _streamVersion = null;
        /// <summary>
        /// True when the stored data is not updatable by this version; blocks persisting and opens
        /// streams read-only.
        /// </summary>
        private bool                        _readOnly;

        // TransformState settings
        private TransformEnvironment        transformEnvironment;
        static readonly int                 defaultLeadingTableSize = 8;
        private int         leadingBlockTableSize;  // the leading block table size before the size would need to be grown
        static readonly int                 defaultCacheSize = 3;
        private int         _cacheSize;             // the size of the cache of recently referenced blocks
        static readonly int                 defaultBlockSize = 4096;
        private int         _blockSize;             // the size of the decompressed blocks (and the fixed size of all but the last)
        /// <summary>
        /// Set by loading or by MakeReady and never cleared; while true every setter throws.
        /// </summary>
        private bool                        _ready;
        #endregion Fields
   }
}
