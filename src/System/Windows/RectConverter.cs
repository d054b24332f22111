//---------------------------------------------------------------------------
//
// Description: Converter class for Rect
//              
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
    /// Converter class for converting Rect instances
    /// </summary>
    /// <ExternalAPI/> 
    public class RectConverter : TypeConverter
    {
        /// <summary>
        /// Returns whether this converter can convert an object of the given type to a Rect
        /// </summary>
        /// <returns>TRUE if this converter can perform the conversion. </returns>
        /// <ExternalAPI/> 
        public override bool CanConvertFrom(ITypeDescriptorContext td, Type t)
        {
            // We can only handle strings for now.
            if (t == typeof(string))
            {
                // Text is the only source this class adds; Rect.Parse turns it into a rectangle in
                // ConvertFrom.
                return true;
            }
            
            // Other source types are answered by the base TypeConverter.
            return base.CanConvertFrom(td, t);
        }


        /// <summary>
        /// Returns whether this converter can convert the object to the specified type
        /// </summary>
        /// <ExternalAPI/> 
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // ConvertTo produces these two targets itself; the base class decides every other
            // target.
            if( destinationType == typeof( InstanceDescriptor ) || destinationType == typeof(string) )
            {
                return true;
            }
            
            return base.CanConvertTo(context, destinationType);
        }


        /// <summary>
        /// Try to convert from the given object to a Rect
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertFrom(ITypeDescriptorContext td, CultureInfo cultureInfo, object value)
        {
            // The null test comes before the string test, so null gives ArgumentNullException
            // instead of going to the base converter.
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }

            if( value is string )
            {
                // The culture travels to Rect.Parse as its format provider, and any exception
                // Parse raises on bad text propagates from here.
                return Rect.Parse( (string)value, cultureInfo );
            }

            // Values of other types are passed to the base ConvertFrom, which throws
            // NotSupportedException when it cannot convert them.
            return base.ConvertFrom(td, cultureInfo, value);
        }


        /// <summary>
        /// Attempt to convert the given object to the given type
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo cultureInfo, object value, Type destinationType)
        {
            // Argument checks come first, in this order: target, value, then value type. A string
            // or other non-Rect value therefore throws ArgumentException before the target is
            // considered.
            if( destinationType == null )
            {
                throw new ArgumentNullException( "destinationType" );
            }
            
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }
            
            if( !( value is Rect ) )
            {
                throw new ArgumentException( SR.Get( SRID.General_Expected_Type, "Rect" ) );
            }

            // Once the type test above has passed, the unboxing casts in both branches always
            // succeed.
            if( destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) )
            {
                Rect rectangle = (Rect) value;
                
                // The rectangle builds its own InstanceDescriptor, describing how to construct an
                // equal Rect.
                return rectangle.ToInstanceDescriptor();
            }
            else if( destinationType == typeof(string) )
            {
                Rect rectangle = (Rect)value;
                // Uses the given culture as format provider, matching the provider ConvertFrom
                // gives to Parse.
                return rectangle.ToString(cultureInfo);
            }

            // Targets other than InstanceDescriptor and string go to the base ConvertTo.
            return base.ConvertTo(context, cultureInfo, value, destinationType);
        }
    }
}
