//---------------------------------------------------------------------------
//
// Description: Converter class for Size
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
    /// Converter class for converting Size instances
    /// </summary>
    /// <ExternalAPI/> 
    public class SizeConverter : TypeConverter
    {
        /// <summary>
        /// Returns whether this converter can convert an object of the given type to a Size
        /// </summary>
        /// <returns>TRUE if this converter can perform the conversion. </returns>
        /// <ExternalAPI/> 
        public override bool CanConvertFrom(ITypeDescriptorContext td, Type t)
        {
            // We can only handle strings for now.
            if (t == typeof(string))
            {
                // ConvertFrom turns text into a Size through Size.Parse; that is the only source
                // type this class accepts itself.
                return true;
            }
            
            // For any other source type the base TypeConverter decides.
            return base.CanConvertFrom(td, t);
        }

        /// <summary>
        /// Returns whether this converter can convert the object to the specified type
        /// </summary>
        /// <ExternalAPI/> 
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Besides these two targets, which ConvertTo handles directly, the base class answers.
            if( destinationType == typeof( InstanceDescriptor ) || destinationType == typeof(string) )
            {
                return true;
            }
            
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Try to convert from the given object to a Size
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertFrom(ITypeDescriptorContext td, CultureInfo cultureInfo, object value)
        {
            // Checked ahead of the string test, so null throws ArgumentNullException instead of
            // reaching the base converter.
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }

            if( value is string )
            {
                // Size.Parse receives the culture as its format provider, and its exceptions for
                // text it cannot read pass through to the caller.
                return Size.Parse( (string)value, cultureInfo );
            }

            // Any other input type goes to the base ConvertFrom, which throws
            // NotSupportedException for types it does not handle.
            return base.ConvertFrom(td, cultureInfo, value);
        }

        /// <summary>
        /// Attempt to convert the given object to the given type
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo cultureInfo, object value, Type destinationType)
        {
            // The value must be a Size before any target is considered. Converting, say, a Point
            // to string therefore throws ArgumentException rather than reaching the base ToString
            // behavior.
            if( destinationType == null )
            {
                throw new ArgumentNullException( "destinationType" );
            }
            
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }
            
            if( !( value is Size ) )
            {
                throw new ArgumentException( SR.Get( SRID.General_Expected_Type, "Size" ) );
            }

            // The earlier type test makes the unboxing casts in both branches below certain to
            // succeed.
            if( destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) )
            {
                Size s = (Size) value;
                // Asks the Size for an InstanceDescriptor that describes how to construct an equal
                // value.
                return s.ToInstanceDescriptor();
            }
            else if( destinationType == typeof(string) )
            {
                Size size = (Size)value;
                // Formats under the given culture, the same provider ConvertFrom passes to Parse.
                return size.ToString(cultureInfo);
            }

            // Other targets are handed to the base ConvertTo.
            return base.ConvertTo(context, cultureInfo, value, destinationType);
        }

    }
}
