/*
 * Supplies the text of a login-code dialog: the label and the two button captions are read from
 * application resources at construction, and ErrorStatus is replaced by the string carried in each
 * "LoginCodeStatusUpdate" message on the default messenger. A focus colour is picked at random on
 * creation.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Reflection;
using static Windows_Receiver_Test.Model.NotificationMessage;
using System.Runtime.InteropServices;

namespace Windows_Receiver_Test.ViewModel
{
    class LoginCodeDialogViewModel : ViewModelBase, INotifyPropertyChanged
    {
        string _error_status = "";
        public string ErrorStatus
        {
            get { return _error_status; }
            set
            {
                _error_status = value;
                OnPropertyChanged("ErrorStatus");
            }
        }
        private Model.FocusColor _focus_color;
        public Model.FocusColor focusColor
        {
            get { return _focus_color; }
            set
            {
                _focus_color = value;
                OnPropertyChanged("FocusColor");
            }
        }

        /// <summary>
        /// Registers for messages before loading captions; a missing resource leaves its caption as
        /// an empty string.
        /// </summary>
        public LoginCodeDialogViewModel()
        {
            Messenger.Default.Register<Model.NotificationMessage>(this, HandleMessage);
            Random rand = new Random();
            focusColor = (Model.FocusColor)rand.Next(0, 3);

            LoginCode = TryParseResource("LOGIN_CODE");
            BtnOK = TryParseResource("CONFIRM");
            BtnCancel = TryParseResource("CANCEL");
        }

        private string _login_code;
        private string _btn_ok;
        private string _btn_cancel;
        public string BtnOK
        {
            get { return _btn_ok; }
            set
            {
                _btn_ok = value;
                OnPropertyChanged("BtnOK");
            }
        }

        public string BtnCancel
        {
            get { return _btn_cancel; }
            set
            {
                _btn_cancel = value;
                OnPropertyChanged("BtnCancel");
            }
        }
        public string LoginCode
        {
            get { return _login_code; }
            set
            {
                _login_code = value;
                OnPropertyChanged("LoginCode");
            }
        }

        /// <summary>
        /// The content is converted to a GCHandle only inside the matching case, so messages with
        /// other names pass through untouched. If the handle's target is not a string, ErrorStatus
        /// becomes null.
        /// </summary>
        private void HandleMessage(Model.NotificationMessage msgobj)
        {
            switch (msgobj.MsgName)
            {
                case "LoginCodeStatusUpdate":
                    {
                        GCHandle msgContent = (GCHandle)msgobj.MsgContent;
                        ErrorStatus = (msgContent.Target as string);
                    }
                    break;
            }
        }

        /// <summary>
        /// Catches a missing key or a non-string resource, logs it with the calling method's name,
        /// and returns an empty string.
        /// </summary>
        private string TryParseResource(string resourceName)
        {
            string resource = string.Empty;
            try
            {
                resource = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception e)
            {
                var frame = new System.Diagnostics.StackTrace(e, true).GetFrame(0);
                var callingMethodName = frame?.GetMethod();
                var callerMethod = new System.Diagnostics.StackTrace().GetFrame(1)?.GetMethod();
                Console.WriteLine($"LoginCodeDialogViewModel [{callerMethod}][{callingMethodName}] exception:{e.Message}:\r\n{e.StackTrace}");
            }
            return resource;
        }
    }
}
