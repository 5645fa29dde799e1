/*
 * Nested plain data holders: a device record of name, IP and MAC strings, a byte buffer with a
 * separate size, and a stream key of client ID, stream ID and stream type.
 */
using System;

namespace Windows_Receiver_Test.Model
{
    public class BeamOpDef
    {
        public class ReveiverDevice
        {
            public string DeviceName { get; set; } = "";
            public string IPAddress { get; set; } = "";
            public string MAC { get; set; } = "";

            public ReveiverDevice(string name = "", string ip = "", string mac = "")
            {
                DeviceName = name;
                IPAddress = ip;
                MAC = mac;
            }
        }//public class ReveiverDevice // end

        public class FrameData
        {
            public byte[] aData = null;
            /// <summary>
            /// Kept apart from aData, so nothing here ties it to the array's length.
            /// </summary>
            public Int32 aDataSize = 0;

        }

        public class StreamStruct
        {
            public UInt32 aClientID = 0;
            public UInt32 aStreamID = 0;


            public BeamOp.ManagedStreamType aType = BeamOp.ManagedStreamType.VIDEO;
        }


    }
}
