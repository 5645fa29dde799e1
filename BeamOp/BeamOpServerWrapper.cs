/*
 * Is part of the server wrapper. It holds the Callon entries that the listener proxy calls, each
 * passing its arguments to the matching On handler that a subclass overrides. It also holds the
 * outgoing calls, which hand the native server pointer and their arguments to NativeMethods. Every
 * outgoing call reads pUnmanagedBOServer at the time of the call. Once ReleaseResources has set it
 * to null, they pass null.
 */
using System;
using static BOP;

namespace BeamOp
{
    public abstract partial class BeamOpServerWrapper
    {
        /// <summary>
        /// Releases the native server, then the listener that it called; a second call finds both
        /// gone and does nothing.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            // The server is released before its listener, and each pointer is cleared right after
            // it is freed.
            NativeMethods.ReleaseServer(pUnmanagedBOServer);
            pUnmanagedBOServer = null;
            // Release frees the GCHandle to the proxy and the native listener struct; it returns
            // at once for null.
            BeamOpServerProxy.Release(pCallback);
            pCallback = null;
        }

        /* listener */
        /* handle connection */
        public int CallonServerHandleConnectionConnected(string json)
        {
            // The subclass's result is returned to the proxy, which hands it back to the SDK.
            return OnServerHandleConnectionConnected(json);
        }

        public int CallonServerHandleConnectionLogin(string json)
        {
            return OnServerHandleConnectionLogin(json);
        }

        public int CallonServerHandleConnectionDisconnected(string json)
        {
            return OnServerHandleConnectionDisconnected(json);
        }

        public void CallonServerHandleEncrypt(string text, int result)
        {
            // Encrypt and decrypt results return nothing to the SDK; the text and result code go
            // straight to the subclass.
            OnServerHandleEncrypt(text, result);
        }

        public void CallonServerHandleDecrypt(string text, int result)
        {
            OnServerHandleDecrypt(text, result);
        }

        /* calls into the SDK: each one is answered through the listener */
        public unsafe void StartStream(UInt32 clientID)
        {
            NativeMethods.StartStream(pUnmanagedBOServer, clientID);
        }

        public unsafe void StopStream(UInt32 clientID)
        {
            NativeMethods.StopStream(pUnmanagedBOServer, clientID);
        }

        public unsafe void MuteStream(UInt32 clientID)
        {
            NativeMethods.MuteStream(pUnmanagedBOServer, clientID);
        }

        public unsafe void UnmuteStream(UInt32 clientID)
        {
            NativeMethods.UnmuteStream(pUnmanagedBOServer, clientID);
        }

        public unsafe void Disconnect(UInt32 clientID)
        {
            NativeMethods.Disconnect(pUnmanagedBOServer, clientID);
        }

        public unsafe void SetLoginCode(UInt32 clientID, string loginCode)
        {
            // The view model's SendLoginCode calls this with the code the user typed in the login
            // dialog.
            NativeMethods.SetLoginCode(pUnmanagedBOServer, clientID, loginCode);
        }

        public unsafe void Encrypt(string text)
        {
            NativeMethods.Encrypt(pUnmanagedBOServer, text);
        }

        public unsafe void Decrypt(string text)
        {
            NativeMethods.Decrypt(pUnmanagedBOServer, text);
        }
    }
}
