/*
 * Tests the server and stream wrappers by subclassing them with recorders that log each handler
 * call. The tests drive them either through their Callon entries, as the SDK would, or through
 * their outgoing calls, which NativeMethods answers synchronously through the listener. They check
 * how native enums, pointers and buffers become managed handler arguments, that handler results
 * come back unchanged, and what disposal does. Parallel runs are turned off for the assembly
 * because NativeMethods keeps one static stream table that every server and stream shares.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BeamOp;
using Xunit;
using static BOP;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsReceiverTest.Tests
{
    /// <summary>
    /// Records each handler call as its name and arguments; every handler returns Result.
    /// </summary>
    class RecordingServer : BeamOpServerWrapper
    {
        /// <summary>
        /// Each entry is the handler's name followed by its arguments in order, so a test can
        /// compare whole calls with Assert.Equal over object arrays.
        /// </summary>
        public readonly List<object[]> Calls = new List<object[]>();
        /// <summary>
        /// The default of 7 is non-zero, so a handler's result can be told apart from the 0 that a
        /// dropped call returns.
        /// </summary>
        public int Result = 7;

        /// <summary>
        /// params boxes each argument with its own type, so uint IDs compare equal only to uint
        /// literals such as 1u in the assertions.
        /// </summary>
        int Record(params object[] call)
        {
            Calls.Add(call);
            return Result;
        }

        protected override int OnServerHandleConnectionConnected(string json) => Record("Connected", json);
        protected override int OnServerHandleConnectionLogin(string json) => Record("Login", json);
        protected override int OnServerHandleConnectionDisconnected(string json) => Record("Disconnected", json);
        protected override int OnServerHandleStreamStarted(uint clientID, uint streamID, ManagedStreamType streamType) => Record("Started", clientID, streamID, streamType);
        protected override int OnServerHandleStreamPaused(uint clientID) => Record("Paused", clientID);
        protected override int OnServerHandleStreamResumed(uint clientID) => Record("Resumed", clientID);
        protected override int OnServerHandleStreamStopped(uint clientID, uint streamID) => Record("Stopped", clientID, streamID);
        protected override int OnServerHandleStreamClosed(uint clientID, uint streamID) => Record("Closed", clientID, streamID);
        protected override int OnServerHandleStreamOpened(uint clientID, uint streamID, ManagedStreamType streamType) => Record("Opened", clientID, streamID, streamType);
        protected override int OnServerHandleStreamMuted(uint clientID) => Record("Muted", clientID);
        protected override int OnServerHandleStreamUnmuted(uint clientID) => Record("Unmuted", clientID);
        /// <summary>
        /// The void handlers call Record only for the log and throw away its result.
        /// </summary>
        protected override void OnServerHandleError(uint errorCode) => Record("Error", errorCode);
        protected override void OnServerHandleEncrypt(string text, int result) => Record("Encrypt", text, result);
        protected override void OnServerHandleDecrypt(string text, int result) => Record("Decrypt", text, result);
    }

    class RecordingStream : BeamOpStreamWrapper
    {
        public readonly List<object[]> Calls = new List<object[]>();

        /// <summary>
        /// DisposingAStreamReleasesItInTheSdk expects this to enter stream 2 for client 1 in
        /// NativeMethods' shared stream table.
        /// </summary>
        public RecordingStream() : base(1, 2) { }

        protected override void OnStreamServiceHandleVideoConfigChanged(int aCodec, int aWidth, int aHeight, int aRotation) => Calls.Add(new object[] { "Config", aCodec, aWidth, aHeight, aRotation });
        protected override void OnStreamServiceHandleVideoSizeChanged(int aWidth, int aHeight, int aRotation) => Calls.Add(new object[] { "Size", aWidth, aHeight, aRotation });
        /// <summary>
        /// Both size overloads record "Size", so only the argument count shows which one ran.
        /// </summary>
        protected override void OnStreamServiceHandleVideoSizeChanged(int aWidth, int aHeight) => Calls.Add(new object[] { "Size", aWidth, aHeight });
        protected override void OnStreamServiceHandleVideoData(ulong aTimestamp, bool aKeyFrame, byte[] aData, int aDataSize) => Calls.Add(new object[] { "Video", aData });
        /// <summary>
        /// The pointer overload records every argument, so tests can check that the pointer itself
        /// was handed on and that no buffer was made.
        /// </summary>
        protected override void OnStreamServiceHandleVideoDataPtr(ulong aTimestamp, bool aKeyFrame, IntPtr pDst, int aDataSize) => Calls.Add(new object[] { "VideoPtr", aTimestamp, aKeyFrame, pDst, aDataSize });
        protected override void OnStreamServiceHandleVideoDataEnded() => Calls.Add(new object[] { "VideoEnded" });
        protected override void OnStreamServiceHandleVideoDataTimeout() => Calls.Add(new object[] { "VideoTimeout" });
        protected override void OnStreamServiceHandleVideoDataError(int aErrorCode) => Calls.Add(new object[] { "VideoError", aErrorCode });
        protected override void OnStreamServiceHandleAudioData(ulong aTimestamp, byte[] aData, int aDataSize) => Calls.Add(new object[] { "Audio", aTimestamp, aData, aDataSize });
        protected override void OnStreamServiceHandleAudioDataEnded() => Calls.Add(new object[] { "AudioEnded" });
        protected override void OnStreamServiceHandleAudioDataTimeout() => Calls.Add(new object[] { "AudioTimeout" });
        protected override void OnStreamServiceHandleAudioDataError(int aErrorCode) => Calls.Add(new object[] { "AudioError", aErrorCode });
        protected override void OnStreamServiceHandleVideoInfor(uint aNumOfReceived, uint aNumOfDecode, uint aSize) => Calls.Add(new object[] { "VideoInfo", aNumOfReceived, aNumOfDecode, aSize });
        protected override void OnStreamServiceHandleAudioInfor(uint aNumOfReceived, uint aSize) => Calls.Add(new object[] { "AudioInfo", aNumOfReceived, aSize });
        protected override void OnStreamServiceHandleHIDMouseEvent(ManagedMouseEvent mouseEvent) => Calls.Add(new object[] { "Mouse", mouseEvent });
    }

    public class BeamOpServerWrapperTests
    {
        [Fact]
        public void StartedAndOpenedMapInAndOutAndDropUnknownTypes()
        {
            using var server = new RecordingServer();

            server.CallonServerHandleStreamStarted(1, 2, _StreamType.eStreamType_In);
            server.CallonServerHandleStreamStarted(1, 2, _StreamType.eStreamType_Out);
            server.CallonServerHandleStreamOpened(3, 4, _StreamType.eStreamType_In);
            server.CallonServerHandleStreamOpened(3, 4, _StreamType.eStreamType_Out);
            // The out-of-range value 9 maps to no ManagedStreamType, so the entry returns 0
            // without calling a handler, and Calls keeps only the four valid calls.
            Assert.Equal(0, server.CallonServerHandleStreamStarted(1, 2, (_StreamType)9));
            Assert.Equal(0, server.CallonServerHandleStreamOpened(1, 2, (_StreamType)9));

            Assert.Equal(new[]
            {
                new object[] { "Started", 1u, 2u, ManagedStreamType.eStreamType_In },
                new object[] { "Started", 1u, 2u, ManagedStreamType.eStreamType_Out },
                new object[] { "Opened", 3u, 4u, ManagedStreamType.eStreamType_In },
                new object[] { "Opened", 3u, 4u, ManagedStreamType.eStreamType_Out },
            }, server.Calls);
        }

        [Fact]
        public void HandlersIntComesBackUnchanged()
        {
            using var server = new RecordingServer { Result = -42 };

            // The handler's -42 comes back through the entry unchanged, negative sign included.
            Assert.Equal(-42, server.CallonServerHandleStreamPaused(5));
            Assert.Equal(-42, server.CallonServerHandleConnectionLogin("{}"));
            // Calls[0] is the paused call, because the login call was made after it.
            Assert.Equal(new object[] { "Paused", 5u }, server.Calls[0]);
        }

        [Fact]
        public void StopMuteAndDisconnectComeBackThroughTheSdk()
        {
            using var server = new RecordingServer();

            // Client 8 has no entry in the stream table, so StreamOf gives 0 and the stop reports
            // stream 0. Stopping before any start is accepted, because Client creates the client
            // state on first use.
            server.StopStream(8);
            server.MuteStream(8);
            server.UnmuteStream(8);
            // NativeMethods.StartStream always reports the In type, whatever the stream.
            server.StartStream(8);
            // Disconnect drops client 8's state and reports the JSON text {"ClientID":8} to the
            // handler.
            server.Disconnect(8);

            // The calls come back in the order they were made because each NativeMethods call
            // raises its callback before it returns.
            Assert.Equal(new[]
            {
                new object[] { "Stopped", 8u, 0u },
                new object[] { "Muted", 8u },
                new object[] { "Unmuted", 8u },
                new object[] { "Started", 8u, 0u, ManagedStreamType.eStreamType_In },
                new object[] { "Disconnected", "{\"ClientID\":8}" },
            }, server.Calls);
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            using var server = new RecordingServer();

            // OnEncrypt is raised at once and recorded as {"Encrypt", text, 0}, so index 1 of the
            // first call holds the Base64 of the text's UTF-8 bytes.
            server.Encrypt("AG{\"data\":\"k\"}");
            var encrypted = (string)server.Calls[0][1];
            server.Decrypt(encrypted);

            // Checks that the transform changed the text, so the round trip shows more than an
            // echo.
            Assert.NotEqual("AG{\"data\":\"k\"}", encrypted);
            Assert.Equal(new object[] { "Decrypt", "AG{\"data\":\"k\"}", 0 }, server.Calls[1]);
        }

        [Fact]
        public void DecryptingAForeignTextReportsTheFailure()
        {
            using var server = new RecordingServer();

            // '!' is not a Base64 character, so FromBase64String throws FormatException and
            // Decrypt reports an empty text with -1.
            server.Decrypt("not a key!");

            Assert.Equal(new object[] { "Decrypt", "", -1 }, server.Calls[0]);
        }

        [Fact]
        public void CallsAfterDisposeReachNothing()
        {
            var server = new RecordingServer();
            // The test expects that calls after Dispose raise no handler and that a second Dispose
            // is harmless. NativeMethods returns early when it is given a null server.
            server.Dispose();

            server.StopStream(1);
            server.Dispose();

            Assert.Empty(server.Calls);
        }
    }

    public unsafe class BeamOpStreamWrapperTests
    {
        [Fact]
        public void DisposingAStreamReleasesItInTheSdk()
        {
            using var server = new RecordingServer();
            // Creating the stream puts stream 2 for client 1 into the table, so the first start
            // reports stream 2.
            var stream = new RecordingStream();

            server.StartStream(1);
            // ReleaseStream removes the entry only when its stream ID still matches, which holds
            // here, so the second start reports 0.
            stream.Dispose();
            server.StartStream(1);

            Assert.Equal(2u, server.Calls[0][2]);
            Assert.Equal(0u, server.Calls[1][2]);
        }

        [Fact]
        public void NullVideoFrameIsDroppedAndAPointerHandedOn()
        {
            using var stream = new RecordingStream();
            byte* frame = stackalloc byte[4];

            // A null frame pointer is expected to be dropped with no handler call.
            stream.CallonStreamHandleVideoData(10, true, null, 4);
            stream.CallonStreamHandleVideoData(11, true, frame, 4);

            // Only the pointer overload runs for the valid frame, and the array overload doesn't
            // run. The recorded IntPtr must equal the stack address, so the frame is handed on
            // without a copy.
            Assert.Equal(new[] { new object[] { "VideoPtr", 11ul, true, (IntPtr)frame, 4 } }, stream.Calls);
        }

        [Fact]
        public void AudioIsCopiedIntoAnArrayOfExactlyItsSize()
        {
            using var stream = new RecordingStream();
            byte* audio = stackalloc byte[] { 1, 2, 3, 4, 5 };

            // Only aDataSize bytes, here 3 of the 5, are expected in the handler's array.
            stream.CallonStreamHandleAudioData(9, audio, 3);
            // The source is changed after the call, yet the recorded array still starts with 1, so
            // the bytes were copied rather than read through the pointer later.
            audio[0] = 99;

            Assert.Equal(new object[] { "Audio", 9ul, new byte[] { 1, 2, 3 }, 3 }, stream.Calls[0]);
        }

        [Fact]
        public void VideoAndAudioInfoMapInOrder()
        {
            using var stream = new RecordingStream();

            // The Info entries reach the Infor handlers with their arguments in the same order.
            stream.CallonStreamHandleVideoInfo(1, 2, 3);
            stream.CallonStreamHandleAudioInfo(4, 5);

            Assert.Equal(new[]
            {
                new object[] { "VideoInfo", 1u, 2u, 3u },
                new object[] { "AudioInfo", 4u, 5u },
            }, stream.Calls);
        }

        [Fact]
        public void HidMouseEntryHandsItsEventOn()
        {
            using var stream = new RecordingStream();
            byte* cursor = stackalloc byte[16];

            // The arguments are x, y, cursor width, cursor height, the cursor data pointer and its
            // size. The test expects each one in the matching ManagedMouseEvent field, with the
            // pointer passed on unchanged.
            stream.CallonStreamHandleHIDMouseEvent(0.25f, 0.5f, 2, 2, cursor, 16);

            var mouse = (ManagedMouseEvent)stream.Calls[0][1];
            Assert.Equal((0.25f, 0.5f, 2, 2, 16, (IntPtr)cursor), (mouse.x, mouse.y, mouse.Cursor_width, mouse.Cursor_height, mouse.Cursor_dataSize, mouse.CursorPtr));
        }
    }
}
