/*
 * STAND-IN for the operating system's rights-management client, a licensing service this platform
 * lacks. Like a licence server that is never reached, it refuses: a use license or identity can be
 * named, but no grant to use protected content can be acquired, so no CommittedGrant exists and
 * the encryption transform stays not ready. Only the members the library calls are here.
 */
using System;

namespace System.Security.RightsManagement
{
    /// <summary>A use license, held as the text it was given in.</summary>
    public class UseLicense
    {
        private readonly string _license;

        public UseLicense(string useLicense)
        {
            _license = useLicense;
        }
    }

    /// <summary>The user a license is for, by name.</summary>
    public class SecurityIdentity
    {
        private readonly string _name;

        public SecurityIdentity(string name)
        {
            _name = name;
        }
    }

    /// <summary>Where the client would keep the licenses it acquires.</summary>
    public interface ILicenseStorage
    {
    }
}

namespace System.Security.SecurePlatform
{
    /// <summary>A named right of a grant.</summary>
    public class Right
    {
        private Right()
        {
        }

        public string Name
        {
            get { return null; }
        }
    }

    /// <summary>A right granted to a user to use protected content; the client never grants one.</summary>
    public class CommittedGrant
    {
        private CommittedGrant()
        {
        }

        public Right Right
        {
            get { return null; }
        }

        public byte[] Encrypt(byte[] clearText)
        {
            throw new NotSupportedException();
        }

        public byte[] Decrypt(byte[] cipherText)
        {
            throw new NotSupportedException();
        }
    }
}
