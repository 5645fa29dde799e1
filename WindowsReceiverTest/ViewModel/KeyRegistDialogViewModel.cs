/*
 * Runs a license-key registration dialog as a chain of messenger round trips followed by one HTTP
 * call. The typed key, with its spaces removed, goes out as a "CallonDecrypt" message. The
 * "KeyRegistDecrypt" reply is read as license JSON after its first two characters, gets the MAC
 * written into it, and is sent back, prefixed with "AG", as "CallonEncrypt". The
 * "KeyRegistEncrypt" reply is then PUT to a registration service, and the key that comes back is
 * stored in RegistKey. RegistStatus records the current stage: each reply handler acts only when
 * the status matches the stage it expects, and every status change also recomputes the OK button
 * state.
 */
using System;
using System.ComponentModel;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;
using System.Windows;
using System.Reflection;
using static Windows_Receiver_Test.Model.NotificationMessage;
using System.Runtime.InteropServices;
using Windows_Receiver_Test.Model;
using Newtonsoft.Json;
using System.Net.Http;

namespace Windows_Receiver_Test.ViewModel
{
    /// <summary>
    /// Instances register with the default messenger when constructed, so every live dialog view
    /// model receives every NotificationMessage sent through it.
    /// </summary>
    class KeyRegistDialogViewModel : ViewModelBase, INotifyPropertyChanged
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
        /// Set from outside before registration starts; it is copied into the decrypted license
        /// data before re-encryption, and stays empty if nobody sets it.
        /// </summary>
        public string MAC { get; set; } = "";
        /// <summary>
        /// Backing store for Activation_Note_1 to Activation_Note_4, which use indices 0 to 3 in
        /// that order.
        /// </summary>
        private string[] _Activation_Note = new string[] { "", "", "", "" };
        private string _RegistKeyInput = "";
        private string _KeyEncrypt = "";

