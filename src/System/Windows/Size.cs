/*
 * A width and a height. Its text form is the numbers Width, Height separated by the format
 * provider's list separator, which Parse reads and ToString(IFormatProvider) writes.
 */
namespace System.Windows
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design.Serialization;

    /// <summary>
    /// SizeConverter serves as this type's TypeConverter; the fields are set only in the
    /// constructor, so a value never changes after it is built.
    /// </summary>
    [TypeConverter(typeof(SizeConverter))]
    public struct Size
    {
        public Size(double width, double height)
        {
            _width = width;
            _height = height;
        }

        public double Width
        {
            get { return _width; }
        }

        public double Height
        {
            get { return _height; }
        }

        public static Size Parse(string source, IFormatProvider provider)
        {
            // With a comma as list separator, "3,4" yields {3, 4}, which become Width 3 and Height
            // 4.
            double[] values = NumberList.Parse(source, provider, 2);
            return new Size(values[0], values[1]);
        }

        public string ToString(IFormatProvider provider)
        {
            return NumberList.Format(provider, _width, _height);
        }

        public override string ToString()
        {
            return ToString(null);
        }

        internal InstanceDescriptor ToInstanceDescriptor()
        {
            // Stores the fields in the order of the two-double constructor it finds, so a
            // serializer rebuilds the value by calling that constructor with them.
            return new InstanceDescriptor(typeof(Size).GetConstructor(new Type[] { typeof(double), typeof(double) }), new object[] { _width, _height });
        }

        private double _width;
        private double _height;
    }
}
