namespace System.Windows
{
    /// <summary>
    /// Sometimes we need a way to detect values that have never been explicitly set via
    /// SetValue.
    /// </summary>
    public sealed class UnsetValue
    {
        // The single instance; it doesn't override Equals, so it is compared by reference.
        public static Object Instance = new UnsetValue();

        /// <summary>
        /// Constructor
        /// </summary>
        private UnsetValue() { }


    }
}
