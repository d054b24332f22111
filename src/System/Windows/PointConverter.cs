//---------------------------------------------------------------------------
//
// Description: Converter class for Point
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
    /// Converter class for converting Point instances
    /// </summary>
    /// <ExternalAPI/> 
    public class PointConverter : TypeConverter
    {
        /// <summary>
        /// Returns whether this converter can convert an object of the given type to a Point
        /// </summary>
        /// <returns>TRUE if this converter can perform the conversion. </returns>
        /// <ExternalAPI/> 
        public override bool CanConvertFrom(ITypeDescriptorContext td, Type t)
        {
            // We can only handle strings for now.
            if (t == typeof(string))
            {
                // Point.Parse in ConvertFrom is what makes string sources work.
                return true;
            }
            
            // Any other source type gets whatever answer the base TypeConverter gives.
            return base.CanConvertFrom(td, t);
        }


        /// <summary>
        /// Returns whether this converter can convert the object to the specified type
        /// </summary>
        /// <ExternalAPI/> 
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // These two targets are the ones ConvertTo handles itself; every other target is
            // decided by the base class.
            if( destinationType == typeof( InstanceDescriptor ) || destinationType == typeof(string) )
            {
                return true;
            }
            
            return base.CanConvertTo(context, destinationType);
        }


        /// <summary>
        /// Try to convert from the given object to a Point
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertFrom(ITypeDescriptorContext td, CultureInfo cultureInfo, object value)
        {
            // Null is rejected before the type test, so it throws ArgumentNullException rather
            // than reaching the base converter.
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }

            if( value is string )
            {
                // The culture is passed on as the format provider, and any exception from
                // Point.Parse on badly formed text reaches the caller unchanged.
                return Point.Parse( (string)value, cultureInfo );
            }

            // Input that is not a string goes to the base converter, which throws
            // NotSupportedException for types it cannot convert.
            return base.ConvertFrom(td, cultureInfo, value);
        }


        /// <summary>
        /// Attempt to convert the given object to the given type
        /// </summary>
        /// <ExternalAPI/> 
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo cultureInfo, object value, Type destinationType)
        {
            // All three argument checks run before the target type is examined. So a value that is
            // not a Point throws ArgumentException even when the target is string or a type the
            // base class could handle.
            if( destinationType == null )
            {
                throw new ArgumentNullException( "destinationType" );
            }
            
            if( value == null )
            {
                throw new ArgumentNullException( "value" );
            }
            
            if( !( value is Point ) )
            {
                throw new ArgumentException( SR.Get( SRID.General_Expected_Type, "Point" ) );
            }

            // Because of the type test above, both unboxing casts below cannot fail.
            if( destinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) )
            {
                Point p = (Point) value;
                // The Point supplies its own InstanceDescriptor, which describes how to construct
                // an equal value.
                return p.ToInstanceDescriptor();
            }
            else if( destinationType == typeof(string) )
            {
                Point p = (Point)value;
                // Formats with the given culture as provider, the same culture ConvertFrom hands
                // to Parse.
                return p.ToString(cultureInfo);
            }

            // Any other target falls to the base ConvertTo.
            return base.ConvertTo(context, cultureInfo, value, destinationType);
        }
    }
}
