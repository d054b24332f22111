/*
 * STAND-IN for the operating system's certificate selection dialog, which this platform lacks.
 * No one is asked to pick a certificate, so the selection is always empty and signing without a
 * signer certificate signs nothing.
 */
namespace System.Security.Cryptography.X509Certificates
{
    using System;

    internal static class CertificateSelection
    {
        internal static X509Certificate2Collection Select(this X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            return new X509Certificate2Collection();
        }
    }
}
