/*
 * A flat record of values carried about a client: identity, address and port, error and reason
 * codes, stream ID and type, raw bytes, JSON strings, frame rates and a mouse event. Equality and
 * hashing look only at the property name and the boolean value, so records that differ in every
 * other field still match.
 */
using System;

namespace Windows_Receiver_Test.Model
{
    public class BeamOpProperty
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
        public BeamOp.ManagedStreamType StreamType { get; set; }
        public byte[] RvBuffer { get; set; }
        public string StandbyJsonString { get; set; }
        public string ConnectedJsonString { get; set; }
        public string BookmarkJsonString { get; set; }
        public string ReplaceString { get; set; }
        public UInt32 PropertyValueUint { get; set; }
        public Int32 CaptureFps { get; set; }
        public Int32 EncodingFps { get; set; }
        public String ServerCapOpt { get; set; }
        public String PropertyValueString { get; set; }

        public BeamOp.ManagedMouseEvent PropertyValueMouseEvent { get; set; }

        /// <summary>
        /// Matches only on PropertyName and PropertyValue: two records with the same name,
        /// PropertyValue true and different ClientID values are equal, and a null or a different
        /// type gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            BeamOpProperty that = obj as BeamOpProperty;

            return (that != null)
                && (this.PropertyName == that.PropertyName)
                && (this.PropertyValue == that.PropertyValue);
        }


        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal records hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(this.PropertyName, this.PropertyValue);
        }

    }
}
