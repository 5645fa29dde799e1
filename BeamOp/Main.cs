/*
 * Bridges a native streaming server and its per-client streams to managed subclasses. Each
 * wrapper's constructor first builds a native listener proxy tied to the managed object, then
 * hands that proxy to a native factory. Native events then come in through the public Callon
 * methods, which turn native enums and raw byte pointers into managed values and forward them to
 * abstract On handlers that subclasses implement. Dispose() calls ReleaseResources through
 * Dispose(true); the stream wrapper frees its native stream and then its proxy.
 */
using System;
using System.Runtime.InteropServices;
using static BOP;

namespace BeamOp
{
    public abstract partial class BeamOpServerWrapper : IDisposable
    {
        /// <summary>
        /// Native listener that receives server events for this instance; the native server built
        /// in the constructor is given this pointer.
        /// </summary>
        unsafe BOPServerListener* pCallback;
        unsafe BOServer* pUnmanagedBOServer;

        public unsafe BeamOpServerWrapper()
        {
            // The proxy is created first because CreateServer needs it as its listener.
            // NewInstance gets this, which is how native callbacks reach the Callon methods below.
            pCallback = BeamOpServerProxy.NewInstance(this);
            pUnmanagedBOServer = NativeMethods.CreateServer(pCallback);
        }

        /* listener */
        /* handle connection */
        public int CallonServerHandleStreamStarted(uint clientID, uint streamID, _StreamType streamType)
        {
            // Maps the native stream type to ManagedStreamType. For example, eStreamType_In skips
            // this branch and matches the next one.
            if (streamType == _StreamType.eStreamType_Out)
            {
                return OnServerHandleStreamStarted(clientID, streamID, ManagedStreamType.eStreamType_Out);
            }
            else if (streamType == _StreamType.eStreamType_In)
            {
                return OnServerHandleStreamStarted(clientID, streamID, ManagedStreamType.eStreamType_In);
            }
            // Any stream type other than In or Out never reaches the subclass, and the native side
            // gets 0.
            return 0;
        }

        public int CallonServerHandleStreamPaused(uint clientID)
        {
            return OnServerHandleStreamPaused(clientID);
        }

        public int CallonServerHandleStreamResumed(uint clientID)
        {
            return OnServerHandleStreamResumed(clientID);
        }

        public int CallonServerHandleStreamStopped(uint clientID, uint streamID)
        {
            return OnServerHandleStreamStopped(clientID, streamID);
        }

        public int CallonServerHandleStreamClosed(uint clientID, uint streamID)
        {
            return OnServerHandleStreamClosed(clientID, streamID);
        }

        /// <summary>
        /// Same mapping as CallonServerHandleStreamStarted with the branches in the other order,
        /// which gives the same result. Unknown types also return 0 without calling the handler.
        /// </summary>
        public int CallonServerHandleStreamOpened(uint clientID, uint streamID, _StreamType streamType)
        {
            if (streamType == _StreamType.eStreamType_In)
            {
                return OnServerHandleStreamOpened(clientID, streamID, ManagedStreamType.eStreamType_In);
            }
            else if (streamType == _StreamType.eStreamType_Out)
            {
                return OnServerHandleStreamOpened(clientID, streamID, ManagedStreamType.eStreamType_Out);
            }
            return 0;
        }

        public int CallonServerHandleStreamMuted(uint clientID)
        {
            return OnServerHandleStreamMuted(clientID);
        }

        public int CallonServerHandleStreamUnmuted(uint clientID)
        {
            return OnServerHandleStreamUnmuted(clientID);
        }

        public void CallonServerHandleError(uint errorCode)
        {
            OnServerHandleError(errorCode);
        }

        /* handle connection */
        protected abstract int OnServerHandleConnectionConnected(string json);
        /// <summary>
        /// Connection handlers get their details as one JSON string instead of separate client and
        /// stream IDs.
        /// </summary>
        protected abstract int OnServerHandleConnectionLogin(string json);
        protected abstract int OnServerHandleConnectionDisconnected(string json);

        /* listener */
        protected abstract int OnServerHandleStreamStarted(uint clientID, uint streamID, ManagedStreamType streamType);
        protected abstract int OnServerHandleStreamPaused(uint clientID);
        protected abstract int OnServerHandleStreamResumed(uint clientID);
        protected abstract int OnServerHandleStreamStopped(uint clientID, uint streamID);
        protected abstract int OnServerHandleStreamClosed(uint clientID, uint streamID);
        protected abstract int OnServerHandleStreamOpened(uint clientID, uint streamID, ManagedStreamType streamType);
        protected abstract int OnServerHandleStreamMuted(uint clientID);
        protected abstract int OnServerHandleStreamUnmuted(uint clientID);
        protected abstract void OnServerHandleError(uint errorCode);
        protected abstract void OnServerHandleEncrypt(string text, int result);
        protected abstract void OnServerHandleDecrypt(string text, int result);

