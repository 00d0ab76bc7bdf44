/*
 * Builds and tears down the facade: it keeps the application, the document and the creating
 * thread's synchronization context, handles window selection changes, and starts a one-second
 * timer whose ticks call PasteCheckTimerElapsed; Dispose stops the timer and removes the handler.
 */
using System.Threading;

namespace APEWordAddIn15
{
    public partial class Word15Facade
    {
        public Word15Facade(Microsoft.Office.Interop.Word.Application application, Microsoft.Office.Interop.Word.Document document)
        {
            this._application = application;
            this._document = document;
            // System.Timers.Timer raises Elapsed on thread-pool threads, not on the thread
            // captured here.
            this._synchronizationContext = SynchronizationContext.Current;
            this._application.WindowSelectionChange += this.ApplicationWindowSelectionChange;
            this._pasteCheckTimer = new System.Timers.Timer(1000);
            this._pasteCheckTimer.Elapsed += (sender, e) => this.PasteCheckTimerElapsed(e);
            this._pasteCheckTimer.Start();
        }

        public void Dispose()
        {
            this._pasteCheckTimer.Stop();
            this._pasteCheckTimer.Dispose();
            this._application.WindowSelectionChange -= this.ApplicationWindowSelectionChange;
        }
    }
}
