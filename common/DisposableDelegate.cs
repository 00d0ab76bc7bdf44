/*
 * Runs one action when constructed and the other on each Dispose call, turning a begin/end pair
 * into a using block.
 */
using System;

namespace APEWordAddInCommon
{
    public class DisposableDelegate : IDisposable
    {
        private readonly Action _dispose;

        public DisposableDelegate(Action create, Action dispose)
        {
            this._dispose = dispose;
            create();
        }

        public void Dispose()
        {
            this._dispose();
        }
    }
}