        /// <summary>
        /// With disposing set to false nothing is released, so native memory is freed only on the
        /// Dispose() path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so the garbage collector is told not to queue a finalizer
            // for this object.
            GC.SuppressFinalize(this);
        }
    }

    public abstract partial class BeamOpStreamWrapper : IDisposable
    {
        /// <summary>
        /// Public field that is not set by this class; whoever creates the wrapper is expected to
        /// fill it.
        /// </summary>
        public ManagedClientInfo ClientInfo;
        unsafe BOPStreamListener* pCallback;
        unsafe BOStream* pUnmanagedBOStream;

        /// <summary>
        /// As with the server, the proxy must exist before CreateStream, which takes it together
        /// with the client and stream IDs.
        /// </summary>
        public unsafe BeamOpStreamWrapper(UInt32 clientID, UInt32 streamID)
        {
            pCallback = BeamOpStreamProxy.NewInstance(this);
            pUnmanagedBOStream = NativeMethods.CreateStream(pCallback, clientID, streamID);
        }

        /// <summary>
        /// Frees the native stream before its listener proxy, so the listener still exists while
        /// the stream is torn down. Each pointer is set to null after its release.
        /// </summary>
        private void ReleaseResources()
        {
            unsafe
            {
                NativeMethods.ReleaseStream(pUnmanagedBOStream);
                pUnmanagedBOStream = null;
                BeamOpStreamProxy.Release(pCallback);
                pCallback = null;
            }
        }

        public void CallonStreamHandleVideoConfigChanged(_VideoCodec aCodec, int aWidth, int aHeight, int aRotation)
        {
            // The codec enum is cast to int, so handlers receive the raw codec number and not the
            // native enum type.
            OnStreamServiceHandleVideoConfigChanged((int)aCodec, aWidth, aHeight, aRotation);
        }

        public void CallonStreamHandleVideoSizeChanged(int aWidth, int aHeight, int aRotation)
        {
            OnStreamServiceHandleVideoSizeChanged(aWidth, aHeight, aRotation);
        }

        public void CallonStreamHandleVideoSizeChanged(int aWidth, int aHeight)
        {
            OnStreamServiceHandleVideoSizeChanged(aWidth, aHeight);
        }

        public unsafe void CallonStreamHandleVideoData(UInt64 aTimestamp, Boolean aKeyFrame, byte* aData, int aDataSize)
        {
            // A null data pointer drops the frame and no handler is called. A non-null pointer is
            // passed on as an IntPtr without any copy, so the handler reads native memory
            // directly.
            if (aData != null)
            {
                OnStreamServiceHandleVideoDataPtr(aTimestamp, aKeyFrame, (IntPtr)aData, aDataSize);
            }
        }

        public void CallonStreamHandleVideoDataEnded()
        {
            OnStreamServiceHandleVideoDataEnded();
        }

        public void CallonStreamHandleVideoDataTimeout()
        {
            OnStreamServiceHandleVideoDataTimeout();
        }

        public void CallonStreamHandleVideoDataError(int aErrorCode)
        {
            OnStreamServiceHandleVideoDataError(aErrorCode);
        }

        public unsafe void CallonStreamHandleAudioData(UInt64 aTimestamp, byte* aData, int aDataSize)
        {
            // Unlike video, audio is copied into a new managed array of aDataSize bytes. For
            // example, 960 bytes give a 960-element array that is filled by Marshal.Copy. There is
            // no null check here, so aData must point to at least aDataSize readable bytes, and a
            // negative size makes the array allocation throw.
            byte[] tmpBuffer = new byte[aDataSize];
            Marshal.Copy((IntPtr)aData, tmpBuffer, 0, tmpBuffer.GetLength(0));
            OnStreamServiceHandleAudioData(aTimestamp, tmpBuffer, aDataSize);
        }

        public void CallonStreamHandleAudioDataEnded()
        {
            OnStreamServiceHandleAudioDataEnded();
        }

        public void CallonStreamHandleAudioDataTimeout()
        {
            OnStreamServiceHandleAudioDataTimeout();
        }

        public void CallonStreamHandleAudioDataError(int aErrorCode)
        {
            OnStreamServiceHandleAudioDataError(aErrorCode);
        }

        public void CallonStreamHandleVideoInfo(UInt32 aNumOfReceived, UInt32 aNumOfDecode, UInt32 aSize)
        {
            // Statistics are forwarded unchanged to the handlers whose names end in Infor.
            OnStreamServiceHandleVideoInfor(aNumOfReceived, aNumOfDecode, aSize);
        }

        public void CallonStreamHandleAudioInfo(UInt32 aNumOfReceived, UInt32 aSize)
        {
            OnStreamServiceHandleAudioInfor(aNumOfReceived, aSize);
        }

        protected abstract void OnStreamServiceHandleVideoConfigChanged(int aCodec, int aWidth, int aHeight, int aRotation);
        protected abstract void OnStreamServiceHandleVideoSizeChanged(int aWidth, int aHeight, int aRotation);
        protected abstract void OnStreamServiceHandleVideoSizeChanged(int aWidth, int aHeight);
        protected abstract void OnStreamServiceHandleVideoData(UInt64 aTimestamp, Boolean aKeyFrame, byte[] aData, int aDataSize);
        protected abstract void OnStreamServiceHandleVideoDataPtr(UInt64 aTimestamp, Boolean aKeyFrame, IntPtr pDst, int aDataSize);
        protected abstract void OnStreamServiceHandleVideoDataEnded();
        protected abstract void OnStreamServiceHandleVideoDataTimeout();
        protected abstract void OnStreamServiceHandleVideoDataError(int aErrorCode);

        protected abstract void OnStreamServiceHandleAudioData(UInt64 aTimestamp, byte[] aData, int aDataSize);
        protected abstract void OnStreamServiceHandleAudioDataEnded();
        protected abstract void OnStreamServiceHandleAudioDataTimeout();
        protected abstract void OnStreamServiceHandleAudioDataError(int aErrorCode);

        protected abstract void OnStreamServiceHandleVideoInfor(UInt32 aNumOfReceived, UInt32 aNumOfDecode, UInt32 aSize);
        protected abstract void OnStreamServiceHandleAudioInfor(UInt32 aNumOfReceived, UInt32 aSize);

        
        protected abstract void OnStreamServiceHandleHIDMouseEvent(ManagedMouseEvent mouseEvent);

        /// <summary>
        /// Same pattern as the server wrapper: native resources are released only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
