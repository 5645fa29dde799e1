/*
 * Turns each stream callback into a BeamOpStreamProperty and publishes it by assigning
 * NotifyBeamOpStreamPropertyChange, which raises PropertyChanged on the caller's thread. Notify
 * stamps every record with this stream's client and stream IDs before publishing, so the handlers
 * fill only their event's own fields. The video config and size callbacks store the new size
 * before notifying, so a listener already sees it in mVideoWidth and mVideoHeight. Video and audio
 * data go into the record as the same array or native pointer that was received; no copy is made
 * here.
 */
using System;
using System.ComponentModel;
using BeamOp;

namespace Windows_Receiver_Test.Model
{
    /// <summary>
    /// One sender's stream: each handler publishes what it received as a BeamOpStreamProperty
    /// whose PropertyName is the handler's name, through a change of
    /// NotifyBeamOpStreamPropertyChange. The main view model sets that property too, to hand the
    /// server's events for this client to the tile.
    /// </summary>
    public class BeamOpStream : BeamOpStreamWrapper, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The video size, kept from the config and size events; 1920 by 1080 until one comes.
        /// </summary>
        public int mVideoWidth = 1920;
        public int mVideoHeight = 1080;

        /// <summary>
        /// Kept here as well as passed to the base constructor, so Notify can stamp each record.
        /// </summary>
        private readonly UInt32 mClientID;
        private readonly UInt32 mStreamID;

        public BeamOpStream(UInt32 clientID, UInt32 streamID) : base(clientID, streamID)
        {
            mClientID = clientID;
            mStreamID = streamID;
        }

        private BeamOpStreamProperty _NotifyBeamOpStreamPropertyChange;
        public BeamOpStreamProperty NotifyBeamOpStreamPropertyChange
        {
            get { return _NotifyBeamOpStreamPropertyChange; }
            set
            {
                // The setter is public because the main view model also assigns records here.
                // Those records skip Notify, so they carry whatever IDs the assigner set.
                _NotifyBeamOpStreamPropertyChange = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotifyBeamOpStreamPropertyChange)));
            }
        }

        private void Notify(BeamOpStreamProperty property)
        {
            // Overwrites any IDs already in the record, so every record from a handler names this
            // stream.
            property.ClientID = mClientID;
            property.StreamID = mStreamID;
            NotifyBeamOpStreamPropertyChange = property;
        }

        protected override void OnStreamServiceHandleVideoConfigChanged(int aCodec, int aWidth, int aHeight, int aRotation)
        {
            // Example: a config change to 1280 by 720 sets mVideoWidth to 1280 and mVideoHeight to
            // 720 before any listener is told.
            mVideoWidth = aWidth;
            mVideoHeight = aHeight;
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoConfigChanged), VideoCodec = aCodec, Width = aWidth, Height = aHeight, Rotation = aRotation });
        }

        protected override void OnStreamServiceHandleVideoSizeChanged(int aWidth, int aHeight, int aRotation)
        {
            mVideoWidth = aWidth;
            mVideoHeight = aHeight;
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoSizeChanged), Width = aWidth, Height = aHeight, Rotation = aRotation });
        }

        protected override void OnStreamServiceHandleVideoSizeChanged(int aWidth, int aHeight)
        {
            // Handled as the three-argument event with rotation 0. It updates the stored size the
            // same way, and nameof gives the same PropertyName for both overloads.
            OnStreamServiceHandleVideoSizeChanged(aWidth, aHeight, 0);
        }

        protected override void OnStreamServiceHandleVideoData(UInt64 aTimestamp, Boolean aKeyFrame, byte[] aData, int aDataSize)
        {
            // The array reference goes into the record as is. DataSize is carried beside it as a
            // separate count.
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoData), Timestamp = aTimestamp, IsKeyFrame = aKeyFrame, RvBuffer = aData, DataSize = aDataSize });
        }

        protected override void OnStreamServiceHandleVideoDataPtr(UInt64 aTimestamp, Boolean aKeyFrame, IntPtr pDst, int aDataSize)
        {
            // Only the native pointer and its size are published; no managed copy of the frame is
            // made here.
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoDataPtr), Timestamp = aTimestamp, IsKeyFrame = aKeyFrame, RvBufferPtr = pDst, DataSize = aDataSize });
        }

        protected override void OnStreamServiceHandleVideoDataEnded()
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoDataEnded) });
        }

        protected override void OnStreamServiceHandleVideoDataTimeout()
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoDataTimeout) });
        }

        protected override void OnStreamServiceHandleVideoDataError(int aErrorCode)
        {
            // The error code goes into Reason, as in the audio error record.
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoDataError), Reason = aErrorCode });
        }

        protected override void OnStreamServiceHandleAudioData(UInt64 aTimestamp, byte[] aData, int aDataSize)
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleAudioData), Timestamp = aTimestamp, RvBuffer = aData, DataSize = aDataSize });
        }

        protected override void OnStreamServiceHandleAudioDataEnded()
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleAudioDataEnded) });
        }

        protected override void OnStreamServiceHandleAudioDataTimeout()
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleAudioDataTimeout) });
        }

        protected override void OnStreamServiceHandleAudioDataError(int aErrorCode)
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleAudioDataError), Reason = aErrorCode });
        }

        protected override void OnStreamServiceHandleVideoInfor(UInt32 aNumOfReceived, UInt32 aNumOfDecode, UInt32 aSize)
        {
            // The received, decoded and size counts are passed through unchanged.
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleVideoInfor), NumOfReceived = aNumOfReceived, NumOfDecode = aNumOfDecode, Size = aSize });
        }

        protected override void OnStreamServiceHandleAudioInfor(UInt32 aNumOfReceived, UInt32 aSize)
        {
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleAudioInfor), NumOfReceived = aNumOfReceived, Size = aSize });
        }

        protected override void OnStreamServiceHandleHIDMouseEvent(ManagedMouseEvent mouseEvent)
        {
            // The mouse event struct is copied by value into the record, but the cursor pixels
            // stay at the same CursorPtr.
            Notify(new BeamOpStreamProperty { PropertyName = nameof(OnStreamServiceHandleHIDMouseEvent), PropertyValueMouseEvent = mouseEvent });
        }
    }
}
