/*
 * Reports every conversion as unavailable: both capability checks return false for any context and
 * any type.
 */
using System.ComponentModel;


namespace System.Windows
{
    /// <summary>
    /// A TypeConverter for Expressions
    /// </summary>
    public class ExpressionConverter : TypeConverter
    {
        /// <summary>
        /// CanConvertFrom TypeConverter method override
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Both arguments are ignored.
            return false;
        }

        /// <summary>
        /// CanConvertTo TypeConverter method override
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Unlike the base TypeConverter, which reports string as a possible target, this
            // refuses string too.
            return false;
        }
    }
}
