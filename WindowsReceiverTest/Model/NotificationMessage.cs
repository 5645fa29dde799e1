using System;

namespace Windows_Receiver_Test.Model
{
    /// <summary>
    /// A message on the messenger: MsgContent is the Pointer of a NotificationModel, and MsgType
    /// tells what its target is.
    /// </summary>
    public class NotificationMessage
    {
        public enum eMsgType
        {
            eObject,
            eString,
            eTuple,
            eInt
        }

        public string MsgName { get; set; }
        public eMsgType MsgType { get; set; }
        public IntPtr MsgContent { get; set; }
    }
}
