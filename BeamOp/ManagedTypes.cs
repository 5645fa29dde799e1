using System;

namespace BeamOp
{
    /// <summary>
    /// Managed form of the SDK's stream type; VIDEO is the default of a StreamStruct.
    /// </summary>
    public enum ManagedStreamType
    {
        eStreamType_In,
        eStreamType_Out,
        VIDEO
    }

    /// <summary>
    /// The sender that a stream comes from.
    /// </summary>
    public struct ManagedClientInfo
    {
        public string Name;
        public string IP;
        public uint port;
    }

    /// <summary>
    /// A remote cursor event: the position as a fraction of the frame, and the cursor shape as
    /// Bgra32 pixels at CursorPtr.
    /// </summary>
    public struct ManagedMouseEvent
    {
        public float x;
        public float y;
        public int Cursor_width;
        public int Cursor_height;
        public int Cursor_dataSize;
        public IntPtr CursorPtr;
    }
}
