/*
 * One entry of the SigAssemblyMap: a signature's Guid and the processor that made it, named by
 * type and name. Removing a signature blanks the Guid so later entries keep their positions.
 */
namespace MS.Internal.CompoundFile
{
    using System;
    using System.IO.CompoundFile;

    internal class SigAssemblyMapEntry
    {
        internal SigAssemblyMapEntry(Guid sigGuid, DigitalSignatureManager.SignatureProcessorNameType processorType, string processorName)
        {
            SigGuid = sigGuid;
            ProcessorType = processorType;
            ProcessorName = processorName;
        }

        internal Guid SigGuid;
        internal DigitalSignatureManager.SignatureProcessorNameType ProcessorType;
        internal string ProcessorName;
    }
}
