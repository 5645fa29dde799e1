using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using BeamOp;
using GalaSoft.MvvmLight.Messaging;
using Windows_Receiver_Test.Model;
using static Windows_Receiver_Test.Model.NotificationMessage;
using NotificationMessage = Windows_Receiver_Test.Model.NotificationMessage;

namespace Windows_Receiver_Test.ViewModel
{
    /// <summary>
    /// Joins the server to the main window: it keeps the list of connected senders and a stream
    /// for each opened one, hands the server's events to them, and carries out the messages that
    /// the list entries, the tiles and the dialogs send. The window makes the tiles and the
    /// dialogs from its events.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase, IDisposable
    {
        CLogger CLogger = new CLogger();

        public BeamOpServer Server { get; }

        public ObservableCollection<UserListControlViewModel> UserList { get; } = new ObservableCollection<UserListControlViewModel>();

        private readonly Dictionary<uint, ManagedClientInfo> _clients = new Dictionary<uint, ManagedClientInfo>();
        private readonly Dictionary<uint, BeamOpStream> _streams = new Dictionary<uint, BeamOpStream>();

        /// <summary>
        /// A sender asks for its login code: the client and its name. The code goes back through
        /// SendLoginCode.
        /// </summary>
        public event Action<uint, string> LoginRequested;

        /// <summary>
        /// A stream was opened for a client: the window shows it in a new tile.
        /// </summary>
        public event Action<uint, BeamOpStream> StreamOpened;

        /// <summary>
        /// A sender has gone: the window cleans up its tile.
        /// </summary>
        public event Action<uint> ClientRemoved;

        private uint? _FullScreenClientID;
        /// <summary>
        /// The client whose tile is shown alone, or null while all tiles are shown.
        /// </summary>
        public uint? FullScreenClientID
        {
            get { return _FullScreenClientID; }
            set
            {
                _FullScreenClientID = value;
                OnPropertyChanged("FullScreenClientID");
            }
        }

        public MainWindowViewModel()
        {
            Server = new BeamOpServer();
            Server.PropertyChanged += OnServerPropertyChanged;
            Messenger.Default.Register<NotificationMessage>(this, HandleMessage);
        }

        public void SendLoginCode(uint clientID, string loginCode)
        {
            Server.SetLoginCode(clientID, loginCode);
        }

        private UserListControlViewModel FindUser(uint clientID)
        {
            return UserList.FirstOrDefault(user => user.ClientID == clientID);
        }

        /// <summary>
        /// Hands a server event for a client to that client's stream, and so to its tile.
        /// </summary>
        private void ForwardToStream(BeamOpProperty property)
        {
            if (_streams.TryGetValue(property.ClientID, out var stream))
            {
                stream.NotifyBeamOpStreamPropertyChange = new BeamOpStreamProperty
                {
                    PropertyName = property.PropertyName,
                    ClientID = property.ClientID,
                    StreamID = property.StreamID
                };
            }
        }

        private void OnServerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var property = Server.NotifyBeamOpPropertyChange;
            var user = FindUser(property.ClientID);
            switch (property.PropertyName)
            {
                case "OnServerHandleConnectionConnected":
                    _clients[property.ClientID] = new ManagedClientInfo { Name = property.DeviceName, IP = property.IpAddress, port = property.Port };
                    UserList.Add(new UserListControlViewModel(property.DeviceName)
                    {
                        ClientID = property.ClientID,
                        IP = property.IpAddress,
                        IsConnected = true
                    });
                    break;
                case "OnServerHandleConnectionLogin":
                    LoginRequested?.Invoke(property.ClientID, property.DeviceName);
                    break;
                case "OnServerHandleConnectionDisconnected":
                    ForwardToStream(property);
                    if (user != null) UserList.Remove(user);
                    _clients.Remove(property.ClientID);
                    _streams.Remove(property.ClientID);
                    if (FullScreenClientID == property.ClientID) FullScreenClientID = null;
                    ClientRemoved?.Invoke(property.ClientID);
                    break;
                case "OnServerHandleStreamOpened":
                    var stream = new BeamOpStream(property.ClientID, property.StreamID);
                    stream.ClientInfo = _clients.GetValueOrDefault(property.ClientID);
                    _streams[property.ClientID] = stream;
                    StreamOpened?.Invoke(property.ClientID, stream);
                    break;
                case "OnServerHandleStreamStarted":
                case "OnServerHandleStreamStopped":
                    ForwardToStream(property);
                    if (user != null) user.IsStarted = property.PropertyName == "OnServerHandleStreamStarted";
                    break;
                case "OnServerHandleStreamMuted":
                case "OnServerHandleStreamUnmuted":
                    ForwardToStream(property);
                    if (user != null) user.IsMuted = property.PropertyName == "OnServerHandleStreamMuted";
                    break;
                case "OnServerHandleDecrypt":
                    SendNotificationMessage(property.PropertyValueString, "KeyRegistDecrypt", eMsgType.eString);
                    break;
                case "OnServerHandleEncrypt":
                    SendNotificationMessage(property.PropertyValueString, "KeyRegistEncrypt", eMsgType.eString);
                    break;
                default:
                    CLogger.LogConsole(nameof(MainWindowViewModel), nameof(OnServerPropertyChanged), string.Format("{0}({1})", property.PropertyName, property.ClientID));
                    break;
            }
        }

        private void HandleMessage(NotificationMessage msgobj)
        {
            var content = ((GCHandle)msgobj.MsgContent).Target;
            switch (msgobj.MsgName)
            {
                case "StopCommand":
                    {
                        // true asks for the stream to start, false for it to stop.
                        var item = (Tuple<uint, bool>)content;
                        if (item.Item2) Server.StartStream(item.Item1);
                        else Server.StopStream(item.Item1);
                        break;
                    }
                case "MuteCommand":
                    {
                        // The sender's current state comes: a muted stream is unmuted.
                        var item = (Tuple<uint, bool>)content;
                        if (item.Item2) Server.UnmuteStream(item.Item1);
                        else Server.MuteStream(item.Item1);
                        break;
                    }
                case "FullScreenCommand":
                    {
                        var item = (Tuple<uint, bool>)content;
                        if (item.Item2) FullScreenClientID = item.Item1;
                        else if (FullScreenClientID == item.Item1) FullScreenClientID = null;
                        SendNotificationMessage(item, "OnFullScreenChange", eMsgType.eTuple);
                        break;
                    }
                case "CloseCommand":
                    Server.Disconnect((uint)content);
                    break;
                case "CallonDecrypt":
                    Server.Decrypt(content as string);
                    break;
                case "CallonEncrypt":
                    Server.Encrypt(content as string);
                    break;
                case "LogMessage":
                    CLogger.LogConsole(nameof(MainWindowViewModel), "LogMessage", content as string);
                    break;
            }
        }

        private void SendNotificationMessage(object target, string msgName, eMsgType msgType = eMsgType.eObject)
        {
            try
            {
                // Every recipient reads the content while Send runs, before the model is disposed.
                using (var model = new NotificationModel(target))
                {
                    Messenger.Default.Send(new NotificationMessage
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = model.Pointer
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendNotificationMessage exception:" + ex.Message + ":\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Every tile closes on CloseMainWindow; then the server is released.
        /// </summary>
        public void Dispose()
        {
            SendNotificationMessage(null, "CloseMainWindow");
            Server.Dispose();
        }
    }
}
