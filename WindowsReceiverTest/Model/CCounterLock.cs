/*
 * The same counter as CCounter, guarded by a reader-writer lock: resets and increments take the
 * write lock, and reads share the read lock.
 */
using System;
using System.Threading;

namespace Windows_Receiver_Test.Model
{
    public class CCounterLock
    {
        private Int32 _captureCounter = 0;
        /// <summary>
        /// Created with the default no-recursion policy, so entering it again on a thread that
        /// already holds it throws.
        /// </summary>
        private readonly ReaderWriterLockSlim _captureLock = new ReaderWriterLockSlim();

        public void ZeroCaptureCounter()
        {
            _captureLock.EnterWriteLock();
            try
            {
                _captureCounter = 0;
            }
            finally
            {
                _captureLock.ExitWriteLock();
            }
        }

        public void SetCaptureCounter()
        {
            _captureLock.EnterWriteLock();
            try
            {
                // The read and the write happen under one write lock, so concurrent increments are
                // not lost.
                _captureCounter = _captureCounter + 1;
            }
            finally
            {
                _captureLock.ExitWriteLock();
            }
        }

        public Int32 GetCaptureCounter()
        {
            _captureLock.EnterReadLock();
            try
            {
                return _captureCounter;
            }
            finally
            {
                _captureLock.ExitReadLock();
            }

        }
    };
}
