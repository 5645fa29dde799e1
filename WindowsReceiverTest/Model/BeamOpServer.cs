/*
 * Turns each server callback into a BeamOpProperty record and publishes it by assigning
 * NotifyBeamOpPropertyChange, which raises PropertyChanged at once on the thread that made the
 * callback. Connection callbacks build the record by deserializing the SDK's JSON with
 * Newtonsoft.Json and keep the raw JSON in it. Stream, error, encrypt and decrypt callbacks fill
 * their fields directly. One property carries every event, so the next callback overwrites the
 * record. A listener reads it inside its PropertyChanged handler and switches on PropertyName.
 * Each int handler that completes returns 0 to the SDK.
 */
using System;
using System.ComponentModel;
using BeamOp;
using Newtonsoft.Json;

namespace Windows_Receiver_Test.Model
{
    /// <summary>
    /// The receiver's server: each handler publishes what it received as a BeamOpProperty whose
    /// PropertyName is the handler's name, through a change of NotifyBeamOpPropertyChange.
    /// </summary>
    public class BeamOpServer : BeamOpServerWrapper, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private BeamOpProperty _NotifyBeamOpPropertyChange;
        public BeamOpProperty NotifyBeamOpPropertyChange
        {
            get { return _NotifyBeamOpPropertyChange; }
            private set
            {
                _NotifyBeamOpPropertyChange = value;
                // Raised on every assignment, even if an equal record is set again, so each
                // callback gives exactly one notification.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotifyBeamOpPropertyChange)));
            }
        }

        /// <summary>
        /// Returning 0 lets each int handler publish and answer the SDK in one expression.
        /// </summary>
        private int Notify(BeamOpProperty property)
        {
            NotifyBeamOpPropertyChange = property;
            return 0;
        }

        /// <summary>
        /// The SDK describes the sender as JSON: ClientID, DeviceName, IpAddress, Port and
        /// MacAddress are read from it.
        /// </summary>
        private int NotifyConnection(string propertyName, string json)
        {
            // JSON members with no match on BeamOpProperty are ignored by default, and properties
            // missing from the JSON keep their defaults.
            var property = JsonConvert.DeserializeObject<BeamOpProperty>(json);
            // PropertyName is set after deserializing, so the handler's name replaces any
            // PropertyName value in the JSON.
            property.PropertyName = propertyName;
            property.ConnectedJsonString = json;
            return Notify(property);
        }

        protected override int OnServerHandleConnectionConnected(string json)
        {
            return NotifyConnection(nameof(OnServerHandleConnectionConnected), json);
        }

        protected override int OnServerHandleConnectionLogin(string json)
        {
            return NotifyConnection(nameof(OnServerHandleConnectionLogin), json);
        }

        protected override int OnServerHandleConnectionDisconnected(string json)
        {
            return NotifyConnection(nameof(OnServerHandleConnectionDisconnected), json);
        }

        protected override int OnServerHandleStreamStarted(uint clientID, uint streamID, ManagedStreamType streamType)
        {
            // Stream records carry no JSON; any field not set here keeps its default.
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamStarted), ClientID = clientID, StreamID = streamID, StreamType = streamType });
        }

        protected override int OnServerHandleStreamPaused(uint clientID)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamPaused), ClientID = clientID });
        }

        protected override int OnServerHandleStreamResumed(uint clientID)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamResumed), ClientID = clientID });
        }

        protected override int OnServerHandleStreamStopped(uint clientID, uint streamID)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamStopped), ClientID = clientID, StreamID = streamID });
        }

        protected override int OnServerHandleStreamClosed(uint clientID, uint streamID)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamClosed), ClientID = clientID, StreamID = streamID });
        }

        protected override int OnServerHandleStreamOpened(uint clientID, uint streamID, ManagedStreamType streamType)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamOpened), ClientID = clientID, StreamID = streamID, StreamType = streamType });
        }

        protected override int OnServerHandleStreamMuted(uint clientID)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamMuted), ClientID = clientID });
        }

        protected override int OnServerHandleStreamUnmuted(uint clientID)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamUnmuted), ClientID = clientID });
        }

        protected override void OnServerHandleError(uint errorCode)
        {
            // An error has no client, so ClientID is left at its default in this record.
            Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleError), ErrorCode = errorCode });
        }

        /// <summary>
        /// The result text is in PropertyValueString and the SDK's result code in Reason.
        /// </summary>
        protected override void OnServerHandleEncrypt(string text, int result)
        {
            Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleEncrypt), PropertyValueString = text, Reason = result });
        }

        protected override void OnServerHandleDecrypt(string text, int result)
        {
            // The view model passes PropertyValueString on as the decrypted text.
            Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleDecrypt), PropertyValueString = text, Reason = result });
        }
    }
}
