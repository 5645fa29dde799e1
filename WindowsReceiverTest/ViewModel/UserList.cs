/*
 * View model for one entry in a list of connected clients, exposing bindable state such as name,
 * IP, client ID and the connection, playback, mute and full-screen flags. Each setter stores the
 * value and raises a change notification, so bound controls refresh. Apart from the full-screen
 * toggle, the close, full-screen, mute and stop commands do not act locally; they package the
 * client ID and a flag into a NotificationMessage and broadcast it through the default MvvmLight
 * messenger. Every instance also listens on that messenger, and when another client's full-screen
 * change is announced, this entry clears its own full-screen flag.
 */
using System;
using System.Windows.Input;

namespace Windows_Receiver_Test.ViewModel
{
    public class UserListControlViewModel : ViewModelBase
    {
        private String _DeviceName = String.Empty;
        private Boolean _IsConnected;
        private Boolean _IsStarted;
        private Boolean _IsMuted;
        private Boolean _IsFullScreen;
        private Boolean _CanFullScreen;
        /// <summary>
        /// Starts true, while the other flags start false.
        /// </summary>
        private Boolean _IsEnabled = true;
        private Boolean _IsRemoteViewed;
        private String _IP = String.Empty;
        private Boolean _IsBottom;
        private Boolean _IsDebug;
        private UInt32 _ClientID;

        /// <summary>
        /// Used where no device is known yet: the entry starts with an empty name and not at the
        /// bottom.
        /// </summary>
        public UserListControlViewModel()
        {
            DeviceName = "";
            IsBottom = false;

            // Registration happens in both constructors and is never undone here, so the messenger
            // keeps delivering to this instance after it leaves the list, until it is collected.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Model.NotificationMessage>(this, HandleMessage);
        }

        /// <summary>
        /// Stores the given name and position, then registers for messages in the same way as the
        /// parameterless constructor.
        /// </summary>
        public UserListControlViewModel(String deviceName, bool isBottom = false)
        {
            DeviceName = deviceName;
            IsBottom = isBottom;

            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Model.NotificationMessage>(this, HandleMessage);

        }

