using System.Windows;
using System.Windows.Controls;
using Windows_Receiver_Test.Model;
using Windows_Receiver_Test.ViewModel;

namespace Windows_Receiver_Test.Views
{
    /// <summary>
    /// KeyRegistDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class KeyRegistDialog : Window
    {
        KeyRegistDialogViewModel keyRegistDialogViewModel;

        System.Timers.Timer _resetDialogTimer;

        public KeyRegistDialog(Window owner, string mac)
        {
            Owner = owner;
            InitializeComponent();

            // The view model is created by the XAML, so it exists only after InitializeComponent.
            keyRegistDialogViewModel = this.DataContext as KeyRegistDialogViewModel;

            keyRegistDialogViewModel.PropertyChanged += KeyRegistDialogViewModel_PropertyChanged;

            keyRegistDialogViewModel.MAC = mac;

            this.Loaded += KeyRegistDialog_Loaded;

            _resetDialogTimer = new System.Timers.Timer();
            _resetDialogTimer.Interval = 2000;
            // Fire once, two seconds after success.
            _resetDialogTimer.AutoReset = false;
            _resetDialogTimer.Elapsed += ResetDialogTimerElapsed;
        }

        private void ResetDialogTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, and the window may only be touched on the UI
            // thread. A dialog the user has already closed is left alone.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!IsVisible) return;
                DialogResult = keyRegistDialogViewModel.RegistStatus == RegistKeyStatus.ServerKeySuccess;
                Close();
            });
        }

        private void KeyRegistDialogViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var targetInfo = sender.GetType().GetProperty(e.PropertyName);

            if (null == targetInfo) return;

            switch (e.PropertyName)
            {
                case "RegistStatus":

                    // Auto-close starts only when success comes with a non-empty key.
                    if (keyRegistDialogViewModel.RegistStatus == RegistKeyStatus.ServerKeySuccess && keyRegistDialogViewModel.RegistKey != string.Empty)
                        _resetDialogTimer.Start();

                    break;
                case "OKCommand":
                    break;
                case "CancelCommand":
                    DialogResult = false;
                    break;
                case "IsFocused":
                    // Cleared again once the box has the focus, so that the next clear turns it
                    // true once more.
                    if (keyRegistDialogViewModel.IsFocused)
                    {
                        edtKeyInput.Focus();
                        keyRegistDialogViewModel.IsFocused = false;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The box's line count drives its height and the dialog's.
        /// </summary>
        private void edtKeyInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            keyRegistDialogViewModel.TextBoxLineCount = edtKeyInput.LineCount;
        }

        private void KeyRegistDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // ActualWidth is known only after layout, hence Loaded. An owner at Left 100 and Width
            // 800 with a 400-wide dialog gives Left 300.
            Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
            Top = Owner.Top + (Owner.Height - ActualHeight) / 2;
        }
    }
}