        /// <summary>
        /// Used when the license data is serialized again, so members that are null or hold their
        /// type's default value are left out of the JSON sent for encryption.
        /// </summary>
        private JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };
        private string _RegistKey = "";
        /// <summary>
        /// The starting InputDialogHeight of 398 equals 348 + 50, the value the TextBoxLineCount
        /// formula gives for one line. InputHeight starts at 22 until TextBoxLineCount is first
        /// set.
        /// </summary>
        private int _InputHeight = 22;
        private int _InputDialogHeight = 398;
        private int _TextBoxLineCount = 1;

        /// <summary>
        /// Registers for messages first, then picks one of the focus colours 0, 1 or 2 (Next's
        /// upper bound is exclusive) and loads the four notes; a missing resource leaves its note
        /// empty.
        /// </summary>
        public KeyRegistDialogViewModel()
        {
            Messenger.Default.Register<Model.NotificationMessage>(this, HandleMessage);
            Random rand = new Random();
            focusColor = (Model.FocusColor)rand.Next(0, 3);
            Activation_Note_1 = TryParseResource("KeyRegistDialog_Note_1");
            Activation_Note_2 = TryParseResource("KeyRegistDialog_Note_2");
            Activation_Note_3 = TryParseResource("KeyRegistDialog_Note_3");
            Activation_Note_4 = TryParseResource("KeyRegistDialog_Note_4");
        }


        /// <summary>
        /// Each read builds a new RelayCommand, so bindings get a fresh command object every time
        /// they query this property.
        /// </summary>
        public ICommand FilterTextEnterPressedCmd
        {
            get
            {
                return new RelayCommand(FilterTextEnterPressedCmd_Execute, FilterTextEnterPressedCmd_CanExecute);
            }
        }


        public bool FilterTextEnterPressedCmd_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Enter starts the same decrypt step as OK, but it returns early on empty input, while
        /// OKCommand_Execute does not check for that.
        /// </summary>
        public void FilterTextEnterPressedCmd_Execute()
        {
            if (this.RegistKeyInput == "")
            {
                return;
            }
            string msgContent = RegistKeyInput;
            // The status is set before sending so the KeyRegistDecrypt handler, which advances
            // only from KeyInputUserKey, sees it even if the reply arrives during the Send call.
            RegistStatus = Model.RegistKeyStatus.KeyInputUserKey;
             SendNotificationMessage(msgContent, "CallonDecrypt", eMsgType.eString);
        }





        private bool _ClearSearchTextVisible;
        public bool ClearSearchTextVisible
        {
            get { return _ClearSearchTextVisible; }
            set
            {
                _ClearSearchTextVisible = value;
                OnPropertyChanged("ClearSearchTextVisible");
            }
        }

        /// <summary>
        /// Besides storing the stage, the setter drives the OK button. Busy covers the decrypted,
        /// MAC-added, MAC-encrypted and server-success stages. Any other stage gives Confirm when
        /// input is non-empty and Disable when it is empty. For example, ServerKeyFail with input
        /// "ABCD" gives Confirm.
        /// </summary>
        private Model.RegistKeyStatus _RegistStatus;
        public Model.RegistKeyStatus RegistStatus
        {
            get { return _RegistStatus; }
            set
            {
                _RegistStatus = value;
                OnPropertyChanged("RegistStatus");

                switch (_RegistStatus)
                {
                    case Model.RegistKeyStatus.UserKeyDecrypted:
                    case Model.RegistKeyStatus.UserKeyAddMac:
                    case Model.RegistKeyStatus.UserKeyAddMacEncrypted:
                    case Model.RegistKeyStatus.ServerKeySuccess:
                        ButtonOKStatus = Model.ButtonStatus.Busy;
                        break;
                    default:
                        ButtonOKStatus = _RegistKeyInput.Length > 0 ? Model.ButtonStatus.Confirm : Model.ButtonStatus.Disable;
                        break;
                }
            }
        }

        private Model.ButtonStatus _ButtonOKStatus;
        public Model.ButtonStatus ButtonOKStatus
        {
            get { return _ButtonOKStatus; }
            set
            {
                _ButtonOKStatus = value;
                OnPropertyChanged("ButtonOKStatus");
            }
        }

        public string Activation_Note_1
        {
            get { return _Activation_Note[0]; }
            set
            {
                _Activation_Note[0] = value;
                OnPropertyChanged("Activation_Note_1");
            }
        }

        public string Activation_Note_2
        {
            get { return _Activation_Note[1]; }
            set
            {
                _Activation_Note[1] = value;
                OnPropertyChanged("Activation_Note_2");
            }
        }

        public string Activation_Note_3
        {
            get { return _Activation_Note[2]; }
            set
            {
                _Activation_Note[2] = value;
                OnPropertyChanged("Activation_Note_3");
            }
        }

        public string Activation_Note_4
        {
            get { return _Activation_Note[3]; }
            set
            {
                _Activation_Note[3] = value;
                OnPropertyChanged("Activation_Note_4");
            }
        }

        /// <summary>
        /// Removes every space before comparing, and null becomes "". So "AB CD" is stored as
        /// "ABCD", and typing only a space where the stored text is unchanged raises no
        /// notifications and leaves ErrorStatus alone. This setter sets ButtonOKStatus directly
        /// without consulting RegistStatus.
        /// </summary>
        public string RegistKeyInput
        {
            get { return _RegistKeyInput; }
            set
            {
                string processedValue = value?.Replace(" ", "") ?? "";
                if (_RegistKeyInput != processedValue)
                {
                    _RegistKeyInput = processedValue;
                    OnPropertyChanged("RegistKeyInput");
                    this.ErrorStatus = "";
                    // 检查输入文本是否为空，以确定搜索框是否有内容
                    ClearSearchTextVisible = _RegistKeyInput.Length > 0;
                    // Sets the button from input length alone, so editing the input during a Busy
                    // stage switches the button back to Confirm or Disable.
                    this.ButtonOKStatus = _RegistKeyInput.Length > 0 ? Model.ButtonStatus.Confirm : Model.ButtonStatus.Disable;
                }
            }
        }

        public string KeyEncrypt
        {
            get { return _KeyEncrypt; }
            set
            {
                _KeyEncrypt = value;
                OnPropertyChanged("KeyEncrypt");

            }
        }


        /// <summary>
        /// MsgContent is converted to a GCHandle before the name is checked, so every
        /// NotificationMessage this instance receives is expected to carry a handle, whatever its
        /// name.
        /// </summary>
        private void HandleMessage(Model.NotificationMessage msgobj)
        {
            GCHandle msgContent = (GCHandle)msgobj.MsgContent;
            switch (msgobj.MsgName)
            {
                case "KeyRegistEncrypt":
                    {
                        // The string is always stored and logged. The server call happens only
                        // when the encrypt request came from the MAC step, not for encrypt replies
                        // meant for anyone else.
                        string _str = msgContent.Target as string;
                        this.KeyEncrypt = _str;
                        Console.WriteLine("KeyRegistEncrypt:\r\n" + KeyEncrypt);
                        if (RegistStatus == Model.RegistKeyStatus.UserKeyAddMac)
                        {
                            RegistStatus = Model.RegistKeyStatus.UserKeyAddMacEncrypted;
                            SendServerAPI(KeyEncrypt);

                        }
                    }
                    break;
                // Reply to CallonDecrypt, holding the decrypted key text.
                case "KeyRegistDecrypt":
                    {
                        string _str = msgContent.Target as string;
                        // Advances only from KeyInputUserKey. A reply arriving in any other stage
                        // leaves the status unchanged, and the parse below is then skipped.
                        if (RegistStatus == Model.RegistKeyStatus.KeyInputUserKey)
                        {
                            RegistStatus = Model.RegistKeyStatus.UserKeyDecrypted;
                        }
                        // Text shorter than two characters cannot hold the prefix and fails at
                        // once.
                        if (_str.Length >= 2 )
                        {
                            try
                            {
                                // Drops a two-character prefix; the encrypt request below likewise
                                // adds the two-character "AG" before the JSON.
                                string _str_json = _str.Substring(2);
                                if (RegistStatus == Model.RegistKeyStatus.UserKeyDecrypted)
                                {
                                    // json解碼
                                    JsonTypes._LicenseData LicenseData = JsonConvert.DeserializeObject<JsonTypes._LicenseData>(_str_json);
                                    if (LicenseData != null)
                                    {

                                        // UserKeyAddMac is set before CallonEncrypt is sent
                                        // because the KeyRegistEncrypt handler starts the server
                                        // call only in that stage.
                                        LicenseData.mac = this.MAC;                            //step 3、加密mac
                                        RegistStatus = Model.RegistKeyStatus.UserKeyAddMac;
                                        {//將mac加入並重新加密
                                            string logMessage = JsonConvert.SerializeObject(LicenseData, JsonSettings);
                                            string fullLogMessage = "AG" + logMessage;
                                            Console.WriteLine(fullLogMessage ?? "");

                                            SendNotificationMessage(fullLogMessage, "CallonEncrypt", eMsgType.eString);
                                        }


                                    }
                                    else
                                    {
                                        // A null result means the JSON held no object, and it is
                                        // reported with the same error text as a parse exception.
                                        RegistStatus = Model.RegistKeyStatus.UserKeyDecryptedFail;
                                        ErrorStatus = TryParseResource("KeyRegistDialog_Error");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Malformed JSON lands here; the status becomes a failure stage,
                                // so the OK button returns to Confirm or Disable.
                                RegistStatus = Model.RegistKeyStatus.UserKeyDecryptedFail;
                                ErrorStatus = TryParseResource("KeyRegistDialog_Error");
                                Console.WriteLine("解碼失敗:" + ex.Message + "\r\n" + ex.StackTrace);
                            }
                        }
                        else
                        {
                            RegistStatus = Model.RegistKeyStatus.UserKeyDecryptedFail;
                            ErrorStatus = TryParseResource("KeyRegistDialog_Error");
                        }
                    }
                    break;
            }
        }
        public string RegistKey
        {
            get { return _RegistKey; }
            set
            {
                _RegistKey = value;
                OnPropertyChanged("RegistKey");
            }
        }

        private bool _CheckKey = false;
        public bool CheckKey
        {
            get { return _CheckKey; }
            set
            {
                _CheckKey = value;
                OnPropertyChanged("CheckKey");
            }
        }
        public int InputHeight
        {
            get { return _InputHeight; }
            set
            {
                _InputHeight = value;
                OnPropertyChanged("InputHeight");

                // The dialog height follows the input height with a fixed 348 on top, so it is
                // only recomputed when InputHeight is set.
                InputDialogHeight = 348 + _InputHeight;
            }
        }

        public int InputDialogHeight
        {
            get { return _InputDialogHeight; }
            set
            {
                _InputDialogHeight = value;
                OnPropertyChanged("InputDialogHeight");
            }
        }
        

        public int TextBoxLineCount
        {
            get { return _TextBoxLineCount; }
            set
            {
                // Values below 1 are clamped to 1. InputHeight becomes lines × 20 + 30, for
                // example 3 lines give 90 and a dialog height of 438.
                _TextBoxLineCount = (value < 1) ? 1 : value;
                OnPropertyChanged("TextBoxLineCount");

                InputHeight = _TextBoxLineCount * 20 + 30;
            }
        }

        /// <summary>
        /// Runs asynchronously from the message handler, and its result is reported only through
        /// RegistStatus, ErrorStatus and RegistKey. The body is a JSON object whose data member is
        /// the encrypted key. The response is read as the same license type: isSuccess selects the
        /// branch, data becomes the registration key and message is logged.
        /// </summary>
        private async void SendServerAPI(string keyEncrypt)
        {
            try
            {
                var client = new HttpClient();

                var request = new HttpRequestMessage(HttpMethod.Put, "https://onlineregister.example/api/v1/winrx/enable");
                var content = new StringContent("{\r\n    \"data\": \"" + keyEncrypt + "\"\r\n}", null, "application/json");
                request.Content = content;
                HttpResponseMessage response = await client.SendAsync(request);
                // Throws for a non-success HTTP status, which ends in the catch below with
                // ServerKeyFail.
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();

                JsonTypes._LicenseData LicenseData = JsonConvert.DeserializeObject<JsonTypes._LicenseData>(responseBody);
                // If the body deserializes to null, this dereference throws and the catch below
                // reports ServerKeyFail.
                if (LicenseData.isSuccess)
                {
                    RegistKey = LicenseData.data;
                    RegistStatus = Model.RegistKeyStatus.ServerKeySuccess;
                    Console.WriteLine("message:" + LicenseData.message);
                    SendNotificationMessage("responseBody is success:" + LicenseData.message, "LogMessage", eMsgType.eString);
                }
                else
                {
                    RegistStatus = Model.RegistKeyStatus.ServerKeyFail;
                    ErrorStatus = TryParseResource("KeyRegistDialog_Error");
                    Console.WriteLine("message:" + LicenseData.message);
                    SendNotificationMessage("responseBody is not success:" + LicenseData.message, "LogMessage", eMsgType.eString);
                }
            }
            catch (Exception e)
            {
                RegistStatus = Model.RegistKeyStatus.ServerKeyFail;
                ErrorStatus = TryParseResource("KeyRegistDialog_Error");
                Console.WriteLine("Exception [" + e.Message + "]:\r\n" + e.StackTrace);
            }


        }

        // OK按鈕的Command
        public ICommand OKCommand
        {
            get
            {
                return new RelayCommand(OKCommand_Execute, OKCommand_CanExecute);
            }
        }

        public bool OKCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Unlike the Enter path, this sends even when RegistKeyInput is empty; the button state is
        /// what keeps that from being offered.
        /// </summary>
        public void OKCommand_Execute()
        {
            RegistStatus = Model.RegistKeyStatus.KeyInputUserKey;
            SendNotificationMessage(RegistKeyInput, "CallonDecrypt", eMsgType.eString);
        }

        // Cancel按鈕的Command
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(CancelCommand_Execute, CancelCommand_CanExecute);
            }
        }

        public bool CancelCommand_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Changes no state; it only raises a change notification named CancelCommand for whatever
        /// listens to this view model.
        /// </summary>
        public void CancelCommand_Execute()
        {
            OnPropertyChanged("CancelCommand");
        }

        private bool _isFocused;

        public bool IsFocused
        {
            get { return _isFocused; }
            set
            {
                if (_isFocused != value)
                {
                    _isFocused = value;
                    OnPropertyChanged("IsFocused");
                }
            }
        }
        public ICommand ClearSearchText
        {
            get
            {
                return new RelayCommand(ClearSearchText_Execute, ClearSearchText_CanExecute);
            }
        }

        public bool ClearSearchText_CanExecute()
        {
            return true;
        }

        /// <summary>
        /// Clearing the input first sets the button to Disable. The Trail status then takes the
        /// default branch, which gives Disable again for the empty input.
        /// </summary>
        public void ClearSearchText_Execute()
        {
            RegistKeyInput = string.Empty;
            RegistStatus = Model.RegistKeyStatus.Trail;
            IsFocused = true;
        }

        /// <summary>
        /// Wraps target in a NotificationModel and sends its Pointer as MsgContent. The using block
        /// disposes the model once Send returns, so handlers here read the content inside the call.
        /// Exceptions are only logged, so a failed send leaves RegistStatus at the stage the caller
        /// already set.
        /// </summary>
        private void SendNotificationMessage(object target, string msgName, eMsgType msgType = eMsgType.eObject)
        {
            try
            {
                using (Model.NotificationModel notificationModel = new Model.NotificationModel(target))
                {
                    Model.NotificationMessage msgobj = new Model.NotificationMessage
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = notificationModel.Pointer
                    };

                    // 发送消息
                    Messenger.Default.Send(msgobj);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SendNotificationMessage exception:" + e.Message + ":\r\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns an empty string when the resource key is missing or the resource is not a
        /// string, because both exceptions are caught here. The log line names the calling method,
        /// taken from frame 1 of the current stack, and the method that threw.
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
                Console.WriteLine($"KeyRegistDialogViewModel [{callerMethod}][{callingMethodName}] exception:{e.Message}:\r\n{e.StackTrace}");
            }
            return resource;
        }
    }
}
