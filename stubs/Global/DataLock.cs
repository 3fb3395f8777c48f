// Stand-in for the maker's shared library Global: a read/write lock.
using System.Threading;

namespace Global.Threads
{
    /// <summary>
    /// Read/write lock
    /// </summary>
    public class DataLock
    {
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public void EnterReadLock() => _lock.EnterReadLock();

        public void ExitReadLock() => _lock.ExitReadLock();

        public void EnterWriteLock() => _lock.EnterWriteLock();

        public void ExitWriteLock() => _lock.ExitWriteLock();
    }
}
