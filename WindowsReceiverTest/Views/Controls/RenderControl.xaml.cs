/*
 * Code-behind for a single render view bound to a RenderControlViewModel. It lets the user drag
 * the title panel around the canvas and pulls the panel back onto the image when the mouse enters.
 * It also places the split-screen toolbar near the bottom right and passes size changes to the
 * view model. Whenever the view model reports new image or view dimensions, it recomputes the view
 * model's cursor scale and offsets, following whichever view model is currently the DataContext.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Windows_Receiver_Test.Model;
using Windows_Receiver_Test.ViewModel;
using static Windows_Receiver_Test.Model.NotificationMessage;
using static Windows_Receiver_Test.ViewModel.MainWindowViewModel;

namespace Windows_Receiver_Test.Views.Controls
{
    /// <summary>
    /// RenderControl.xaml 的互動邏輯
    /// </summary>
    public partial class RenderControl : UserControl
    {
        public RenderControlViewModel renderControlViewModel;
        private bool isDragging;
        private Point clickPosition;
        /// <summary>
        /// Reads through renderControlViewModel, which CleanUp leaves in place even though it
        /// clears DataContext.
        /// </summary>
        public UInt32 ClientID { get { return this.renderControlViewModel.ClientID; } }
        private CLogger CLogger = new CLogger();

        /// <summary>
        /// Setting DataContext raises DataContextChanged, which is how the PropertyChanged
        /// subscription in UserControl_DataContextChanged gets attached.
        /// </summary>
        public RenderControl(RenderControlViewModel viewmodel)
        {
            InitializeComponent();

            renderControlViewModel = viewmodel;
            this.DataContext = renderControlViewModel;
        }

        /// <summary>
        /// Skips the work until layout has given the control a size. The toolbar's right edge sits
        /// 16 units left of the three-quarter mark, and its bottom edge sits 16 units above the
        /// bottom. For example, with an 800 by 600 control and a 200 by 40 toolbar, left is 600 −
        /// 200 − 16 = 384 and top is 600 − 40 − 16 = 544.
        /// </summary>
        public void UpdateBorderPosition()
        {
            if (bdSplitScreenToolBar == null || this.ActualWidth == 0 || this.ActualHeight == 0)
            {
                return;
            }

            double x = this.ActualWidth; // 當前容器的寬度（Canvas）
            double y = this.ActualHeight; // 當前容器的高度（Canvas）
            double toolbarWidth = bdSplitScreenToolBar.ActualWidth; // 邊框的寬度
            double toolbarHeight = bdSplitScreenToolBar.ActualHeight; // 邊框的高度
            // Before the toolbar has been measured its actual size is 0, so the declared Height
            // and Width are used instead.
            if (toolbarHeight == 0)
            {
                toolbarHeight = bdSplitScreenToolBar.Height;
            }
            if (toolbarWidth == 0)
            {
                toolbarWidth = bdSplitScreenToolBar.Width;
            }
            double xoff = 16;

            Canvas.SetLeft(bdSplitScreenToolBar, ((x * 3) / 4) - toolbarWidth - xoff);
            Canvas.SetTop(bdSplitScreenToolBar, y - toolbarHeight - xoff);
        }


        /// <summary>
        /// Rebinds to another view model; the DataContextChanged path moves the PropertyChanged
        /// subscription from the old model to the new one. Always returns true.
        /// </summary>
        public bool Initialize(RenderControlViewModel viewmodel)
        {
            renderControlViewModel = viewmodel;
            this.DataContext = renderControlViewModel;

            return true;
        }

        /// <summary>
        /// DataContext must be changed on the UI thread, so calls from other threads are marshalled
        /// through the dispatcher. Clearing it raises DataContextChanged with a null new value,
        /// which detaches this control from the view model's PropertyChanged.
        /// </summary>
        public void CleanUp()
        {
            // Check if currently executing on the UI thread
            if (Application.Current.Dispatcher.CheckAccess())
            {
                this.DataContext = null;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => 
                {
                    this.DataContext = null;
                });
            }
        }

        /// <summary>
        /// Capturing the mouse keeps move and button-up events coming to the panel even when the
        /// pointer leaves it during a fast drag.
        /// </summary>
        private void WrapPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDragging = true;
            clickPosition = e.GetPosition(canvas);
            spTitle.CaptureMouse();
        }

        private void WrapPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentPosition = e.GetPosition(canvas);

                // The offset since the previous move event is applied, and clickPosition is then
                // reset to the current point, so the panel follows the pointer step by step rather
                // than from the original click.
                double deltaX = currentPosition.X - clickPosition.X;
                double deltaY = currentPosition.Y - clickPosition.Y;

                double newLeft = Canvas.GetLeft(spTitle) + deltaX;
                double newTop = Canvas.GetTop(spTitle) + deltaY;

                Canvas.SetLeft(spTitle, newLeft);
                Canvas.SetTop(spTitle, newTop);

                clickPosition = currentPosition;
            }
        }

        private void WrapPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
            spTitle.ReleaseMouseCapture();
        }

        /// <summary>
        /// The title panel is moved only when it lies entirely beyond one side of the image; a
        /// panel that overlaps the image even partly stays where it is. For example, a panel whose
        /// right edge is left of the image's left edge is moved so its left edge meets the image's
        /// left edge.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // 獲取 WrapPanel 和 Image 的位置和尺寸
            Rect wrapPanelRect = new Rect(spTitle.TranslatePoint(new Point(0, 0), canvas), new Size(spTitle.ActualWidth, spTitle.ActualHeight));
            Rect imageRect = new Rect(Image.TranslatePoint(new Point(0, 0), canvas), new Size(Image.ActualWidth, Image.ActualHeight));

            // 檢查 WrapPanel 是否完全在 Image 範圍內
            if (wrapPanelRect.Right < imageRect.Left)
            {
                // WrapPanel 在 Image 左側
                Canvas.SetLeft(spTitle, imageRect.Left);
            }
            else if (wrapPanelRect.Left > imageRect.Right)
            {
                // WrapPanel 在 Image 右側
                Canvas.SetLeft(spTitle, imageRect.Right - spTitle.ActualWidth);
            }

            if (wrapPanelRect.Bottom < imageRect.Top)
            {
                // WrapPanel 在 Image 上方
                Canvas.SetTop(spTitle, imageRect.Top);
            }
            else if (wrapPanelRect.Top > imageRect.Bottom)
            {
                // WrapPanel 在 Image 下方
                Canvas.SetTop(spTitle, imageRect.Bottom - spTitle.ActualHeight);
            }
            // The toolbar is repositioned before it is shown, so it appears at the current control
            // size. Both timers are restarted on every mouse entry.
            UpdateBorderPosition();
            {
                this.renderControlViewModel.IsShowSplitScreenToolBar = true;
                this.renderControlViewModel.RestartTimer("SplitScreen");
                this.renderControlViewModel.RestartTimer("SplitScreenTool");
            }
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Passes the new size to the view model on every size change.
            this.renderControlViewModel.OnChangeSize(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// The cursor's scale and offsets follow the view model that the control shows.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching the old model keeps it from driving cursor updates after the control has
            // switched to another view model.
            if (e.OldValue is RenderControlViewModel oldViewModel)
                oldViewModel.PropertyChanged -= RenderControlViewModel_PropertyChanged;
            if (e.NewValue is RenderControlViewModel newViewModel)
                newViewModel.PropertyChanged += RenderControlViewModel_PropertyChanged;
        }

        private void RenderControlViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ImageWidth":
                case "ImageHeight":
                case "ImageViewWidth":
                case "ImageViewHeight":
                    // Any one of the four dimensions changing triggers a full recompute from all
                    // four current values.
                    UpdateCursorScale((RenderControlViewModel)sender);
                    break;
            }
        }

        /// <summary>
        /// The frame is shown in ImageViewWidth by ImageViewHeight at its own aspect and centred,
        /// so a frame pixel is shown Scale wide and the picture starts Offset frame widths (or
        /// heights) from the Image's corner. Example: a 1920 by 1080 frame in 960 by 960 gives
        /// scale 0.5, OffsetX 0 and OffsetY (960 - 540) / 2 / 540.
        /// </summary>
        private static void UpdateCursorScale(RenderControlViewModel viewModel)
        {
            // A zero or negative frame size would divide by zero, so the previous scale and
            // offsets are kept.
            if (viewModel.ImageWidth <= 0 || viewModel.ImageHeight <= 0) return;
            // The smaller ratio is the axis that limits the fit. For example, 1280 by 720 in 1920
            // by 1200 gives ratios 1.5 and 1.667, so the scale is 1.5, the frame is shown 1920 by
            // 1080, and OffsetY is 60 / 1080.
            double scale = Math.Min(viewModel.ImageViewWidth / viewModel.ImageWidth, viewModel.ImageViewHeight / viewModel.ImageHeight);
            viewModel.ScaleX = scale;
            viewModel.ScaleY = scale;
            // Offsets are expressed as fractions of the displayed picture size, not in view units,
            // and the axis that fills the view gets 0.
            viewModel.OffsetX = (viewModel.ImageViewWidth - viewModel.ImageWidth * scale) / 2 / (viewModel.ImageWidth * scale);
            viewModel.OffsetY = (viewModel.ImageViewHeight - viewModel.ImageHeight * scale) / 2 / (viewModel.ImageHeight * scale);
        }
    }
}
