using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>
    /// Handler of UIContext.ExceptionFilter.
    /// </summary>
    public delegate void ExceptionFilterEventHandler(object sender, ExceptionFilterEventArgs e);
}
