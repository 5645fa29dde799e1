/*
 * Drives MainWindowViewModel end to end. The Callon entries of its Server play the SDK's side and
 * raise connections, logins, stream opens and frames. Commands on UserListControlViewModel entries
 * go out through NativeMethods, and the callbacks come back into the view model. Encryption
 * travels over MvvmLight's default Messenger as NotificationMessage values. xUnit builds a new
 * instance for each test and calls Dispose afterwards, so each test gets a fresh view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Windows_Receiver_Test.Model;
using Windows_Receiver_Test.ViewModel;
using Xunit;
using static BOP;
using NotificationMessage = Windows_Receiver_Test.Model.NotificationMessage;

namespace WindowsReceiverTest.Tests
{
    /// <summary>
    /// The main view model with the real server, the SDK's side entered through the wrapper's
    /// Callon entries.
    /// </summary>
    public class MainWindowViewModelTests : IDisposable
    {
        readonly MainWindowViewModel vm = new MainWindowViewModel();

        public void Dispose()
        {
            vm.Dispose();
        }

        UserListControlViewModel Connect(uint clientID, string name)
        {
            // The JSON has the fields of a sender's connection message. Single throws unless
            // exactly one entry carries the ID.
            vm.Server.CallonServerHandleConnectionConnected("{\"ClientID\":" + clientID + ",\"DeviceName\":\"" + name + "\",\"IpAddress\":\"127.0.0.1\",\"Port\":7236,\"MacAddress\":\"001122334455\"}");
            return vm.UserList.Single(user => user.ClientID == clientID);
        }

        BeamOpStream Open(uint clientID, uint streamID)
        {
            BeamOpStream opened = null;
            // The handler is attached before the callback so that it catches the stream the view
            // model creates. If StreamOpened isn't raised, null comes back.
            vm.StreamOpened += (id, stream) => opened = stream;
            vm.Server.CallonServerHandleStreamOpened(clientID, streamID, _StreamType.eStreamType_In);
            return opened;
        }

        static void Send(object content, string msgName)
        {
            // The model is disposed right after Send. MvvmLight's Send delivers synchronously, so
            // recipients have read the content by then.
            using (var model = new NotificationModel(content))
            {
                Messenger.Default.Send(new NotificationMessage { MsgName = msgName, MsgContent = model.Pointer });
            }
        }

        [Fact]
        public void ConnectionAddsAListEntryWithTheSendersNameAndAddress()
        {
            var user = Connect(3, "Pad");

            // DeviceName and IpAddress from the connection JSON become the entry's DeviceName and
            // IP, and the entry starts out connected.
            Assert.Equal(("Pad", "127.0.0.1", true), (user.DeviceName, user.IP, user.IsConnected));
        }

        [Fact]
        public void LoginRequestAsksForThatSendersCode()
        {
            (uint, string) asked = default;
            vm.LoginRequested += (clientID, name) => asked = (clientID, name);

            // A login message raises LoginRequested with the sender's ID and name from its JSON.
            vm.Server.CallonServerHandleConnectionLogin("{\"ClientID\":6,\"DeviceName\":\"Phone\"}");

            Assert.Equal((6u, "Phone"), asked);
        }

        [Fact]
        public unsafe void StreamOpenedAndAFrameReachTheStreamsNotifier()
        {
            Connect(4, "Laptop");
            var stream = Open(4, 9);
            byte* frame = stackalloc byte[12];

            // The 2x2 config sets the stream's video size before the frame arrives.
            stream.CallonStreamHandleVideoConfigChanged(_VideoCodec.eVideoCodec_H264, 2, 2, 0);
            stream.CallonStreamHandleVideoData(5, true, frame, 12);

            var property = stream.NotifyBeamOpStreamPropertyChange;
            Assert.Equal(("Laptop", "127.0.0.1", 7236u), (stream.ClientInfo.Name, stream.ClientInfo.IP, stream.ClientInfo.port));
            Assert.Equal((2, 2), (stream.mVideoWidth, stream.mVideoHeight));
            // The notifier names the pointer handler and carries the client ID, the unchanged
            // frame address, the size and the key-frame flag.
            Assert.Equal(("OnStreamServiceHandleVideoDataPtr", 4u, (nint)frame, 12, true), (property.PropertyName, property.ClientID, property.RvBufferPtr, property.DataSize, property.IsKeyFrame));
        }

        [Fact]
        public void StopAndMuteCommandsComeBackOnTheEntryAndTheStream()
        {
            var user = Connect(5, "Tablet");
            var stream = Open(5, 11);

            // StopCommand toggles. The stream isn't started yet, so this call starts it, and
            // NativeMethods reports stream 11, which opening the stream put in the table for
            // client 5.
            user.StopCommand.Execute(null);
            Assert.True(user.IsStarted);
            Assert.Equal(("OnServerHandleStreamStarted", 11u), (stream.NotifyBeamOpStreamPropertyChange.PropertyName, stream.NotifyBeamOpStreamPropertyChange.StreamID));
            // Executing it again while started stops the stream.
            user.StopCommand.Execute(null);
            Assert.False(user.IsStarted);

            // MuteCommand toggles the same way, and the muted callback also reaches the stream's
            // notifier.
            user.MuteCommand.Execute(null);
            Assert.True(user.IsMuted);
            Assert.Equal("OnServerHandleStreamMuted", stream.NotifyBeamOpStreamPropertyChange.PropertyName);
            user.MuteCommand.Execute(null);
            Assert.False(user.IsMuted);
        }

        [Fact]
        public void FullScreenCommandClearsTheOtherEntries()
        {
            var first = Connect(1, "One");
            var second = Connect(2, "Two");
            first.FullScreenCommand.Execute(null);

            // Only one entry can be full screen, so the second taking over clears the first.
            second.FullScreenCommand.Execute(null);

            Assert.Equal((false, true, 2u), (first.IsFullScreen, second.IsFullScreen, vm.FullScreenClientID));
            // Executing it again on the full-screen entry clears FullScreenClientID.
            second.FullScreenCommand.Execute(null);
            Assert.Null(vm.FullScreenClientID);
        }

        [Fact]
        public void CloseCommandRemovesTheEntry()
        {
            var user = Connect(7, "Gone");
            uint removed = 0;
            vm.ClientRemoved += clientID => removed = clientID;

            // Closing removes the entry and raises ClientRemoved with its client ID.
            user.CloseCommand.Execute(null);

            Assert.DoesNotContain(user, vm.UserList);
            Assert.Equal(7u, removed);
        }

        [Fact]
        public void DecryptAndEncryptComeBackAsKeyRegistMessages()
        {
            var replies = new List<(string, string)>();
            // Only messages whose name starts with KeyRegist are kept, so the Callon messages this
            // test sends are skipped. Each reply's content is read as a GCHandle to its text.
            Messenger.Default.Register<NotificationMessage>(this, message =>
            {
                if (message.MsgName.StartsWith("KeyRegist"))
                    replies.Add((message.MsgName, ((GCHandle)message.MsgContent).Target as string));
            }, keepTargetAlive: true);

            Send("AG{\"data\":\"k\"}", "CallonEncrypt");
            // The encrypted reply is already in the list because delivery is synchronous.
            Send(replies[0].Item2, "CallonDecrypt");

            Assert.Equal("KeyRegistEncrypt", replies[0].Item1);
            Assert.Equal(("KeyRegistDecrypt", "AG{\"data\":\"k\"}"), replies[1]);
        }
    }

    public class CounterTests
    {
        [Fact]
        public void CountersCountEveryIncrementMadeInParallel()
        {
            var counter = new CCounter();
            var counterLock = new CCounterLock();

            // Parallel.For spreads the 20000 increments over thread-pool threads. The test expects
            // both counters to lose none of them.
            Parallel.For(0, 20000, i =>
            {
                counter.SetCaptureCounter();
                counterLock.SetCaptureCounter();
            });

            Assert.Equal((20000, 20000), (counter.GetCaptureCounter(), counterLock.GetCaptureCounter()));
        }
    }
}
