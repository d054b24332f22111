/*
 * Looks up localized message strings by key in the assembly's ExceptionStringTable resources for
 * the current UI culture, formatting them when arguments are given; the SRID overload falls back
 * to a generic entry, while the string overload returns null.
 */
using System;
using System.Windows;
using System.Resources;

namespace System.Windows
{
    ///<summary>
    /// ExceptionStringTable SR class.
    ///</summary>
    internal class SR
    {
        /// <summary>
        /// This method takes an enum and pulls out the value of a string based on the
        /// current UI culture.
        /// This only retrieves the error string from the string table, doesn't throw an exception.
        /// </summary>
        public static string Get(SRID id, params object[] args)
        {
            string s = _resourceManager.GetString(id.String); 
            if (s == null)
            {
                // A missing key yields the "Unavailable" entry rather than null, and the arguments
                // are not applied to it.
                s = _resourceManager.GetString("Unavailable"); // never cause exception while processing an exception
            }
            else if (args != null && args.Length > 0)
            {
                s = string.Format(s, args);
            }
            return s;
        }

        public static string Get(string id, params object[] args)
        {
            string s = _resourceManager.GetString(id);
            // A missing key returns null here; with no arguments the text is returned unformatted,
            // so literal braces stay intact.
            if (s != null && args != null && args.Length > 0)
            {
                s = string.Format(s, args);
            }
            return s;
        }

        ///<summary>
        /// Resource manager for this resource class.
        ///</summary>
        static ResourceManager _resourceManager = new ResourceManager("ExceptionStringTable", typeof(SR).Assembly); 
    }
}
