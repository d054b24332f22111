namespace System.Windows.Threading
{
    /// <summary>
    /// What happened to a queued operation, as reported by UIContextItemEventArgs.
    /// </summary>
    public enum UIContextOperationAction
    {
    }
}
