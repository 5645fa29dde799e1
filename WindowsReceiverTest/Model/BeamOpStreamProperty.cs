/*
 * A record like BeamOpProperty with frame fields added: a byte array and a native pointer for the
 * buffer, a size, codec, timestamp, width, height, rotation and key-frame flag, plus received,
 * decoded and size counters. Equality and hashing look only at the property name and the boolean
 * value.
 */
using System;

namespace Windows_Receiver_Test.Model
{
    public class BeamOpStreamProperty
    {
        public string PropertyName { get; set; }
        public UInt32 ClientID { get; set; }
        public string DeviceName { get; set; }
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public UInt16 Port { get; set; }
        public bool PropertyValue { get; set; }
        public UInt32 ReturnNumofView { get; set; }
        public string ModelName { get; set; }
        public string ProtoVer { get; set; }
        public string ClientUID { get; set; }
        public UInt32 ErrorCode { get; set; }
        public Int32 Reason { get; set; }
        public UInt32 StreamID { get; set; }
        public string Vendor { get; set; }
        public byte[] RvBuffer { get; set; }
        /// <summary>
        /// Holds a native address beside RvBuffer; nothing in this class reads or frees the memory
        /// it points to.
        /// </summary>
        public nint RvBufferPtr { get; set; }
        public Int32 DataSize { get; set; }
        public Int32 VideoCodec { get; set; }
        public UInt64 Timestamp { get; set; }
        public Int32 Width { get; set; }
        public Int32 Height { get; set; }
        public Int32 Rotation { get; set; }
        public Boolean IsKeyFrame { get; set; }
        public string StandbyJsonString { get; set; }
        public string ConnectedJsonString { get; set; }
        public string BookmarkJsonString { get; set; }
        public string ReplaceString { get; set; }
        public UInt32 PropertyValueUint { get; set; }
        public Int32 CaptureFps { get; set; }
        public Int32 EncodingFps { get; set; }
        public String ServerCapOpt { get; set; }

        public BeamOp.ManagedMouseEvent PropertyValueMouseEvent { get; set; }

        /// <summary>
        /// Frame data plays no part: two records with the same PropertyName and PropertyValue are
        /// equal even if Timestamp, Width or the buffers differ.
        /// </summary>
        public override bool Equals(Object obj)
        {
            BeamOpStreamProperty that = obj as BeamOpStreamProperty;

            return (that != null)
                && (this.PropertyName == that.PropertyName)
                && (this.PropertyValue == that.PropertyValue);
        }

        /// <summary>
        /// Plain settable counters; no method here advances them.
        /// </summary>
        public UInt32 NumOfReceived { get; set; }

        public UInt32 NumOfDecode { get; set; }

        public UInt32 Size { get; set; }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal records hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.PropertyName, this.PropertyValue);
        }

    }
}
