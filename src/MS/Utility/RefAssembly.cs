/*
 * Holds compile-time constant strings for assembly version, file version and public key.
 */
using System;

namespace MS.Utility
{
    internal class RefAssembly
    {
    internal const string Version = "6.0.4030.0";
    internal const string FileVersion = "6.0.4023.30521";
    internal const string PublicKey = "e0e73d5e60c20d3c";
    }
}
