using System;

namespace BeamOp
{
    public abstract partial class BeamOpStreamWrapper
    {
        /// <summary>
        /// The cursor shape is handed on as a raw pointer with no copy, like a video frame.
        /// </summary>
        public unsafe void CallonStreamHandleHIDMouseEvent(float x, float y, int aCursorWidth, int aCursorHeight, byte* aCursorData, int aCursorDataSize)
        {
            OnStreamServiceHandleHIDMouseEvent(new ManagedMouseEvent
            {
                x = x,
                y = y,
                Cursor_width = aCursorWidth,
                Cursor_height = aCursorHeight,
                Cursor_dataSize = aCursorDataSize,
                CursorPtr = (IntPtr)aCursorData
            });
        }
    }
}
