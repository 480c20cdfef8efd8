using System;
using System.Threading;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    /// <summary>
    /// using で読み取りロックを取る
    /// </summary>
    public class ReadLock : IDisposable
    {
        private readonly ReaderWriterLockSlim _Lock;

        public ReadLock(ReaderWriterLockSlim lockobj)
        {
            _Lock = lockobj;
            _Lock.EnterReadLock();
        }

        public void Dispose()
        {
            _Lock.ExitReadLock();
        }
    }

    /// <summary>
    /// using で書き込みロックを取る
    /// </summary>
    public class WriteLock : IDisposable
    {
        private readonly ReaderWriterLockSlim _Lock;

        public WriteLock(ReaderWriterLockSlim lockobj)
        {
            _Lock = lockobj;
            _Lock.EnterWriteLock();
        }

        public void Dispose()
        {
            _Lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// using でセマフォを取る
    /// </summary>
    public class SemaphoreLock : IDisposable
    {
        private readonly SemaphoreSlim _Semaphore;

        public SemaphoreLock(SemaphoreSlim semaphore)
        {
            _Semaphore = semaphore;
            _Semaphore.Wait();
        }

        public void Dispose()
        {
            _Semaphore.Release();
        }
    }
}
