namespace System.Windows.Threading
{
    /// <summary>
    /// Work run in a UIContext; arg is the argument given to BeginInvoke or Invoke, and the return
    /// value becomes the operation's result.
    /// </summary>
    public delegate object UIContextOperationDelegate(object arg);
}
