//---------------------------------------------------------------------------
//
// Description: Converter class for Vector
//
//---------------------------------------------------------------------------

using System;
using System.Windows;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;

namespace System.Windows
{
    /// <summary>
    /// Converter class for converting Vector instances
    /// </summary>
    /// <ExternalAPI/> 
    public class VectorConverter : TypeConverter
    {
        /// <summary>
        /// Returns whether this converter can convert an object of the given type to a Vector
        /// </summary>
        /// <returns>TRUE if this converter can perform the conversion. </returns>
        /// <ExternalAPI/> 
        public override bool CanConvertFrom(ITypeDescriptorContext td, Type t)
        {
            // We can only handle strings for now.
            if (t == typeof(string))
            {
                // String input is what this class adds; ConvertFrom parses it with Vector.Parse.
                return true;
            }
            
            // Every other source type takes the base TypeConverter answer.
            return base.CanConvertFrom(td, t);
        }


        /// <summary>
        /// Returns whether this converter can convert the object to the specified type
        /// </summary>
        /// <ExternalAPI/> 
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // ConvertTo builds these two targets itself; the base class handles any others.
            if( destinationType == typeof( InstanceDescriptor ) || destinationType == typeof(string) )
            {
                return true;
            }
            
            return base.CanConvertTo(context, destinationType);
        }


        /// <summary>
        /// Try to convert from the given object to a Vector
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertFrom(ITypeDescriptorContext td, CultureInfo cultureInfo, object value)
        {
            // Testing null before the string check means null gets ArgumentNullException and never
            // reaches the base converter.
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }

            if( value is string )
            {
                // The culture is the format provider for Vector.Parse, and errors Parse raises on
                // malformed text come straight through.
                return Vector.Parse( (string)value, cultureInfo );
            }

            // Non-string values are passed to the base ConvertFrom, which throws
            // NotSupportedException for types it cannot handle.
            return base.ConvertFrom(td, cultureInfo, value);
        }


        /// <summary>
        /// Attempt to convert the given object to the given type
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo cultureInfo, object value, Type destinationType)
        {
            // These checks run ahead of the target test, so passing anything other than a Vector
            // throws ArgumentException whatever destinationType is.
            if( destinationType == null )
            {
                throw new ArgumentNullException( "destinationType" );
            }
            
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }
            
            if( !( value is Vector ) )
            {
                throw new ArgumentException( SR.Get( SRID.General_Expected_Type, "Vector" ) );
            }

            // The unboxing casts below rely on the type test above and always succeed.
            if( destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) )
            {
                Vector v = (Vector) value;
                
                // The vector provides its own InstanceDescriptor, describing how to construct an
                // equal Vector.
                return v.ToInstanceDescriptor();
            }
            else if( destinationType == typeof(string) )
            {
                Vector v = (Vector)value;
                // Uses the given culture as provider, the same one ConvertFrom passes to Parse.
                return v.ToString(cultureInfo);
            }

            // Targets other than InstanceDescriptor and string go to the base ConvertTo.
            return base.ConvertTo(context, cultureInfo, value, destinationType);
        }
    }
}
