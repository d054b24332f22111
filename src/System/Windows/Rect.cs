/*
 * A rectangle: its top-left corner and its size. Its text form is the numbers X, Y, Width, Height
 * separated by the format provider's list separator, which Parse reads and
 * ToString(IFormatProvider) writes.
 */
namespace System.Windows
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design.Serialization;

    /// <summary>
    /// RectConverter serves as this type's TypeConverter; the fields are set only in the
    /// constructor, so a value never changes after it is built, and default(Rect) has all four
    /// numbers zero.
    /// </summary>
    [TypeConverter(typeof(RectConverter))]
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public double X
        {
            get { return _x; }
        }

        public double Y
        {
            get { return _y; }
        }

        public double Width
        {
            get { return _width; }
        }

        public double Height
        {
            get { return _height; }
        }

        public static Rect Parse(string source, IFormatProvider provider)
        {
            // With a comma as list separator, "1,2,3,4" yields {1, 2, 3, 4} in text order, which
            // become X 1, Y 2, Width 3 and Height 4.
            double[] values = NumberList.Parse(source, provider, 4);
            return new Rect(values[0], values[1], values[2], values[3]);
        }

        public string ToString(IFormatProvider provider)
        {
            return NumberList.Format(provider, _x, _y, _width, _height);
        }

        public override string ToString()
        {
            return ToString(null);
        }

        internal InstanceDescriptor ToInstanceDescriptor()
        {
            // Finds the constructor taking four doubles and stores the fields in its parameter
            // order, so a serializer can rebuild the value by calling it; a changed constructor
            // signature makes GetConstructor return null.
            return new InstanceDescriptor(typeof(Rect).GetConstructor(new Type[] { typeof(double), typeof(double), typeof(double), typeof(double) }), new object[] { _x, _y, _width, _height });
        }

        private double _x;
        private double _y;
        private double _width;
        private double _height;
    }
}
