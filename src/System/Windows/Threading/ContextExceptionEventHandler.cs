using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// Handler of UIContext.ContextException and of the final-chance exception handler.
    /// </summary>
    public delegate void ContextExceptionEventHandler(object sender, ContextExceptionEventArgs e);
}
