/*
 * A point in two dimensions. Its text form is the numbers X, Y separated by the format provider's
 * list separator, which Parse reads and ToString(IFormatProvider) writes.
 */
namespace System.Windows
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design.Serialization;

    [TypeConverter(typeof(PointConverter))]
    public struct Point
    {
        public Point(double x, double y)
        {
            _x = x;
            _y = y;
        }

        public double X
        {
            get { return _x; }
        }

        public double Y
        {
            get { return _y; }
        }

        public static Point Parse(string source, IFormatProvider provider)
        {
            double[] values = NumberList.Parse(source, provider, 2);
            return new Point(values[0], values[1]);
        }

        public string ToString(IFormatProvider provider)
        {
            return NumberList.Format(provider, _x, _y);
        }

        public override string ToString()
        {
            return ToString(null);
        }

        internal InstanceDescriptor ToInstanceDescriptor()
        {
            return new InstanceDescriptor(typeof(Point).GetConstructor(new Type[] { typeof(double), typeof(double) }), new object[] { _x, _y });
        }

        private double _x;
        private double _y;
    }
}
