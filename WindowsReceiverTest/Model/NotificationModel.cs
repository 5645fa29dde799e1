using System;
using System.Runtime.InteropServices;

namespace Windows_Receiver_Test.Model
{
    /// <summary>
    /// Holds a message's content in a GCHandle until it is disposed; a null content is held too,
    /// so every message carries a handle.
    /// </summary>
    public class NotificationModel : IDisposable
    {
        private GCHandle _handle;

        public NotificationModel(object content)
        {
            _handle = GCHandle.Alloc(content);
        }

        public IntPtr Pointer
        {
            get { return GCHandle.ToIntPtr(_handle); }
        }

        public void Dispose()
        {
            if (_handle.IsAllocated)
            {
                _handle.Free();
            }
        }
    }
}
