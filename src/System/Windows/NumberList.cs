/*
 * Reads and writes the numbers of Point, Size, Rect and Vector as text: the numbers are
 * separated by the format provider's list separator and written in its number format, so Parse
 * reads back what ToString writes with the same provider.
 */
namespace System.Windows
{
    using System;
    using System.Globalization;

    internal static class NumberList
    {
        private static string Separator(IFormatProvider provider)
        {
            CultureInfo culture = provider as CultureInfo;
            return (culture != null ? culture : CultureInfo.CurrentCulture).TextInfo.ListSeparator;
        }

        internal static double[] Parse(string source, IFormatProvider provider, int count)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            string separator = Separator(provider);
            string[] tokens = source.Split(separator);
            if (tokens.Length != count)
            {
                throw new FormatException(SR.Get(SRID.NumberListCount, new object[] { source, count, separator }));
            }
            double[] values = new double[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = Double.Parse(tokens[i].Trim(), NumberStyles.Float, provider);
            }
            return values;
        }

        internal static string Format(IFormatProvider provider, params double[] values)
        {
            string[] tokens = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                tokens[i] = values[i].ToString("R", provider);
            }
            return String.Join(Separator(provider), tokens);
        }
    }
}
