/*
 * Checks that SR.Get formats the message for an id with its arguments, each appearing quoted in
 * the result.
 */
using System.Windows;
using Xunit;

namespace CoreBase.Tests
{
    public class StringTableTests
    {
        [Fact]
        public void GetFormatsTheMessageOfAnIdWithItsArguments()
        {
            string s = SR.Get(SRID.PropertyAlreadyRegistered, new object[] { "Width", "Shape" });
            Assert.Contains("'Width'", s);
            Assert.Contains("'Shape'", s);
        }
    }
}
