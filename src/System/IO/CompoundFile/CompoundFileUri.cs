/*
 * Converts between container-scheme URIs and their two parts: the inner URI of the storage file
 * and a backslash-separated stream path. The static Create methods strip any query or fragment
 * from the input. They then either reuse the container part of an existing container URI or build
 * one with ConstructCompoundFileUri, and append the escaped stream path and the caller's query or
 * fragment. The absolute-string constructor recovers the inner URI through ParseInnerUri, which
 * undoes ConstructCompoundFileUri. Doubled asterisks stand for literal ones throughout, and a
 * single asterisk followed by a slash marks where the container part ends and the stream path
 * begins.
 */
using System.Runtime.Serialization;
using System.Text;
using System.Windows;

namespace System.IO.CompoundFile
{
    [Serializable()]
    public class CompoundFileUri : Uri, ISerializable
    {
        /// <summary>
        /// Stream path as supplied or decoded, with backslash separators; null when the URI names
        /// only the container, which StreamPath reports as an empty string.
        /// </summary>
        private string _backSlashPath;

        /// <summary>
        /// Inner URI recovered from the container part by ParseInnerUri; stays null for relative
        /// instances built without a base URI.
        /// </summary>
        private System.Uri _containerReference = null;

        /// <summary>
        /// Saves the string form together with both decoded parts, so deserialization restores them
        /// without parsing the string again.
        /// </summary>
        void System.Runtime.Serialization.ISerializable.GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            info.AddValue("_uri", ToString());
            info.AddValue("_containerReference", _containerReference, typeof(Uri));
            info.AddValue("_backSlashPath", _backSlashPath);
        }

