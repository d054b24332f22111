/*
 * A displacement in two dimensions. Its text form is the numbers X, Y separated by the format
 * provider's list separator, which Parse reads and ToString(IFormatProvider) writes.
 */
namespace System.Windows
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design.Serialization;

    [TypeConverter(typeof(VectorConverter))]
    public struct Vector
    {
        public Vector(double x, double y)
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

        public static Vector Parse(string source, IFormatProvider provider)
        {
            double[] values = NumberList.Parse(source, provider, 2);
            return new Vector(values[0], values[1]);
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
            return new InstanceDescriptor(typeof(Vector).GetConstructor(new Type[] { typeof(double), typeof(double) }), new object[] { _x, _y });
        }

        private double _x;
        private double _y;
    }
}
