/*
 * A WPF dialog that collects a four-part numeric login code, one digit per text box, and passes
 * the result to a caller-supplied callback. Key, text-input and text-changed handlers keep each
 * box to a single ASCII digit, move focus between neighbouring boxes, and enable OK only when all
 * four boxes are filled. A paste handler spreads a digit string across the clicked box and the
 * boxes after it. On OK each box is converted to a byte and formatted as hex for the callback, and
 * Cancel passes an empty string. A dispatcher timer closes the window after the given timeout, and
 * on load the window centres itself on its owner and broadcasts its status text through the
 * MvvmLight messenger.
 */
using Windows_Receiver_Test.Model;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Windows_Receiver_Test.Views
{
    public partial class LoginCodeDialog : Window
    {
        /// <summary>
        /// Invoked by the OK and Cancel handlers with the resulting code; the timeout path in
        /// TimerTick closes the window without calling it.
        /// </summary>
        Action<string> _callback;
        string _devicename;

        /// <summary>
        /// The timer is kept only as a local and reached again through the Tick sender; timeout is
        /// in milliseconds, so 30000 closes the window after 30 seconds.
        /// </summary>
        private void StartCloseTimer(uint timeout)
        {
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(timeout);
            timer.Tick += TimerTick;
            timer.Start();
        }

        /// <summary>
        /// Stops the one-shot timer and unsubscribes before closing, so Tick cannot fire again on
        /// this window.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            var timer = (System.Windows.Threading.DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= TimerTick;
            // Time out occurred
            Close();
        }

        /// <summary>
        /// Owner must be non-null, because the Loaded handler reads its position and size to centre
        /// the dialog.
        /// </summary>
        public LoginCodeDialog(Action<string> callback, string strErr, Window owner, string devicename, uint timeout)
        {
            // Stored before InitializeComponent so that the Loaded handler can broadcast it once
            // the window appears.
            _status = strErr;
            _devicename = devicename;

            Owner = owner;
            InitializeComponent();

            _callback = callback;
            this.Loaded += LoginCodeDialog_Loaded;

            // The countdown starts here at construction, not when the window is shown.
            StartCloseTimer(timeout);
        }

        /// <summary>
        /// Centring runs in Loaded because ActualWidth and ActualHeight are only known after
        /// layout; for example, an owner at Left 100 and Width 800 with a dialog 300 wide gives
        /// Left = 100 + (800 - 300) / 2 = 350.
        /// </summary>
        private void LoginCodeDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
            Top = Owner. Top + (Owner.Height - ActualHeight) / 2;
            DeviceName.Text = _devicename;
            SendNotificationMessage(_status, "LoginCodeStatusUpdate", NotificationMessage.eMsgType.eString);
        }

        /// <summary>
        /// Read-only accessors for the four code boxes defined in the XAML.
        /// </summary>
        public TextBox FirstBox { get { return firstBox; } }
        public TextBox SecondBox { get { return secondBox; } }
        public TextBox ThirdBox { get { return thirdBox; } }
        public TextBox FourthBox { get { return fourthBox; } }

        /// <summary>
        /// Returns the four box values as bytes in box order, or four zero bytes when any box is
        /// empty; the handlers below keep each box to one digit, so each byte is 0 to 9.
        /// </summary>
        public byte[] GetByteArray()
        {
            byte[] bytes = new byte[4];
            
            if (string.IsNullOrEmpty(firstBox.Text) || string.IsNullOrEmpty(SecondBox.Text) ||
                string.IsNullOrEmpty(thirdBox.Text) || string.IsNullOrEmpty(fourthBox.Text))
            {
                return bytes;
            }

            // Convert.ToByte parses decimal text, so "7" becomes 7; text that is not a number from
            // 0 to 255 throws.
            bytes[0] = Convert.ToByte(firstBox.Text);
            bytes[1] = Convert.ToByte(secondBox.Text);
            bytes[2] = Convert.ToByte(thirdBox.Text);
            bytes[3] = Convert.ToByte(fourthBox.Text);
            return bytes;
        }

        /// <summary>
        /// Marks the key as handled so the TextBox does not also act on it after focus has moved.
        /// </summary>
        private void jumpRight(TextBox rightNeighborBox , KeyEventArgs e)
        {
            rightNeighborBox.Focus();
            rightNeighborBox.CaretIndex = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Moves focus to the previous box and empties it, so Backspace or Left at the start of a
        /// box erases the previous digit.
        /// </summary>
        private void jumpLeft(TextBox leftNeighborBox, KeyEventArgs e)
        {
            // An ASCII round trip turns each non-ASCII character into '?', so a mismatch means the
            // box holds non-ASCII text.
            if (System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(leftNeighborBox.Text)) != (leftNeighborBox.Text))
            {
                leftNeighborBox.Clear();
                leftNeighborBox.Focus();
            }
            leftNeighborBox.Focus();
            if (leftNeighborBox.Text != "")
            {
                leftNeighborBox.Clear();
                leftNeighborBox.Focus();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Check the keyboard input key to implement the jump function
        /// Current box right box(next one box)
        /// </summary>
        private bool checkJumpRight(TextBox currentBox, TextBox rightNeighborBox, KeyEventArgs e)
        {
            // Returns true when the key was consumed here, so the PreviewKeyDown handlers skip the
            // left-jump check.
            switch (e.Key)
            {
                // Tab and IME-processed keys are swallowed, so Tab never moves focus out of a code
                // box and IME composition cannot enter text.
                case Key.Tab:
                case Key.ImeProcessed:
                    e.Handled = true;
                    return true;
                // The numeric-keypad decimal key acts as a separator, moving to the next box and
                // selecting its digit so typing replaces it.
                case Key.Decimal:
                    jumpRight(rightNeighborBox, e);
                    rightNeighborBox.SelectAll();
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Current box left box(previous one box)
        /// </summary>
        private bool checkJumpLeft(TextBox currentBox, TextBox leftNeighborBox, KeyEventArgs e)
        {
            // Returns true for every Back or Left key, even when no jump happens, and false for
            // every other key.
            switch (e.Key)
            {
                case Key.Back:
                    // Backspace jumps only when the caret is at the start or the box is empty, and
                    // only with no selection; otherwise the key falls through to normal deletion.
                    if (currentBox.CaretIndex == 0 || currentBox.Text == "")
                    {
                        if (currentBox.SelectionLength == 0)
                        {
                            jumpLeft(leftNeighborBox, e);
                        }
                    }
                    return true;
                // Left jumps on the same caret test but ignores the selection, so Left at the
                // start with text selected still moves back.
                case Key.Left:
                    if (currentBox.CaretIndex == 0 || currentBox.Text == "")
                    {
                        jumpLeft(leftNeighborBox, e);
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keyboard input events, check whether legal
        /// </summary>
        private void handleTextInput(TextBox currentBox, TextBox rightNeighborBox, TextCompositionEventArgs e)
        {
            // Rejects any non-ASCII text using the same round-trip test as jumpLeft.
            string s = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(e.Text));
            if(s != e.Text)
            {
                e.Handled = true;
                return;
            }
            else if (s == "")
            {
                e.Handled = true;
                return;
            }
            // Convert.ToChar expects e.Text to be exactly one character; after the ASCII test only
            // '0' to '9' pass Char.IsDigit.
            if (!Char.IsDigit(Convert.ToChar(e.Text)))
            {
                e.Handled = true; return;
            }

            // Check is has selection or not
            if (currentBox.Text.Length == 1 && currentBox.SelectionLength == 0)
            {
                // A box already holding one unselected digit refuses more input; focus moves to
                // the next box with its text selected, but the typed digit is dropped rather than
                // carried over.
                e.Handled = true;
                if (currentBox != fourthBox)
                {
                    rightNeighborBox.Focus();
                    rightNeighborBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// Text changed functoion
        /// </summary>
        private void handleTextChange(TextBox currentBox, TextBox rightNeighborBox)
        {
            // Catches non-ASCII text that reached the box by a route other than typed input, and
            // empties the box.
            if (System.Text.Encoding.ASCII.GetString(System.Text.Encoding.ASCII.GetBytes(currentBox.Text)) != currentBox.Text)
            {
                currentBox.Clear();
                currentBox.Focus();
                return;
            }

            if (currentBox.Text.Length == 1)
            {
                try
                {
                    ErrorStatus.Text = string.Empty;
                    // Converting is used only to check that the single character is a number; a
                    // failure empties the box so it stays blank or holds one digit.
                    Convert.ToByte(currentBox.Text);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    currentBox.Clear();
                    currentBox.Focus();
                    return;
                }

                // A caret past position 0 means the digit was just typed, so focus advances to the
                // next box; the fourth box keeps focus.
                if (currentBox.CaretIndex != 0 && currentBox != fourthBox)
                {
                    rightNeighborBox.CaretIndex = rightNeighborBox.Text.Length;
                    rightNeighborBox.SelectAll();
                    rightNeighborBox.Focus();
                }
            }

            // Re-evaluated on every change to any box, so OK is enabled only while all four boxes
            // hold text.
            if (string.IsNullOrEmpty(firstBox.Text) || string.IsNullOrEmpty(SecondBox.Text) ||
                string.IsNullOrEmpty(thirdBox.Text) || string.IsNullOrEmpty(fourthBox.Text))
            {
                btnDialogOk.IsEnabled = false;
            }
            else
            {
                btnDialogOk.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clicking a box that already holds its digit empties it, so the next key typed replaces
        /// that digit.
        /// </summary>
        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb == null)
                return;

            if (tb.Text.Length == 1)
            {
                tb.Clear();
                tb.Focus();
            }
            else
            {
                tb.Focus();
            }
        }

        /// <summary>
        /// The first box has no left neighbour, so it runs only the right-jump check.
        /// </summary>
        private void firstCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            checkJumpRight(firstBox, secondBox, e);
        }

        private void secondCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (checkJumpRight(secondBox, thirdBox, e))
                return;
            checkJumpLeft(secondBox, firstBox, e);
        }

        private void thirdCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (checkJumpRight(thirdBox, fourthBox, e))
                return;
            checkJumpLeft(thirdBox, secondBox, e);
        }

        /// <summary>
        /// The fourth box has no right neighbour, so Tab is swallowed directly and only the
        /// left-jump check runs; Space is also marked handled.
        /// </summary>
        private void fourthCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab) e.Handled = true;
            checkJumpLeft(fourthBox, thirdBox, e);
            if (e.Key == Key.Space) e.Handled = true;
        }

        private void firstCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            handleTextInput(firstBox, secondBox, e);
        }

        private void secondCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            handleTextInput(secondBox, thirdBox, e);
        }

        private void thirdCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            handleTextInput(thirdBox, fourthBox, e);
        }

        private void fourthCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The fourth box passes itself as its own neighbour; handleTextInput and
            // handleTextChange both skip the focus move when the current box is fourthBox.
            handleTextInput(fourthBox, fourthBox, e);
        }

        private void txtFirstCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(firstBox, secondBox);
        }

        private void txtSecondCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(secondBox, thirdBox);
        }

        private void txtThirdCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(thirdBox, fourthBox);
        }

        private void txtFourthCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(fourthBox, fourthBox);
        }

        /// <summary>
        /// Returned to the callback as-is if OK is pressed before any code has been assigned; the
        /// setter ignores null.
        /// </summary>
        string _logincode = "@";
        public string LoginCode
        {
            get
            {
                return _logincode;
            }
            set
            {
                if (value != null)
                { 
                    _logincode = value;
                }
            }
        }

        string _status = "";

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog, and the callback then
        /// receives the four-digit code, for example "1234".
        /// </summary>
        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            if (!string.IsNullOrWhiteSpace(FourCodes))
                LoginCode = FourCodes;
            _callback(LoginCode);
        }

        private void btnDialogCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is also true here, so the callback's empty-string argument is what
            // marks a cancel.
            DialogResult = true;
            LoginCode = "";
            _callback(LoginCode);
        }

        /// <summary>
        /// Recomputed on each read from the current box contents.
        /// </summary>
        public string FourCodes
        {
            get
            {
                    return ToHexString(GetByteArray());
            }
        }

        /// <summary>
        /// Returns an empty string for a null array; otherwise appends each byte in order, so {1,
        /// 2, 3, 4} gives "1234".
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    // X1 writes at least one uppercase hex digit, so 0 to 9 match their decimal
                    // digits, while 12 would give "C" and 200 would give "C8".
                    strB.Append(bytes[i].ToString("X1"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }

        /// <summary>
        /// Replaces the default paste: the whole clipboard string is spread one digit per box,
        /// starting at the clicked box, which is identified by its Uid "1", "2" or "3".
        /// </summary>
        private void OnLoginCodePasting(object sender, DataObjectPastingEventArgs e)
        {
            //cancel paste
            e.CancelCommand();

            // Non-text clipboard content is ignored; the paste has already been cancelled, so
            // nothing changes.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                // Assuming you just got an meaningful string.

                string LoginCode = (String)e.DataObject.GetData(typeof(String));

                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("[^0-9]");
                // The regex matches any character that is not 0-9, so a paste with any other
                // character changes nothing, and so does an empty paste.
                if (r.IsMatch(LoginCode) || LoginCode.Length == 0)
                {
                   return; //control will not be updated if non number value were found
                }
                // The handler must be attached to a TextBox, since the sender is cast without a
                // check.
                TextBox clickedBox = (TextBox)sender;

                // The clicked box always takes the first digit; setting Text raises its
                // TextChanged handler, and the explicit Focus calls below run after it and decide
                // where focus ends.
                clickedBox.Text = LoginCode.ElementAt(0).ToString();

                // Four or more digits fill from the clicked box to the fourth box and drop the
                // rest; for example, "5678" pasted into Uid "2" gives 5, 6 and 7 in boxes two to
                // four and discards 8.
                if (LoginCode.Length > 3)
                {
                    switch (clickedBox.Uid)
                    {
                        case "1":
                            secondBox.Text = LoginCode.ElementAt(1).ToString();
                            thirdBox.Text = LoginCode.ElementAt(2).ToString();
                            fourthBox.Text = LoginCode.ElementAt(3).ToString();
                            fourthBox.Focus();
                            break;
                        case "2":
                            thirdBox.Text = LoginCode.ElementAt(1).ToString();
                            fourthBox.Text = LoginCode.ElementAt(2).ToString();
                            fourthBox.Focus();
                            break;
                        case "3":
                            fourthBox.Text = LoginCode.ElementAt(1).ToString();
                            fourthBox.Focus();
                            break;

                        default:
                            break;
                    }
                }
                else if (LoginCode.Length > 2)
                {
                    // Three digits pasted into the first box fill boxes one to three and leave the
                    // fourth box focused and empty.
                    switch (clickedBox.Uid)
                    {
                        case "1":
                            secondBox.Text = LoginCode.ElementAt(1).ToString();
                            thirdBox.Text = LoginCode.ElementAt(2).ToString();
                            fourthBox.Focus();
                            break;
                        case "2":
                            thirdBox.Text = LoginCode.ElementAt(1).ToString();
                            fourthBox.Text = LoginCode.ElementAt(2).ToString();
                            fourthBox.Focus();
                            break;
                        case "3":
                            fourthBox.Text = LoginCode.ElementAt(1).ToString();
                            fourthBox.Focus();
                            break;

                        default:
                            break;
                    }
                }
                else if (LoginCode.Length > 1)
                {
                    // Two digits fill the clicked box and the next box, then focus moves one box
                    // further, capped at the fourth box.
                    switch (clickedBox.Uid)
                    {
                        case "1":
                            secondBox.Text = LoginCode.ElementAt(1).ToString();                            
                            thirdBox.Focus();
                            break;
                        case "2":
                            thirdBox.Text = LoginCode.ElementAt(1).ToString();
                            fourthBox.Focus();
                            break;
                        case "3":
                            fourthBox.Text = LoginCode.ElementAt(1).ToString();
                            fourthBox.Focus();
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    // A single digit fills only the clicked box and moves focus to the next box;
                    // the fourth box, or any other Uid, gets no focus change.
                    switch (clickedBox.Uid)
                    {
                        case "1":                         
                            secondBox.Focus();
                            break;
                        case "2":
                            thirdBox.Focus();
                            break;
                        case "3":
                            fourthBox.Focus();
                            break;

                        default:
                            break;
                    }
                }              
            }
        }


        /// <summary>
        /// Wraps target in a NotificationModel for the duration of the send and broadcasts its
        /// Pointer under msgName.
        /// </summary>
        private void SendNotificationMessage(object target, string msgName,
            NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
        {
            try
            { 
                using (NotificationModel nmodel = new NotificationModel(target))
                {

                    var nm = new NotificationMessage() {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = nmodel.Pointer
                    };
                    // The message goes to recipients registered for NotificationMessage on the
                    // default MvvmLight messenger.
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NotificationMessage>(nm);
                 }

            }
            catch(Exception ex)
            {
                // Exceptions are logged to the console and not rethrown, so a failed broadcast
                // does not stop the dialog from loading.
                Console.WriteLine("SendNotificationMessage exception:" + ex.Message +":\r\n" + ex.StackTrace);
            }
        }
    }
}
