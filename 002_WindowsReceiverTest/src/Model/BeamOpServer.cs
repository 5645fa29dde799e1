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
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotifyBeamOpPropertyChange)));
            }
        }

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
            var property = JsonConvert.DeserializeObject<BeamOpProperty>(json);
            property.PropertyName = propertyName;
            property.ConnectedJsonString = json;
            return Notify(property);
        }

        protected override int OnServerHandleConnectionConnected(string A_0)
        {
            return NotifyConnection(nameof(OnServerHandleConnectionConnected), A_0);
        }

        protected override int OnServerHandleConnectionLogin(string A_0)
        {
            return NotifyConnection(nameof(OnServerHandleConnectionLogin), A_0);
        }

        protected override int OnServerHandleConnectionDisconnected(string A_0)
        {
            return NotifyConnection(nameof(OnServerHandleConnectionDisconnected), A_0);
        }

        protected override int OnServerHandleStreamStarted(uint A_0, uint A_1, ManagedStreamType A_2)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamStarted), ClientID = A_0, StreamID = A_1, StreamType = A_2 });
        }

        protected override int OnServerHandleStreamPaused(uint A_0)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamPaused), ClientID = A_0 });
        }

        protected override int OnServerHandleStreamResumed(uint A_0)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamResumed), ClientID = A_0 });
        }

        protected override int OnServerHandleStreamStopped(uint A_0, uint A_1)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamStopped), ClientID = A_0, StreamID = A_1 });
        }

        protected override int OnServerHandleStreamClosed(uint A_0, uint A_1)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamClosed), ClientID = A_0, StreamID = A_1 });
        }

        protected override int OnServerHandleStreamOpened(uint A_0, uint A_1, ManagedStreamType A_2)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamOpened), ClientID = A_0, StreamID = A_1, StreamType = A_2 });
        }

        protected override int OnServerHandleStreamMuted(uint A_0)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamMuted), ClientID = A_0 });
        }

        protected override int OnServerHandleStreamUnmuted(uint A_0)
        {
            return Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleStreamUnmuted), ClientID = A_0 });
        }

        protected override void OnServerHandleError(uint A_0)
        {
            Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleError), ErrorCode = A_0 });
        }

        /// <summary>
        /// The result text is in PropertyValueString and the SDK's result code in Reason.
        /// </summary>
        protected override void OnServerHandleEncrypt(string A_0, int A_1)
        {
            Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleEncrypt), PropertyValueString = A_0, Reason = A_1 });
        }

        protected override void OnServerHandleDecrypt(string A_0, int A_1)
        {
            Notify(new BeamOpProperty { PropertyName = nameof(OnServerHandleDecrypt), PropertyValueString = A_0, Reason = A_1 });
        }
    }
}
