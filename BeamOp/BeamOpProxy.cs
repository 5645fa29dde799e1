/*
 * Connects the native SDK's listener callbacks to the managed server and stream wrappers.
 * NewInstance allocates a zeroed native listener struct and stores in it a GCHandle to a new
 * proxy. The handle keeps the proxy alive while only native memory refers to it. Release frees
 * that handle and then the struct. The server proxy passes each callback's arguments to the
 * wrapper's Callon entry and returns the wrapper's int result to the SDK unchanged. The server
 * wrapper releases the native server before it calls Release on its listener.
 */
using System;
using System.Runtime.InteropServices;
using static BOP;

namespace BeamOp
{
    /// <summary>
    /// The server's listener: the SDK holds it through a GCHandle in BOPServerListener, and each
    /// callback goes to the wrapper's matching Callon entry.
    /// </summary>
    public class BeamOpServerProxy : IBOPServerListener
    {
        /// <summary>
        /// The wrapper that every callback is forwarded to; it is fixed at construction.
        /// </summary>
        private readonly BeamOpServerWrapper wrapper;

        private BeamOpServerProxy(BeamOpServerWrapper wrapper)
        {
            this.wrapper = wrapper;
        }

        public static unsafe BOPServerListener* NewInstance(BeamOpServerWrapper wrapper)
        {
            // Zeroed memory means every field other than Listener starts as zero or null.
            var listener = (BOPServerListener*)NativeMemory.AllocZeroed((nuint)sizeof(BOPServerListener));
            // GCHandle.Alloc roots the proxy so the garbage collector keeps it alive. ToIntPtr
            // turns the handle into the integer that the native struct can hold.
            listener->Listener = GCHandle.ToIntPtr(GCHandle.Alloc(new BeamOpServerProxy(wrapper)));
            return listener;
        }

        public static unsafe void Release(BOPServerListener* listener)
        {
            // A null pointer returns at once, so releasing after the pointer was cleared does
            // nothing.
            if (listener == null) return;
            // The handle is read and freed while the struct that holds it is still valid, and only
            // then is the struct freed; after this the proxy can be collected.
            GCHandle.FromIntPtr(listener->Listener).Free();
            NativeMemory.Free(listener);
        }

        /// <summary>
        /// The int result comes from the wrapper's handler and goes back to the SDK as is.
        /// </summary>
        public int OnStreamStarted(uint clientID, uint streamID, _StreamType type)
        {
            return wrapper.CallonServerHandleStreamStarted(clientID, streamID, type);
        }

        public int OnStreamStopped(uint clientID, uint streamID)
        {
            return wrapper.CallonServerHandleStreamStopped(clientID, streamID);
        }

        public int OnStreamMuted(uint clientID)
        {
            return wrapper.CallonServerHandleStreamMuted(clientID);
        }

        public int OnStreamUnmuted(uint clientID)
        {
            return wrapper.CallonServerHandleStreamUnmuted(clientID);
        }

        public int OnConnectionDisconnected(string json)
        {
            return wrapper.CallonServerHandleConnectionDisconnected(json);
        }

        public void OnEncrypt(string text, int result)
        {
            wrapper.CallonServerHandleEncrypt(text, result);
        }

        public void OnDecrypt(string text, int result)
        {
            wrapper.CallonServerHandleDecrypt(text, result);
        }
    }

    /// <summary>
    /// A stream's listener, held by the SDK as the server's is.
    /// </summary>
    public class BeamOpStreamProxy : IBOPStreamListener
    {
        private readonly BeamOpStreamWrapper wrapper;

        private BeamOpStreamProxy(BeamOpStreamWrapper wrapper)
        {
            this.wrapper = wrapper;
        }

        public static unsafe BOPStreamListener* NewInstance(BeamOpStreamWrapper wrapper)
        {
            var listener = (BOPStreamListener*)NativeMemory.AllocZeroed((nuint)sizeof(BOPStreamListener));
            listener->Listener = GCHandle.ToIntPtr(GCHandle.Alloc(new BeamOpStreamProxy(wrapper)));
            return listener;
        }

        public static unsafe void Release(BOPStreamListener* listener)
        {
            if (listener == null) return;
            GCHandle.FromIntPtr(listener->Listener).Free();
            NativeMemory.Free(listener);
        }
    }
}
