/*
 * A thread-safe counter built on Interlocked operations, so no lock is taken.
 */
using System;
using System.Threading;

namespace Windows_Receiver_Test.Model
{
    public class CCounter
    {
        private Int32 _captureCounter = 0;

        public void ZeroCaptureCounter()
        {
            Interlocked.Exchange(ref _captureCounter, 0);
        }

        public void SetCaptureCounter()
        {
            Interlocked.Increment(ref _captureCounter);
        }

        public Int32 GetCaptureCounter()
        {
            // Replaces 0 with 0, which leaves the value as it is, so the call works as an atomic
            // read.
            return Interlocked.CompareExchange(ref _captureCounter, 0, 0);
        }
    };
}
