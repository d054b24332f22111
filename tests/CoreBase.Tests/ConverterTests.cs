/*
 * Checks that the point, size, rect and vector converters turn values into text and back under the
 * invariant and a German culture, give an instance descriptor that rebuilds the value, and reject
 * bad text and wrongly typed values; a last test checks keys against virtual-key codes.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Xunit;

namespace CoreBase.Tests
{
    public class ConverterTests
    {
        static void RoundTrip(TypeConverter converter, object value, string invariantText, string germanText)
        {
            // German uses the comma as decimal separator, so the expected German texts separate
            // numbers with semicolons, e.g. Point(1.5, -2) becomes "1,5;-2".
            CultureInfo german = new CultureInfo("de-DE");
            Assert.Equal(invariantText, converter.ConvertTo(null, CultureInfo.InvariantCulture, value, typeof(string)));
            Assert.Equal(value, converter.ConvertFrom(null, CultureInfo.InvariantCulture, invariantText));
            Assert.Equal(germanText, converter.ConvertTo(null, german, value, typeof(string)));
            Assert.Equal(value, converter.ConvertFrom(null, german, germanText));
            // Invoking the descriptor must rebuild a value equal to the original.
            InstanceDescriptor descriptor = (InstanceDescriptor)converter.ConvertTo(null, null, value, typeof(InstanceDescriptor));
            Assert.Equal(value, descriptor.Invoke());
            Assert.Throws<FormatException>(() => converter.ConvertFrom(null, CultureInfo.InvariantCulture, "1,x"));
            // A string is not a value of the converter's type, so converting it is expected to
            // throw ArgumentException.
            Assert.Throws<ArgumentException>(() => converter.ConvertTo(null, null, "text", typeof(string)));
        }

        [Fact]
        public void PointRoundTrips()
        {
            RoundTrip(new PointConverter(), new Point(1.5, -2), "1.5,-2", "1,5;-2");
        }

        [Fact]
        public void SizeRoundTrips()
        {
            RoundTrip(new SizeConverter(), new Size(3, 4.25), "3,4.25", "3;4,25");
        }

        [Fact]
        public void RectRoundTripsAndNeedsFourNumbers()
        {
            RoundTrip(new RectConverter(), new Rect(0, 1, 5, 6.5), "0,1,5,6.5", "0;1;5;6,5");
            Assert.Throws<FormatException>(() => Rect.Parse("1,2,3", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void VectorRoundTrips()
        {
            RoundTrip(new VectorConverter(), new Vector(7, 8), "7,8", "7;8");
        }

        [Fact]
        public void KeysMapBothWays()
        {
            Assert.Equal(Key.A, KeyInterop.KeyFromVirtualKey(0x41));
            Assert.Equal(0x41, KeyInterop.VirtualKeyFromKey(Key.A));
            // An unmapped code and Key.None are each expected to map to the empty value of the
            // other side.
            Assert.Equal(Key.None, KeyInterop.KeyFromVirtualKey(0x0A));
            Assert.Equal(0, KeyInterop.VirtualKeyFromKey(Key.None));
        }
    }
}
