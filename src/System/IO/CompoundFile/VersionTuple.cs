/*
 * Holds a major and a minor version number, each a non-negative short, and orders tuples by major
 * first, then minor. The operators accept null: two nulls are equal, and null ranks below any
 * instance. CompareTo returns 1 for null, so it sorts the same way. Equals and CompareTo throw
 * ArgumentException when given an object of a different exact type instead of returning a result.
 */
using System;
using System.Windows;

namespace System.IO.CompoundFile
{
    public class VersionTuple : IComparable
    {
        private short _major;
        private short _minor;

        public override string ToString()
        {
            // Formats as (1,0) for major 1 and minor 0.
            return "(" + _major.ToString() + "," + _minor.ToString() + ")";
        }

        public short Major
        {
            get
            {
                return _major;
            }

            set
            {
                // Negative parts are refused here, in the Minor setter and in the two-argument
                // constructor, so every tuple has both parts at 0 or above.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("major", SR.Get(SRID.VersionNumberComponentNegative));
                }
                _major = value;
            }
        }

        public short Minor
        {
            get
            {
                return _minor;
            }

            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("minor", SR.Get(SRID.VersionNumberComponentNegative));
                }
                _minor = value;
            }
        }

        public VersionTuple()
        {
            _major = 0;
            _minor = 0;
        }

        public VersionTuple(short major, short minor)
        {
            if (major < 0)
            {
                throw new ArgumentOutOfRangeException("major", SR.Get(SRID.VersionNumberComponentNegative));
            }
            if (minor < 0)
            {
                throw new ArgumentOutOfRangeException("minor", SR.Get(SRID.VersionNumberComponentNegative));
            }
            _major = major;
            _minor = minor;
        }

        public static bool operator == (VersionTuple v1, VersionTuple v2) 
        {
            bool ret = false;
            // Two nulls are equal, a null and an instance never are, and otherwise both parts must
            // match.
            if ((object)v1 == null && (object)v2 == null)
            {
                ret = true;
            }
            else if ((object)v1 != null && (object)v2 != null &&
                     v1.Major == v2.Major && v1.Minor == v2.Minor)
            {
                ret = true;
            }
            return ret;    
        }

        public static bool operator != (VersionTuple v1, VersionTuple v2) 
        {
            return !(v1 == v2);
        }

        public static bool operator < (VersionTuple v1, VersionTuple v2) 
        {
            bool ret = false;
            // Null ranks below any instance, and null < null is false.
            if ((object)v1 == null && (object)v2 != null)
            {
                ret = true;
            }
            else if ((object)v1 != null && (object)v2 != null)
            {
                // Major decides first, so (1,9) < (2,0) is true; the minor counts only when the
                // majors tie, as in (1,2) < (1,3).
                if (v1.Major < v2.Major ||
                   (v1.Major == v2.Major &&
                    v1.Minor < v2.Minor))
                {
                    ret = true;
                }
            }
            return ret;			
        }

        public static bool operator > (VersionTuple v1, VersionTuple v2) 
        {
            bool ret = false;
            // Mirrors <: an instance ranks above null, and (2,0) > (1,9) is true because the
            // majors differ.
            if ((object)v1 != null && (object)v2 == null)
            {
                ret = true;
            }
            else if ((object)v1 != null && (object)v2 != null)
            {
                if (v1.Major > v2.Major ||
                   (v1.Major == v2.Major &&
                    v1.Minor > v2.Minor))
                {
                    return true;
                }
            }
            return ret;			
        }

        public static bool operator <= (VersionTuple v1, VersionTuple v2) 
        {
            // Defined as the negation of >, so null <= null and null <= (0,0) are both true.
            return !(v1 > v2);
        }

        public static bool operator >= (VersionTuple v1, VersionTuple v2) 
        {
            // For example, (1,0) >= (1,0) is true because (1,0) < (1,0) is false.
            return !(v1 < v2);
        }

        public override bool Equals(Object obj) 
        {		      	    
            if (obj == null)
            {
                return false;
            }

            // GetType compares exact types, so even an instance of a subclass throws rather than
            // returning false.
            if (this.GetType () != obj.GetType ())   
            {   
                throw new ArgumentException ();   
            }

            VersionTuple rhs = (VersionTuple) obj;
            if (_major != rhs.Major ||
                _minor != rhs.Minor)
            {
                return false;
            }
    
            return true;
        }
    
        public override int GetHashCode() 
        {
            return _major << 8 + _minor;
        }

        public int CompareTo(Object obj) 
        {	
            // Any instance ranks above null, matching the operators.
            if (obj == null)
            {
                return 1;
            }

            if (this.GetType () != obj.GetType ())   
            {   
                throw new ArgumentException ();   
            }

            VersionTuple rhs = (VersionTuple) obj;

            if (_major == rhs.Major && _minor == rhs.Minor)
            {
                return 0;
            }
            else if (_major < rhs.Major || 
                    (_major == rhs.Major && _minor < rhs.Minor))
            {
                return -1;
            }

            // Reached when this tuple is larger; for example, (1,0) against (0,5) returns 1
            // because its major is larger.
            return 1;
        }
    }
}