        /// <summary>
        /// Rebuilds the base URI from the saved string, accepting relative forms, and takes the
        /// inner URI and stream path from the saved values instead of recomputing them.
        /// </summary>
        private CompoundFileUri(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info.GetString("_uri"), UriKind.RelativeOrAbsolute)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            _containerReference = (Uri)info.GetValue("_containerReference", typeof(Uri));
            _backSlashPath = info.GetString("_backSlashPath");
        }

        /// <summary>
        /// Parses uriString as an absolute URI and decodes its container part; ParseInnerUri throws
        /// ArgumentException when that part is malformed, so construction fails rather than
        /// yielding an instance without a container reference.
        /// </summary>
        private CompoundFileUri(string uriString, string streamPath) : base(uriString)
        {
            _backSlashPath = streamPath;
            _containerReference = ParseInnerUri(this);
        }

        /// <summary>
        /// Used when no base URI is given, so the string is only the escaped stream path plus query
        /// or fragment and must be allowed to be relative; there is no inner URI to decode.
        /// </summary>
        private CompoundFileUri(string uriString, string streamPath, bool absolute) : base(uriString, UriKind.RelativeOrAbsolute)
        {
            _backSlashPath = streamPath;
            _containerReference = null;
        }

        public static System.IO.CompoundFile.CompoundFileUri CreateFromStreamPath(Uri uri, string streamPath)
        {
            return CreateFromStreamPath(uri, streamPath, null);
        }

        public static System.IO.CompoundFile.CompoundFileUri CreateFromStreamPath(Uri uri, string streamPath, string queryOrFragment)
        {
            // Only null, empty, or strings starting with '#' or '?' pass; anything else throws
            // before any other work is done.
            ValidateQueryOrFragmentParameter(queryOrFragment);

            string escapedPath = null;
            string containerPart = null;

            // A null, empty or whitespace-only stream path leaves escapedPath null, which string
            // concatenation treats as empty, so the result addresses the container alone.
            if (streamPath != null && streamPath.Trim().CompareTo(string.Empty) != 0)
            {
                escapedPath = EscapeCharacters(streamPath);
            }

            if (uri != null)
            {
                if (!uri.IsAbsoluteUri)
                {
                    throw new ArgumentException(SR.Get(SRID.UriShouldBeAbsolute, uri));
                }

                // Any query or fragment on the input is dropped; only queryOrFragment ends up on
                // the result.
                uri = RemoveFragmentAndQuery(uri);

                if (uri.Scheme == UriSchemeContainer)
                {
                    CheckNestedContainerSchemePresence(uri);
                    uri = CollapseBetweenAsterix(uri);
                    containerPart = uri.AbsoluteUri;

                    int boundary = GetIndexOfContainerBoundary(containerPart);
                    if (boundary > 0)
                    {
                        containerPart = containerPart.Substring(0, boundary);
                    }
                    else
                    {
                        // Without a boundary the input holds no stream path yet, so the delimiter
                        // is appended to close the container part.
                        containerPart += ContainerDelimiter;
                    }
                }
                else
                {
                    // Any other absolute URI is wrapped as the inner URI of a new container URI.
                    containerPart = ConstructCompoundFileUri(uri);
                }

                // The absolute-string constructor decodes ContainerReference from this string, so
                // a malformed container part throws here.
                return new CompoundFileUri(containerPart + escapedPath + queryOrFragment, streamPath);
            }

            // With no base URI the result is a relative reference holding only the escaped path
            // and the optional query or fragment.
            return new CompoundFileUri(containerPart + escapedPath + queryOrFragment, streamPath, false);
        }

        public static System.IO.CompoundFile.CompoundFileUri CreateFromAbsoluteUri(Uri uri)
        {
            return CreateFromAbsoluteUri(uri, null);
        }

        /// <summary>
        /// Splits an absolute URI into container and stream path, the reverse of
        /// CreateFromStreamPath: a container URI keeps its string and has its stream path decoded,
        /// while any other URI becomes the container with an empty stream path.
        /// </summary>
        public static System.IO.CompoundFile.CompoundFileUri CreateFromAbsoluteUri(Uri uri, string queryOrFragment)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            if (!uri.IsAbsoluteUri)
            {
                throw new ArgumentException(SR.Get(SRID.UriShouldBeAbsolute, uri));
            }

            ValidateQueryOrFragmentParameter(queryOrFragment);
            uri = RemoveFragmentAndQuery(uri);

            string uriString;
            string streamPath = null;

            if (uri.Scheme == UriSchemeContainer)
            {
                CheckNestedContainerSchemePresence(uri);
                uri = CollapseBetweenAsterix(uri);
                uriString = uri.AbsoluteUri;

                int boundary = GetIndexOfContainerBoundary(uriString);
                if (boundary > 0)
                {
                    streamPath = uriString.Substring(boundary, uriString.Length - boundary);
                    streamPath = GetBackSlashPath(streamPath);
                }
                else
                {
                    uriString += ContainerDelimiter;
                }
            }
            else
            {
                uriString = ConstructCompoundFileUri(uri);
            }

            return new CompoundFileUri(uriString + queryOrFragment, streamPath);
        }

        public Uri ContainerReference { get { return _containerReference; } }

        public string StreamPath
        {
            get
            {
                if (_backSlashPath == null)
                {
                    return string.Empty;
                }
                return _backSlashPath;
            }
        }

        /// <summary>
        /// Hides Uri.Fragment, which throws for relative URIs; for those this returns the text from
        /// the last '#' on, or empty when '#' is absent.
        /// </summary>
        public new string Fragment
        {
            get
            {
                if (IsAbsoluteUri)
                {
                    return base.Fragment;
                }

                string uriString = ToString();
                int index = uriString.LastIndexOf('#');
                if (index >= 0)
                {
                    return uriString.Substring(index);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same approach as Fragment, using the last '?' instead.
        /// </summary>
        public new string Query
        {
            get
            {
                if (IsAbsoluteUri)
                {
                    return base.Query;
                }

                string uriString = ToString();
                int index = uriString.LastIndexOf('?');
                if (index >= 0)
                {
                    return uriString.Substring(index);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Rejects a container whose user info, unescaped and lowercased, starts with the container
        /// scheme followed by '*', that is, a container URI wrapped inside another one.
        /// </summary>
        private static void CheckNestedContainerSchemePresence(Uri uri)
        {
            string userInfo = UnescapeString(uri.UserInfo).Trim().ToLowerInvariant();
            if (userInfo != string.Empty && userInfo.StartsWith(UriSchemeContainer + "*"))
            {
                throw new ArgumentException(SR.Get(SRID.InvalidNestedContainerScheme, UriSchemeContainer));
            }
        }

        private static string ConstructCompoundFileUri(Uri uri)
        {
            StringBuilder builder = new StringBuilder(uri.AbsoluteUri);
            string hostNameType = string.Empty;

            if (uri.AbsoluteUri.EndsWith("/"))
            {
                builder.Remove(builder.Length - 1, 1);
            }

            builder.Replace("*", "**");

            if (uri.IsFile)
            {
                builder.Replace("///", "//");
                hostNameType = uri.HostNameType.ToString();
            }

            if (uri.UserInfo == string.Empty)
            {
                builder.Replace("://", hostNameType + "*@");
            }
            else
            {
                builder.Replace("://", hostNameType + "*");
            }

            return UriSchemeContainer + "://" + builder.ToString() + ContainerDelimiter;
        }

        private static Uri ParseInnerUri(Uri uri)
        {
            if (uri.Scheme != UriSchemeContainer)
            {
                return uri;
            }

            StringBuilder userInfo = new StringBuilder(uri.UserInfo);
            string hostNameType;
            int asterixIndex = LocateSingleAsterix(userInfo);
            bool isFileScheme = IsKnownFileSchemeType(userInfo, out hostNameType);

            // Fails when there is no unpaired asterisk, more than one, or one at index 0 with no
            // scheme before it; a file inner URI may not carry user info after the asterisk.
            if (asterixIndex <= 0 || (isFileScheme && userInfo.Length > asterixIndex + 1))
            {
                throw new ArgumentException(SR.Get(SRID.InvalidNestedContainerScheme, UriSchemeContainer));
            }

            userInfo.Replace("*", "://", asterixIndex, 1);

            string separator = string.Empty;
            if (isFileScheme)
            {
                int trailingLength = 3;
                if (hostNameType == UriHostNameType.Basic.ToString())
                {
                    userInfo.Replace("//", "///");
                    separator = ":";
                    trailingLength++;
                }
                userInfo.Remove(Uri.UriSchemeFile.Length, userInfo.Length - Uri.UriSchemeFile.Length - trailingLength);
            }

            string innerString;
            // User info ending right after the asterisk came from the "*@" form, so no '@' is
            // re-inserted; otherwise the remainder is real user info and needs its '@' back.
            if (uri.UserInfo.Length == asterixIndex + 1)
            {
                innerString = userInfo.ToString() + uri.Authority + separator + uri.AbsolutePath;
            }
            else
            {
                innerString = userInfo.ToString() + "@" + uri.Authority + separator + uri.AbsolutePath;
            }

            int boundary = GetIndexOfContainerBoundary(innerString);
            Uri innerUri;
            if (boundary > 0)
            {
                innerUri = new Uri(innerString.Substring(0, boundary - 2).Replace("**", "*"));
            }
            else
            {
                innerUri = new Uri(innerString.Replace("**", "*"));
            }

            // A file URI whose rebuilt host name type differs from the encoded name is rejected.
            if (isFileScheme && hostNameType != innerUri.HostNameType.ToString())
            {
                throw new ArgumentException(SR.Get(SRID.InvalidNestedContainerScheme, UriSchemeContainer));
            }

            return innerUri;
        }

        /// <summary>
        /// Collapses doubled asterisks first, then decodes percent escapes and turns slashes into
        /// backslashes; null or empty input gives an empty string.
        /// </summary>
        private static string GetBackSlashPath(string streamPath)
        {
            if (streamPath == null || streamPath == string.Empty)
            {
                return string.Empty;
            }

            streamPath = streamPath.Replace("**", "*");
            streamPath = UnescapeString(streamPath);
            return streamPath.Replace("/", "\\");
        }

        private static string UnescapeString(string s)
        {
            // Percent escapes are decoded as UTF-8, so %20 becomes a space and %C3%B6 one 'ö'.
            return Uri.UnescapeDataString(s);
        }

        /// <summary>
        /// Backslashes become '/' separators, asterisks are doubled so they cannot be read as the
        /// delimiter, and URI-reserved and unsafe characters are percent-encoded. Each character
        /// expands to at most three, which sets the builder's capacity. Example: a\b c*d becomes
        /// a/b%20c**d.
        /// </summary>
        private static string EscapeCharacters(string path)
        {
            StringBuilder escaped = new StringBuilder(3 * path.Length);

            foreach (char c in path)
            {
                switch (c)
                {
                    case '\\': escaped.Append('/'); break;
                    case '*': escaped.Append("**"); break;
                    case ';': escaped.Append("%3b"); break;
                    case '/': escaped.Append("%2f"); break;
                    case '?': escaped.Append("%3f"); break;
                    case ':': escaped.Append("%3a"); break;
                    case '@': escaped.Append("%40"); break;
                    case '&': escaped.Append("%26"); break;
                    case '=': escaped.Append("%3d"); break;
                    case '+': escaped.Append("%2b"); break;
                    case '$': escaped.Append("%24"); break;
                    case ',': escaped.Append("%2c"); break;
                    case ' ': escaped.Append("%20"); break;
                    case '<': escaped.Append("%3c"); break;
                    case '>': escaped.Append("%3E"); break;
                    case '#': escaped.Append("%23"); break;
                    case '%': escaped.Append("%25"); break;
                    case '"': escaped.Append("%22"); break;
                    case '{': escaped.Append("%7B"); break;
                    case '}': escaped.Append("%7d"); break;
                    case '|': escaped.Append("%7C"); break;
                    case '^': escaped.Append("%5e"); break;
                    case '[': escaped.Append("%5b"); break;
                    case ']': escaped.Append("%5d"); break;
                    case '`': escaped.Append("%60"); break;
                    default: escaped.Append(c); break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// With a fragment the string is cut at the first '#', otherwise at the first '?' when a
        /// query exists; relative URIs come back as they are.
        /// </summary>
        private static Uri RemoveFragmentAndQuery(Uri uri)
        {
            if (uri.IsAbsoluteUri)
            {
                string uriString = uri.AbsoluteUri;
                if (uri.Fragment != string.Empty)
                {
                    return new Uri(uriString.Substring(0, uriString.IndexOf("#")));
                }
                if (uri.Query != string.Empty)
                {
                    return new Uri(uriString.Substring(0, uriString.IndexOf("?")));
                }
            }
            return uri;
        }

        private static int GetIndexOfContainerBoundary(string s)
        {
            int boundary = -1;

            for (int i = 0; i < s.Length - 1; i++)
            {
                if (s[i] == '*')
                {
                    if (s[i + 1] == '*')
                    {
                        i++;
                        continue;
                    }
                    if (s[i + 1] == '/')
                    {
                        boundary = i + 2;
                        break;
                    }
                    continue;
                }

                if (s[i] == '#' || s[i] == '?')
                {
                    break;
                }
            }

            return boundary;
        }

        /// <summary>
        /// Returns the position of the only unpaired asterisk, or -1 when there is none or more
        /// than one; pairs count as literal asterisks. Examples: http* gives 4, a**b* gives 4, a*b*
        /// gives -1.
        /// </summary>
        private static int LocateSingleAsterix(System.Text.StringBuilder s)
        {
            int count = 0;
            int position = -1;

            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '*')
                {
                    if (i < s.Length - 1 && s[i + 1] == '*')
                    {
                        i++;
                    }
                    else
                    {
                        count++;
                        position = i;
                    }
                }
            }

            return count == 1 ? position : -1;
        }

        /// <summary>
        /// Matches user info starting with "file", a UriHostNameType name and '*', ignoring case;
        /// the first enum name that matches is reported.
        /// </summary>
        private static bool IsKnownFileSchemeType(System.Text.StringBuilder userInfo, out string hostNameType)
        {
            hostNameType = string.Empty;
            string userInfoLower = userInfo.ToString().ToLowerInvariant();

            foreach (string name in Enum.GetNames(typeof(UriHostNameType)))
            {
                if (userInfoLower.StartsWith(Uri.UriSchemeFile.ToLowerInvariant() + name.ToLowerInvariant() + "*"))
                {
                    hostNameType = name;
                    return true;
                }
            }

            return false;
        }

        private static Uri CollapseBetweenAsterix(Uri uri)
        {
            string uriString = uri.AbsoluteUri;
            int boundary = GetIndexOfContainerBoundary(uriString);
            int plainIndex = uriString.LastIndexOf("/*/") + 2;
            int upperEscapedIndex = uriString.LastIndexOf("/%2A/") + 4;
            int lowerEscapedIndex = uriString.LastIndexOf("/%2a/") + 4;
            int lastIndex = Math.Max(plainIndex, Math.Max(upperEscapedIndex, lowerEscapedIndex));

            if (boundary > 0 && lastIndex > boundary)
            {
                return new Uri(uriString.Remove(boundary, lastIndex + 1 - boundary));
            }
            return uri;
        }

        private static void ValidateQueryOrFragmentParameter(string queryOrFragment)
        {
            if (queryOrFragment != null && queryOrFragment != string.Empty
                && !queryOrFragment.StartsWith("#") && !queryOrFragment.StartsWith("?"))
            {
                throw new ArgumentException(SR.Get(SRID.QueryFragmentInvalid));
            }
        }

        /// <summary>
        /// Scheme that identifies container URIs; inputs with any other scheme are wrapped as inner
        /// URIs.
        /// </summary>
        public static readonly string UriSchemeContainer = "ssres";
        /// <summary>
        /// Unpaired asterisk plus slash that separates the container part from the stream path;
        /// literal asterisks are doubled when escaping so they cannot form it.
        /// </summary>
        private static readonly string ContainerDelimiter = "*/";
    }
}
