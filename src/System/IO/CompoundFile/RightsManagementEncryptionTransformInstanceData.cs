/*
 * The instance data of a rights-management encryption transform, which also serves as the license
 * storage the client keeps its licenses in: the primary instance data holds the feature's format
 * version, written when the data is new and checked when it is read. The client refuses every
 * license, so none is kept in the instance-data storage.
 */
namespace System.IO.CompoundFile
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Security.RightsManagement;
    using System.Windows;

    internal class RightsManagementEncryptionTransformInstanceData : ILicenseStorage
    {
        internal RightsManagementEncryptionTransformInstanceData(Stream primaryInstanceData, StorageInfo instanceDataStorage)
        {
            if (primaryInstanceData.Length == 0)
            {
                _version.Write(primaryInstanceData);
            }
            else if (FormatVersion.Read(primaryInstanceData).FeatureIdentifier != _version.FeatureIdentifier)
            {
                throw new SerializationException(SR.Get(SRID.FeatureIDMismatch));
            }
        }

        private static readonly FormatVersion _version = new FormatVersion("RightsManagementEncryptionTransform", new VersionTuple(1, 0));
    }
}