        public String DeviceName
        {
            get { return _DeviceName; }
            set
            {
                // Raises the change even when the value is the same; none of the setters here
                // compares the old and new values.
                _DeviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }

        public Boolean IsConnected
        {
            get
            {
                return _IsConnected;
            }
            set
            {
                _IsConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public Boolean IsStarted
        {
            get
            {
                return _IsStarted;
            }
            set
            {
                _IsStarted = value;
                OnPropertyChanged("IsStarted");
                // PlaybackState is computed from _IsStarted and has no setter, so this is the only
                // place its change is announced.
                OnPropertyChanged("PlaybackState");
            }
        }

        public Boolean IsMuted
        {
            get
            {
                return _IsMuted;
            }
            set
            {
                _IsMuted = value;
                OnPropertyChanged("IsMuted");
            }
        }

        public Boolean IsFullScreen
        {
            get
            {
                return _IsFullScreen;
            }
            set
            {
                _IsFullScreen = value;
                OnPropertyChanged("IsFullScreen");
            }
        }

        public Boolean CanFullScreen
        {
            get
            {
                return _CanFullScreen;
            }
            set
            {
                _CanFullScreen = value;
                OnPropertyChanged("CanFullScreen");
            }
        }

        public Boolean IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                _IsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Reports Stop while started and Play when not; for example, setting IsStarted to true
        /// turns Play into Stop.
        /// </summary>
        public Model.PlaybackState PlaybackState
        {
            get
            {
                if (_IsStarted)
                    return Model.PlaybackState.Stop;

                return Model.PlaybackState.Play;
            }
        }

        public Boolean IsRemoteViewed
        {
            get
            {
                return _IsRemoteViewed;
            }
            set
            {
                _IsRemoteViewed = value;
                OnPropertyChanged("IsRemoteViewed");
            }

        }

        public String IP
        {
            get
            {
                return _IP;
            }
            set
            {
                _IP = value;
                OnPropertyChanged("IP");
            }
        }

        public Boolean IsBottom
        {
            get
            {
                return _IsBottom;
            }
            set
            {
                _IsBottom = value;
                OnPropertyChanged("IsBottom");
            }
        }

        public Boolean IsDebug
        {
            get
            {
                return _IsDebug;
            }
            set
            {
                _IsDebug = value;
                OnPropertyChanged("IsDebug");
            }
        }

        public UInt32 ClientID
        {
            get
            {
                return _ClientID;
            }
            set
            {
                _ClientID = value;
                OnPropertyChanged("ClientID");
            }
        }
        

        /// <summary>
        /// A new RelayCommand is built on each read of the property, and its CanExecute always
        /// returns true.
        /// </summary>
        public ICommand CloseCommand { get { return new RelayCommand(CloseCommand_Execute, CloseCommand_CanExecute); } }
        public Boolean CloseCommand_CanExecute()
        {
            return true;
        }
        public void CloseCommand_Execute()
        {
            // Sends the bare ClientID tagged eInt, unlike the other commands, which send a tuple
            // tagged eTuple.
            SendNotificationMessage(ClientID, "CloseCommand", Model.NotificationMessage.eMsgType.eInt);
        }

        public ICommand FullScreenCommand { get { return new RelayCommand(FullScreenCommand_Execute, FullScreenCommand_CanExecute); } }
        public Boolean FullScreenCommand_CanExecute()
        {
            return true;
        }
        public void FullScreenCommand_Execute()
        {
            // The flag is flipped before sending, so the tuple carries the new state: with
            // IsFullScreen false and ClientID 4, the flag becomes true and (4, true) is sent.
            IsFullScreen = !IsFullScreen;
            var item = new Tuple<uint, bool>(ClientID, IsFullScreen);
            SendNotificationMessage(item, "FullScreenCommand", Model.NotificationMessage.eMsgType.eTuple);
        }

        public ICommand MuteCommand { get { return new RelayCommand(MuteCommand_Execute, MuteCommand_CanExecute); } }
        public Boolean MuteCommand_CanExecute()
        {
            return true;
        }
        public void MuteCommand_Execute()
        {
            // Sends IsMuted as it currently stands; this method does not change the flag.
            var item = new Tuple<uint, bool>(ClientID, IsMuted);
            SendNotificationMessage(item, "MuteCommand", Model.NotificationMessage.eMsgType.eTuple);
        }

        public ICommand StopCommand { get { return new RelayCommand(StopCommand_Execute, StopCommand_CanExecute); } }
        public Boolean StopCommand_CanExecute()
        {
            return true;
        }
        public void StopCommand_Execute()
        {
            // Sends the inverse of IsStarted as the requested state but leaves IsStarted
            // unchanged: a started entry sends false and a stopped one sends true, and the view
            // changes only when something later sets IsStarted.
            var item = new Tuple<uint, bool>(ClientID, !IsStarted);
            SendNotificationMessage(item, "StopCommand", Model.NotificationMessage.eMsgType.eTuple);
        }


        /// <summary>
        /// Wraps target in a NotificationModel and sends its Pointer as the message content. The
        /// using block disposes the model only after Send returns, and MvvmLight's Send runs the
        /// registered handlers before returning, so receivers read the content while the model is
        /// still alive.
        /// </summary>
        private void SendNotificationMessage(Object target, String msgName, Model.NotificationMessage.eMsgType msgType = Model.NotificationMessage.eMsgType.eObject)
        {
            try
            {
                using (Model.NotificationModel msg = new Model.NotificationModel(target))
                {
                    var message = new Model.NotificationMessage()
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = msg.Pointer
                    };

                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<Model.NotificationMessage>(message);
                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by a receiving handler during Send, is
                // written to the console and swallowed, so the command itself does not fail.
                Console.WriteLine("SendNotificationMessage exception:" + e.Message + ":\r\n" + e.StackTrace);
            }

        }

        /// <summary>
        /// Runs for every NotificationMessage sent on the default messenger, including the ones
        /// this entry sends itself.
        /// </summary>
        private void HandleMessage(Model.NotificationMessage msgobj)
        {
            // The cast happens before the name is checked, so it runs for every message;
            // converting a zero pointer to a GCHandle throws.
            var handle = (System.Runtime.InteropServices.GCHandle)msgobj.MsgContent;

            switch (msgobj.MsgName)
            {
                case "CloseMainWindow":
                    // Recognized but ignored here.
                    break;

                case "OnFullScreenChange":
                    // Expects a Tuple of client ID and flag; only the ID is used.
                    var objItem = (Tuple<UInt32, Boolean>)handle.Target;
                    var uClientID = objItem.Item1;


                    // Another client changed full screen, so this entry clears its flag: with
                    // ClientID 2, a tuple (5, true) sets IsFullScreen to false, while (2, true)
                    // leaves it as it is.
                    if (uClientID != ClientID)
                        IsFullScreen = false;
                    break;
            }
        }

    }

    /// <summary>
    /// Carries the old and new values alongside the property name; nothing in this view model
    /// raises it.
    /// </summary>
    public class PropertyChangedExtendedEventArgs : System.ComponentModel.PropertyChangedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyChangedExtendedEventArgs"/> class.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="oldValue">The old value.</param>
        /// <param name="newValue">The new value.</param>
        public PropertyChangedExtendedEventArgs(string propertyName, object oldValue, object newValue) : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>
        /// Gets the old value.
        /// </summary>
        /// <value>The old value.</value>
        public virtual object OldValue { get; private set; }

        /// <summary>
        /// Gets the new value.
        /// </summary>
        /// <value>The new value.</value>
        public virtual object NewValue { get; private set; }
    }
}
