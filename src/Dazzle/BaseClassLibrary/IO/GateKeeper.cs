using System;
using System.Threading;

namespace Dazzle.BaseClassLibrary.IO
{
    /// <summary>
    /// Holds the system mutex of the given name from construction until Dispose.
    /// </summary>
    public class GateKeeper : IDisposable
    {
        private readonly Mutex mutex;

        public GateKeeper(string name)
        {
            mutex = new Mutex(false, name);
            mutex.WaitOne();
        }

        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
