/*
 * Shows one client's video stream in a WPF view. Frames, cursor shape and mouse position arrive as
 * property-change events from a BeamOpStream and are copied into WriteableBitmaps that the view
 * binds to. Initialize must run first: it subscribes to the stream, reads the reported video size
 * and builds the Rgb24 frame bitmap, and only after it finishes does the frame handler accept
 * data. A size change reported by the stream, or a frame whose byte count disagrees with stride
 * times height, rebuilds the bitmap through IsBufferSizeChanged. Toolbar commands broadcast tuples
 * keyed by ClientID over the MVVM Light messenger, and two one-shot timers reset the toolbar
 * selection and visibility.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BeamOp;
using GalaSoft.MvvmLight.Messaging;
using Windows_Receiver_Test.Model;
using static Windows_Receiver_Test.Model.NotificationMessage;
using NotificationMessage = Windows_Receiver_Test.Model.NotificationMessage;

namespace Windows_Receiver_Test.ViewModel
{
    public class RenderControlViewModel : ViewModelBase
    {
#region Property - Capture Counter
        /// <summary>
        /// Counts frames accepted since the last key frame; the DtEnd setter reads it to compute
        /// FPS and then zeroes it.
        /// </summary>
        public readonly CCounter _counter = new CCounter();

        /// <summary>
        /// Read from _counter on every get, so a binding sees a new value only when a change
        /// notification is raised, and the methods here raise one only in debug mode.
        /// </summary>
        public int CaptureCounter
        {
            get { return _counter.GetCaptureCounter(); }
        }

        /// <summary>
        /// Both are built in the constructor as RelayCommands over ZeroCaptureCounter and
        /// IncrementCaptureCounter.
        /// </summary>
        public ICommand ZeroCaptureCounterCommand { get; }
        public ICommand IncrementCaptureCounterCommand { get; }


        /// <summary>
        /// The notification is skipped unless IsDebug is set, so outside debug mode a bound display
        /// keeps its old value after the reset.
        /// </summary>
        private void ZeroCaptureCounter()
        {
            _counter.ZeroCaptureCounter();
            if (IsDebug) OnPropertyChanged("CaptureCounter");
        }

        /// <summary>
        /// Called once for each frame event that carries a non-null buffer pointer, whether or not
        /// it is a key frame.
        /// </summary>
        private void IncrementCaptureCounter()
        {
            _counter.SetCaptureCounter();
            if (IsDebug) OnPropertyChanged("CaptureCounter");
        }
#endregion

#region Property - elapedtime
        private double _FPS;
        public double FPS
        {
            get { return _FPS; }
            set
            {
                // Rounding happens when the value is stored, so 29.8765 is kept as 29.88.
                this._FPS = Math.Round(value, 2);
                if (IsDebug) this.OnPropertyChanged("FPS");
            }
        }

        /// <summary>
        /// Start of the current measuring window; the DtEnd setter moves it to the current time
        /// after each FPS calculation.
        /// </summary>
        private DateTime dtStart { get; set; } = DateTime.Now;
        private DateTime _DtEnd = DateTime.Now;

        /// <summary>
        /// If start and end are equal the result is zero, and FPS then becomes Infinity, or NaN
        /// when no frames were counted.
        /// </summary>
        public double deltaSeconds => (DtEnd - dtStart).TotalSeconds;

        /// <summary>
        /// Setting this closes a measuring window: FPS is computed from the frames counted since
        /// dtStart, then the counter is zeroed and a new window starts now. For example, 60 frames
        /// over 2.0 seconds gives an FPS of 30.
        /// </summary>
        public DateTime DtEnd
        {
            get { return _DtEnd; }
            set
            {
                _DtEnd = value;
                if (IsDebug) OnPropertyChanged("DtEnd");
                // Must run before the counter is zeroed on the next line, because it reads the
                // count.
                this.FPS = CaptureCounter / deltaSeconds;
                this._counter.ZeroCaptureCounter();
                this.dtStart = DateTime.Now;
            }
        }
#endregion

#region Property - Config
        CLogger CLogger = new CLogger();

        private uint _ClientID;
        public uint ClientID
        {
            get { return _ClientID; }
            set
            {
                // The old ID is kept so that OnPropertyChangedExt is passed both the old and the
                // new value.
                var t = _ClientID;
                this._ClientID = value;
                OnPropertyChangedExt("ClientID", t, value);
            }
        }

        /// <summary>
        /// DeviceName, IPAddress and Port are filled from the stream's ClientInfo in Initialize.
        /// </summary>
        private string _DeviceName = "";
        public string DeviceName
        {
            get { return _DeviceName; }
            set
            {
                _DeviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }

        private string _IPAddress = "";
        public string IPAddress
        {
            get { return _IPAddress; }
            set
            {
                _IPAddress = value;
                OnPropertyChanged("IPAddress");
            }
        }

        private uint _Port;
        public uint Port
        {
            get { return _Port; }
            set
            {
                _Port = value;
                OnPropertyChanged("Port");
            }
        }

        /// <summary>
        /// 顯示在畫面上的圖片
        /// </summary>
        public WriteableBitmap ImageSource
        {
            // The choice depends only on IsStarted: the live frame bitmap while the stream is
            // started, the logo otherwise. bUseLogo and IsNeedRender only raise the notification
            // that makes bindings call this getter again.
            get
            {
                if (this.IsStarted)
                {
                    return _bitmap;
                }
                else
                {
                    return ImageSource_Logo;
                }
            }
        }

        /// <summary>
        /// Loaded once at construction from an application resource and wrapped in a
        /// WriteableBitmap, so both branches of ImageSource return the same type.
        /// </summary>
        public WriteableBitmap ImageSource_Logo { get; } = new WriteableBitmap(new BitmapImage(new Uri("pack://application:,,,/Resources/DalviLio-Wallpaper-4k.png")));

        private bool _bUseLogo = true;
        /// <summary>
        /// Set false on every frame that has a buffer and true when a frame arrives without one.
        /// Only the switch to true raises an ImageSource notification, because frame writes raise
        /// their own.
        /// </summary>
        public bool bUseLogo
        {
            get { return _bUseLogo; }
            set
            {
                if (_bUseLogo != value)
                {
                    _bUseLogo = value;
                    if (_bUseLogo)
                    {
                        OnPropertyChanged("ImageSource");
                    }
                }
            }
        }

        /// <summary>
        /// The Rgb24 bitmap that frames are written into. It is replaced each time InitializeBitmap
        /// runs, so bindings pick up the new instance only through an ImageSource notification.
        /// </summary>
        private WriteableBitmap _bitmap;

        /// <summary>
        /// Managed copy buffer of ImageStride times ImageHeight bytes, reallocated with the bitmap;
        /// at 1920 by 1080 with a stride of 5760 it holds 6,220,800 bytes.
        /// </summary>
        private byte[] _buffer;
        private bool _IsDebug;

        /// <summary>
        /// Set by the constructor from the presence of a marker file; it gates the notifications
        /// for the capture counter, FPS, DtEnd and AspectRatio.
        /// </summary>
        public bool IsDebug
        {
            get { return _IsDebug; }
            set
            {
                if (_IsDebug != value)
                {
                    _IsDebug = value;
                    OnPropertyChanged("IsDebug");
                }
            }
        }

        private bool _IsNeedRender = true;
        /// <summary>
        /// Changing this also raises ImageSource so the view re-reads the image; it is cleared on
        /// disconnect, in CleanUp and in Close.
        /// </summary>
        public bool IsNeedRender
        {
            get { return _IsNeedRender; }
            set
            {
                if (_IsNeedRender != value)
                {
                    _IsNeedRender = value;
                    OnPropertyChanged("IsNeedRender");
                    OnPropertyChanged("ImageSource");
                }
            }
        }

        /// <summary>
        /// Holds the toolbar X at index 0 and Y at index 1, backing SplitScreenToolBarX and
        /// SplitScreenToolBarY.
        /// </summary>
        private double[] _SplitScreenToolBarPos = new double[2];
        private double _FloatPosX;
        public double FloatPosX
        {
            get { return _FloatPosX; }
            set
            {
                if (_FloatPosX != value)
                {
                    _FloatPosX = value;
                    OnPropertyChanged("FloatPosX");
                }
            }
        }

        private double _FloatPosY;
        public double FloatPosY
        {
            get { return _FloatPosY; }
            set
            {
                if (_FloatPosY != value)
                {
                    _FloatPosY = value;
                    OnPropertyChanged("FloatPosY");
                }
            }
        }

        /// <summary>
        /// Hidden again by _resetSplitScreenToolTimer five seconds after
        /// RestartTimer("SplitScreenTool") was last called.
        /// </summary>
        private bool _IsShowSplitScreenToolBar;
        public bool IsShowSplitScreenToolBar
        {
            get { return _IsShowSplitScreenToolBar; }
            set
            {
                _IsShowSplitScreenToolBar = value;
                OnPropertyChanged("IsShowSplitScreenToolBar");
            }
        }

        public double SplitScreenToolBarX
        {
            get { return _SplitScreenToolBarPos[0]; }
            set
            {
                if (_SplitScreenToolBarPos[0] != value)
                {
                    _SplitScreenToolBarPos[0] = value;
                    OnPropertyChanged("SplitScreenToolBarX");
                }
            }
        }

        public double SplitScreenToolBarY
        {
            get { return _SplitScreenToolBarPos[1]; }
            set
            {
                if (_SplitScreenToolBarPos[1] != value)
                {
                    _SplitScreenToolBarPos[1] = value;
                    OnPropertyChanged("SplitScreenToolBarY");
                }
            }
        }
        /// <summary>
        /// Size of the view area, set through OnChangeSize; separate from ImageWidth and
        /// ImageHeight, which are the frame size in pixels.
        /// </summary>
        private double _ImageViewWidth = 1920;
        public double ImageViewWidth
        {
            get { return _ImageViewWidth; }
            set
            {
                if (_ImageViewWidth != value)
                {
                    _ImageViewWidth = value;
                    OnPropertyChanged("ImageViewWidth");
                }
            }
        }

        private double _ImageViewHeight = 1080;
        public double ImageViewHeight
        {
            get { return _ImageViewHeight; }
            set
            {
                if (_ImageViewHeight != value)
                {
                    _ImageViewHeight = value;
                    OnPropertyChanged("ImageViewHeight");
                }
            }
        }

        /// <summary>
        /// NumOfReceived and NumOfDecode are copied from the stream's video info event; their
        /// setters notify every time, even when the value is unchanged.
        /// </summary>
        private uint _NumOfReceived;
        public uint NumOfReceived
        {
            get { return _NumOfReceived; }
            set
            {
                _NumOfReceived = value;
                OnPropertyChanged("NumOfReceived");
            }
        }

        private uint _NumOfDecode;
        public uint NumOfDecode
        {
            get { return _NumOfDecode; }
            set
            {
                _NumOfDecode = value;
                OnPropertyChanged("NumOfDecode");
            }
        }
        /// <summary>
        /// Frame width in pixels; it starts at 1920 and is replaced by the size the stream reports.
        /// </summary>
        private int _ImageWidth = 1920;
        public int ImageWidth
        {
            get { return _ImageWidth; }
            set
            {
                if (_ImageWidth != value)
                {
                    _ImageWidth = value;
                    OnPropertyChanged("ImageWidth");
                    // The stride is always three bytes per pixel with no row padding, which
                    // matches the Rgb24 bitmaps created below. A width of 1920 gives a stride of
                    // 5760.
                    this.ImageStride = (this.ImageWidth * 3);
                }
            }
        }

        private int _ImageHeight = 1080;
        /// <summary>
        /// Changing the height leaves ImageStride alone, since the stride depends only on width.
        /// </summary>
        public int ImageHeight
        {
            get { return _ImageHeight; }
            set
            {
                if (_ImageHeight != value)
                {
                    _ImageHeight = value;
                    OnPropertyChanged("ImageHeight");
                }
            }
        }

        /// <summary>
        /// Set from the bitmap's format each time InitializeBitmap runs; Rgb24 gives 24.
        /// </summary>
        private int _BitsPerPixel;
        public int BitsPerPixel
        {
            get { return _BitsPerPixel; }
            set
            {
                if (_BitsPerPixel != value)
                {
                    _BitsPerPixel = value;
                    OnPropertyChanged("BitsPerPixel");
                    // Because of this line, the first InitializeBitmap, which moves BitsPerPixel
                    // from 0 to 24, also fills in ImageStride even when the width never left its
                    // 1920 default. The stride stays at three bytes per pixel whatever value is
                    // stored here.
                    this.ImageStride = (this.ImageWidth * 3);
                }
            }
        }

        private int _ImageStride;
        /// <summary>
        /// Row length in bytes, used by every frame WritePixels call and by the size check against
        /// DataSize; each change is also written to the console.
        /// </summary>
        public int ImageStride
        {
            get { return _ImageStride; }
            set
            {
                if (_ImageStride != value)
                {
                    _ImageStride = value;
                    OnPropertyChanged("ImageStride");
                    Console.WriteLine("ImageStride = ImageWidth * 3");
                    Console.WriteLine(string.Format("{0} = {1} * 3", this.ImageStride, this.ImageWidth));
                }
            }
        }

        private bool _IsBufferSizeChanged;
        /// <summary>
        /// Setting this to true rebuilds the bitmap at once. InitializeBitmap runs through
        /// Dispatcher.Invoke, which runs inline on the UI thread and otherwise waits, and it sets
        /// the flag back to false before this setter returns. While the flag is true, the frame
        /// handler drops incoming frames.
        /// </summary>
        public bool IsBufferSizeChanged
        {
            get { return _IsBufferSizeChanged; }
            set
            {
                if (_IsBufferSizeChanged != value)
                {
                    _IsBufferSizeChanged = value;
                    OnPropertyChanged("IsBufferSizeChanged");
                    if (_IsBufferSizeChanged) this.InitializeBitmap();
                }
            }
        }

        private bool _Shutdown;
        /// <summary>
        /// Set by Close; once it is true, the frame handler ignores frame events.
        /// </summary>
        public bool Shutdown
        {
            get { return _Shutdown; }
            set
            {
                if (_Shutdown != value)
                {
                    _Shutdown = value;
                    OnPropertyChanged("Shutdown");
                }
            }
        }

        private bool _IsInitialized;
        /// <summary>
        /// Cleared during Initialize until the bitmap is built; frames are ignored while it is
        /// false.
        /// </summary>
        public bool IsInitialized
        {
            get { return _IsInitialized; }
            set
            {
                if (_IsInitialized != value)
                {
                    _IsInitialized = value;
                    OnPropertyChanged("IsInitialized");
                }
            }
        }

        /// <summary>
        /// Height divided by width, recomputed whenever the frame size changes; 1080 over 1920
        /// gives 0.5625.
        /// </summary>
        private double _AspectRatio = 1080.0 / 1920.0;
        /// <summary>
        /// 縱橫比
        /// </summary>
        public double AspectRatio
        {
            get { return _AspectRatio; }
            set
            {
                _AspectRatio = value;
                if (IsDebug) OnPropertyChanged("AspectRatio");
            }
        }
        #endregion

        #region Property - UI Communication
        /// <summary>
        /// Previous selection, stored on each change of the index.
        /// </summary>
        private int oldSplitScreenToolSelectedIndex = -1;
        private int _SplitScreenToolSelectedIndex = -1;
        /// <summary>
        /// SplitScreenTool 的 ToolSelectedIndex
        /// </summary>
        public int SplitScreenToolSelectedIndex
        {
            get
            {
                return _SplitScreenToolSelectedIndex;
            }
            set
            {
                // Equal values return early, so setting the same index again neither notifies nor
                // restarts the one-second timer.
                if (value == _SplitScreenToolSelectedIndex) return;
                oldSplitScreenToolSelectedIndex = _SplitScreenToolSelectedIndex;
                _SplitScreenToolSelectedIndex = value;
                OnPropertyChanged(nameof(SplitScreenToolSelectedIndex));
                // Each new selection restarts a one-shot timer. When it fires, the index is set to
                // -1, which is itself a change and restarts the timer once more; the next elapse
                // finds -1 already set and stops there.
                RestartTimer(nameof(SplitScreenToolSelectedIndex));
            }
        }

        /// <summary>
        /// One-shot timer of one second, created in the constructor; it clears the toolbar
        /// selection.
        /// </summary>
        System.Timers.Timer _resetSplitScreenToolSelectedIndexTimer;

        System.Timers.Timer _resetSplitScreenToolTimer;
        /// <summary>
        /// Restarts one of the two timers by name. Stop followed by Start begins a fresh countdown,
        /// so repeated calls keep pushing the elapse back; unknown names do nothing.
        /// </summary>
        public void RestartTimer(string objName)
        {
            switch (objName)
            {
                case "SplitScreenTool":
                    _resetSplitScreenToolTimer.Stop();
                    _resetSplitScreenToolTimer.Start();
                    break;
                case "SplitScreenToolSelectedIndex":
                    _resetSplitScreenToolSelectedIndexTimer.Stop();
                    _resetSplitScreenToolSelectedIndexTimer.Start();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this property change and
        /// its notification come from that thread.
        /// </summary>
        private void ResetTimerElapsed(object sender, ElapsedEventArgs e)
        {
            SplitScreenToolSelectedIndex = -1;
        }

        /// <summary>
        /// Also runs on a thread-pool thread, and hides the toolbar five seconds after the last
        /// restart.
        /// </summary>
        private void ResetSplitScreenToolTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.IsShowSplitScreenToolBar = false;
        }
        #endregion

        #region Property - Render Buffer
        /// <summary>
        /// 控制畫面無用更新
        /// </summary>
        Mutex mUpdateMtx = new Mutex();
        /// <summary>
        /// Last property block passed to the public setter below.
        /// </summary>
        BeamOpStreamProperty _BeamOpStreamProperty { get; set; } = new BeamOpStreamProperty();
        /// <summary>
        /// Setting this from a non-UI thread with a non-null RvBufferPtr copies that frame into the
        /// bitmap. The copy runs synchronously on the UI thread through Dispatcher.Invoke, so the
        /// native buffer is read before the setter returns. A call made on the UI thread, while a
        /// resize is pending, or with no running Application only stores the value.
        /// </summary>
        public BeamOpStreamProperty BeamOpStreamProperty
        {
            get => _BeamOpStreamProperty;
            set
            {
                _BeamOpStreamProperty = value;
                if (!IsBufferSizeChanged && Application.Current != null)
                {
                    if (!Application.Current.Dispatcher.CheckAccess())
                    {
                        if (_BeamOpStreamProperty.RvBufferPtr != IntPtr.Zero)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                           {
                               try
                               {
                                   // Checked again inside the UI callback because another caller
                                   // may have replaced _BeamOpStreamProperty in the meantime.
                                   if (_BeamOpStreamProperty.RvBufferPtr != IntPtr.Zero)
                                   {
                                       // The same stride-times-height check as the frame handler:
                                       // on a mismatch the size is taken from the stream and the
                                       // bitmap is rebuilt through IsBufferSizeChanged.
                                       if (_BeamOpStreamProperty.DataSize != (ImageStride * ImageHeight))
                                       {
                                           CLogger.LogConsole(nameof(RenderControlViewModel), "CompositionTarget_Rendering", string.Format("大小不同 ImageWidth({0}) ImageHeight({1}) ImageStride({2}) {3}!= DataSize({4})", ImageWidth, ImageHeight, ImageStride, ImageStride * ImageHeight, _BeamOpStreamProperty.DataSize));
                                           ImageWidth = mybeamopstream.mVideoWidth;
                                           ImageHeight = mybeamopstream.mVideoHeight;
                                           IsBufferSizeChanged = true;
                                           AspectRatio = (double)ImageHeight / (double)ImageWidth;
                                       }
                                       else
                                       {
                                           _bitmap.WritePixels(new Int32Rect(0, 0, ImageWidth, ImageHeight), _BeamOpStreamProperty.RvBufferPtr,
                                                    _BeamOpStreamProperty.DataSize,
                                                    ImageStride);
                                       }
                                       _bitmap.WritePixels(new Int32Rect(0, 0, ImageWidth, ImageHeight), _BeamOpStreamProperty.RvBufferPtr,
                                                _BeamOpStreamProperty.DataSize,
                                                ImageStride);
                                   }
                                   else
                                   {
                                       _bitmap.WritePixels(new Int32Rect(0, 0, ImageWidth, ImageHeight), _buffer,
                                                ImageStride,
                                                0);
                                   }
                                   // Raised after the write so that bindings show the updated
                                   // frame.
                                   this.OnPropertyChanged(nameof(ImageSource));
                               }
                               catch (Exception ex)
                               {
                                   // Errors are logged with the sizes involved and not rethrown,
                                   // so one bad frame does not stop later ones.
                                   CLogger.LogConsole(nameof(RenderControlViewModel), "CompositionTarget_Rendering", string.Format("ImageWidth({0}) ImageHeight({1}) ImageStride({2}) DataSize({3})", ImageWidth, ImageHeight, ImageStride, _BeamOpStreamProperty.DataSize));
                                   CLogger.LogConsole(nameof(RenderControlViewModel), "CompositionTarget_Rendering", "Exception " + ex.Message + ":\r\n" + ex.StackTrace);
                               }
                           });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Source of frames and events; set by Initialize, detached by CleanUp and Close, and
        /// disposed by Close.
        /// </summary>
        public BeamOpStream mybeamopstream;
        /// <summary>
        /// True only between Lock and Unlock in UpdateBitmap.
        /// </summary>
        private bool _isBitmapLocked = false;

        /// <summary>
        /// Central handler for the stream's events. It reads the changed property from the sender
        /// by reflection and acts only on NotifyBeamOpStreamPropertyChange, whose value is a
        /// BeamOpStreamProperty naming the event in PropertyName. Events for another ClientID are
        /// ignored.
        /// </summary>
        private void OnBeamOpStreamPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs for every property name, before the name filter below.
            var sourceValue = sender.GetType().GetProperty(e.PropertyName).GetValue(sender);
            if (e.PropertyName == nameof(BeamOpStream.NotifyBeamOpStreamPropertyChange))
            {
                var property = sourceValue as BeamOpStreamProperty;
                if (property.ClientID != this.ClientID) return;
                switch (property.PropertyName)
                {
                    // Reported video configuration: the size comes from the event and the bitmap
                    // is rebuilt at it. ImageWidth is set first so that ImageStride already
                    // matches when the rebuild allocates the buffer.
                    case "OnStreamServiceHandleVideoConfigChanged":
                        ImageWidth = property.Width;
                        ImageHeight = property.Height;
                        AspectRatio = (double)ImageHeight / (double)ImageWidth;
                        IsBufferSizeChanged = true;
                        CLogger.LogConsole(nameof(RenderControlViewModel), "OnStreamServiceHandleVideoConfigChanged", string.Format("ImageWidth:{0}, ImageHeight:{1}", ImageWidth, ImageHeight));
                        break;
                    case "OnStreamServiceHandleVideoSizeChanged":
                        ImageWidth = property.Width;
                        ImageHeight = property.Height;
                        // The mutex is held across the rebuild, and this is the only place in the
                        // class that acquires it. A mutex is owned by its thread, so WaitOne and
                        // ReleaseMutex must stay on the same thread, as they do here.
                        mUpdateMtx.WaitOne();
                        IsBufferSizeChanged = true;
                        AspectRatio = (double)ImageHeight / (double)ImageWidth;
                        CLogger.LogConsole(nameof(RenderControlViewModel), "OnStreamServiceHandleVideoSizeChanged", string.Format("ImageWidth:{0}, ImageHeight:{1}", ImageWidth, ImageHeight));
                        mUpdateMtx.ReleaseMutex();
                        break;

                    case "OnStreamServiceHandleVideoDataPtr":
                        // Frames are dropped after Close, before Initialize completes, and while a
                        // rebuild is pending.
                        if (Shutdown) return;
                        if (!IsInitialized) return;
                        if (IsBufferSizeChanged) return;

                        if (property.RvBufferPtr != IntPtr.Zero)
                        {
                            // Live data is arriving, so the logo flag is cleared; the counter
                            // counts every such frame, key or not.
                            this.bUseLogo = false;
                            IncrementCaptureCounter();

                            if (property.IsKeyFrame)
                            {
                                // Each key frame closes the FPS window, so FPS is the number of
                                // frames since the previous key frame divided by the seconds
                                // between them.
                                this.DtEnd = DateTime.Now;
                            }

                            // A frame whose byte count differs from stride times height would
                            // overrun or underfill the bitmap. The size is taken from the stream,
                            // the bitmap is rebuilt at it, and the frame is discarded.
                            if (property.DataSize != (ImageStride * ImageHeight))
                            {
                                ImageWidth = mybeamopstream.mVideoWidth;
                                ImageHeight = mybeamopstream.mVideoHeight;
                                AspectRatio = (double)ImageHeight / (double)ImageWidth;
                                this.IsBufferSizeChanged = true;
                                return;
                            }

                            // Invoke blocks this stream thread until the copy onto the bitmap is
                            // done, so the native buffer is read before the handler returns. The
                            // null-conditional call skips the write if no bitmap is set.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                _bitmap?.WritePixels(new Int32Rect(0, 0, ImageWidth, ImageHeight), property.RvBufferPtr,
                                                        property.DataSize,
                                                        ImageStride);
                            });
                            // Raised from the stream thread after the UI-thread write has
                            // finished.
                            this.OnPropertyChanged(nameof(ImageSource));
                        }
                        else
                        {
                            // A frame without a buffer pointer turns the logo flag back on, which
                            // raises ImageSource.
                            this.bUseLogo = true;
                        }
                        break;

                    case "OnStreamServiceHandleVideoInfor":
                        this.NumOfReceived = property.NumOfReceived;
                        this.NumOfDecode = property.NumOfDecode;
                        break;
                    case "OnStreamServiceHandleAudioInfor":
                        break;
                    case "OnServerHandleConnectionDisconnected":
                        // A disconnect stops rendering through IsNeedRender; IsStarted keeps its
                        // value until a stop event arrives.
                        this.IsNeedRender = false;
                        break;
                    case "OnServerHandleStreamStarted":
                        // Start and stop flip IsStarted, whose setter also refreshes ImageSource
                        // and PlaybackState, swapping between the frame bitmap and the logo.
                        this.IsStarted = true;
                        break;
                    case "OnServerHandleStreamPaused":
                        break;
                    case "OnServerHandleStreamResumed":
                        break;
                    case "OnServerHandleStreamStopped":
                        this.IsStarted = false;
                        break;
                    case "OnServerHandleStreamMuted":
                        // Records the mute state reported by the stream; MuteCommand sends this
                        // value out.
                        this.IsMuted = true;
                        Console.WriteLine(string.Format("[SplitScreen]][OnBeamOpModelPropertyChanged]OnServerHandleStreamMuted({0})", this.ClientID));
                        break;
                    case "OnServerHandleStreamUnmuted":
                        this.IsMuted = false;
                        Console.WriteLine(string.Format("[SplitScreen]][OnBeamOpModelPropertyChanged]OnServerHandleStreamUnmuted({0})", this.ClientID));
                        break;
                    case "OnStreamServiceHandleHIDMouseEvent":
                        {
                            ManagedMouseEvent mouse = property.PropertyValueMouseEvent;
                            // Position and cursor shape are processed only when the event carries
                            // cursor bytes; other mouse events leave MousePosX and MousePosY
                            // unchanged.
                            if (mouse.Cursor_dataSize > 0)
                            {
                                // 依位移比例計算
                                float x = mouse.x;
                                float y = mouse.y;

                                // 縮放到矩形
                                if (!IsFullScreen)
                                {
                                    // x and y are fractions of the frame and are scaled to pixels
                                    // here. Outside full screen the offset is added and ScaleX or
                                    // ScaleY corrects for display scaling, so x of 0.5 with
                                    // OffsetX 0, ScaleX 1 and a width of 1920 gives 960.
                                    MousePosX = (x + OffsetX) * ImageWidth * ScaleX;
                                    MousePosY = (y + OffsetY) * ImageHeight * ScaleY;
                                }
                                else
                                {
                                    // In full screen the fraction maps straight to frame pixels,
                                    // with no offset or scaling.
                                    MousePosX = x * ImageWidth;
                                    MousePosY = y * ImageHeight;
                                }
                                // UI Thread
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        // An unchanged cursor skips the size check and the pixel
                                        // copy entirely. The position was updated before this
                                        // point, so the cursor still moves.
                                        int cursorHash = ComputeCursorHash(mouse.CursorPtr, mouse.Cursor_dataSize);
                                        if (cursorHash == _lastCursorHash)
                                            return;  // Cursor 沒變，不需要重建 bitmap
                                        _lastCursorHash = cursorHash;
                                        // 不同的 Client 會有不同大小的 Cursor
                                        if (_bitmapCursor == null || CursorWidth != mouse.Cursor_width || CursorHeight != mouse.Cursor_height)
                                        {
                                            CursorWidth = mouse.Cursor_width;
                                            CursorHeight = mouse.Cursor_height;
                                            // Setting this runs InitializeCursorBitmap, whose
                                            // Invoke runs inline on this UI thread and clears the
                                            // flag again. The check below therefore passes, and
                                            // the new cursor is written in the same call.
                                            IsCursorBufferSizeChanged = true;
                                        }
                                        if (!IsCursorBufferSizeChanged)
                                        {
                                            // The stride is four bytes per pixel for Bgra32, so a
                                            // cursor 32 pixels wide has a stride of 128.
                                            _bitmapCursor.WritePixels(
                                                new Int32Rect(0, 0, CursorWidth, CursorHeight),
                                                mouse.CursorPtr,
                                                mouse.Cursor_dataSize,
                                                CursorStride);
                                            OnPropertyChanged("CursorImageSource");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors are written to the console, and later events are
                                        // still handled.
                                        Console.WriteLine("OnStreamServiceHandleHIDMouseEvent:Exception " + ex.Message + ":\r\n" + ex.StackTrace);
                                    }
                                });
                            }
                            break;
                        }
                    default:
                        // Event names not listed above are logged with their client ID and
                        // otherwise ignored.
                        CLogger.LogConsole(nameof(RenderControlViewModel), "OnBeamOpStreamPropertyChanged", string.Format("{0}({1})", property.PropertyName, property.ClientID));
                        break;
                }
            }
        }

        /// <summary>
        /// 取得更新畫面之 Buffer
        /// </summary>
        private void UpdateBitmap_Back()
        {
            // Rebuilds the bitmap and buffer asynchronously through BeginInvoke, so the caller
            // returns before the new bitmap exists, and IsBufferSizeChanged is cleared only when
            // the queued work runs.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _bitmap.Lock();

                _bitmap = new WriteableBitmap(
                    ImageWidth,
                    ImageHeight,
                    96, 96, PixelFormats.Rgb24,
                    null);
                BitsPerPixel = _bitmap.Format.BitsPerPixel;

                _bitmap.Unlock();

                _buffer = new byte[this.ImageStride * ImageHeight];

                this.IsBufferSizeChanged = false;
            }));
        }

        /// <summary>
        /// Copies one frame from native memory into the bitmap on the UI thread in two steps:
        /// native buffer to _buffer, then _buffer to the back buffer. Exactly _buffer.Length bytes
        /// are read, so intPtr must point to at least ImageStride times ImageHeight bytes.
        /// </summary>
        private void UpdateBitmap(IntPtr intPtr)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_bitmap == null)
                {
                    CLogger.LogConsole(nameof(RenderControlViewModel), "UpdateBitmap", "Bitmap is null.");
                    return;
                }

                _bitmap.Lock();
                _isBitmapLocked = true;
                try
                {
                    Marshal.Copy(intPtr, _buffer, 0, _buffer.Length);
                    Marshal.Copy(_buffer, 0, _bitmap.BackBuffer, _buffer.Length);
                    // The whole frame is marked dirty so that WPF redraws it on Unlock.
                    _bitmap.AddDirtyRect(new Int32Rect(0, 0, ImageWidth, ImageHeight));
                }
                catch (Exception ex)
                {
                    CLogger.LogConsole(nameof(RenderControlViewModel), "UpdateBitmap", "Exception " + ex.Message + "\r\n" + ex.StackTrace);
                }
                finally
                {
                    // Unlocking in finally keeps the bitmap usable even when a copy throws.
                    _bitmap.Unlock();
                    _isBitmapLocked = false;
                }
            });
        }

        /// <summary>
        /// Builds a new Rgb24 bitmap and a matching byte buffer at the current frame size on the UI
        /// thread, then clears IsBufferSizeChanged. Invoke waits for this work, so the new bitmap
        /// exists when the method returns.
        /// </summary>
        private void InitializeBitmap()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {

                _bitmap = new WriteableBitmap(
                   ImageWidth,
                   ImageHeight,
                   96, 96, PixelFormats.Rgb24,
                   null);
                // Setting BitsPerPixel can update ImageStride, and it does so before the buffer is
                // sized from that stride.
                BitsPerPixel = _bitmap.Format.BitsPerPixel;

                _buffer = new byte[this.ImageStride * ImageHeight];

                this.IsBufferSizeChanged = false;
            });
        }

        /// <summary>
        /// Stops rendering and detaches from the stream's events, but leaves the stream open,
        /// unlike Close.
        /// </summary>
        internal void CleanUp()
        {
            this.IsNeedRender = false;
            if (mybeamopstream != null)
            {
                // A new delegate for the same method and instance equals the one added in
                // Initialize, so this removes that subscription.
                mybeamopstream.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnBeamOpStreamPropertyChanged);
            }
        }

        /// <summary>
        /// Final shutdown. Shutdown is set first, so the frame handler drops any events still in
        /// flight; then the handler is detached and the stream disposed.
        /// </summary>
        internal void Close()
        {
            this.Shutdown = true;
            this.IsNeedRender = false;
            if (mybeamopstream != null)
            {
                Console.WriteLine(string.Format("#{0} Close", ClientID));
                mybeamopstream.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnBeamOpStreamPropertyChanged);
                mybeamopstream.Dispose();
            }
        }

        /// <param name="width"></param>
        /// <param name="height"></param>
        public void OnChangeSize(double width, double height)
        {
            // Stores the view size on the UI thread. Invoke waits, so the values are set when the
            // method returns, whichever thread calls it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ImageViewWidth = width;
                ImageViewHeight = height;
            });
        }

        /// <summary>
        /// Connects this view model to one client's stream and builds the frame bitmap at the
        /// stream's reported size. It returns false if any step throws, leaving IsInitialized
        /// false; calling it again repeats the setup.
        /// </summary>
        public bool Initialize(uint clientID, BeamOpStream beamOpStream)
        {
            var result = true;
            try
            {
                // Cleared first so the frame handler drops frames until setup completes.
                if (IsInitialized) IsInitialized = false;

                this.ClientID = clientID;
                this.mybeamopstream = beamOpStream;
                // Removing before adding keeps a single subscription when Initialize runs again on
                // the same stream; removing a handler that is not attached does nothing.
                this.mybeamopstream.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(this.OnBeamOpStreamPropertyChanged);
                this.mybeamopstream.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.OnBeamOpStreamPropertyChanged);

                var streamInfo = beamOpStream.ClientInfo;
                this.DeviceName = streamInfo.Name;
                this.IPAddress = streamInfo.IP;
                this.Port = streamInfo.port;

                // Width is set before the build so that ImageStride already matches when
                // InitializeBitmap sizes the buffer.
                ImageWidth = mybeamopstream.mVideoWidth;
                ImageHeight = mybeamopstream.mVideoHeight;

                this.InitializeBitmap();
                this.IsNeedRender = true;

                // Set last; frames are accepted from this point on.
                this.IsInitialized = true;

            }
            catch (Exception ex)
            {
                CLogger.LogConsole(nameof(RenderControlViewModel), nameof(Initialize), "Exception " + ex.Message + "\r\n" + ex.StackTrace);
                result = false;
            }

            return result;
        }
        #endregion

        #region Property - Full Screen Action
        private bool _IsFullScreen;
        /// <summary>
        /// Toggled by FullScreenCommand and cleared when another client announces full screen; it
        /// also selects how mouse coordinates are mapped.
        /// </summary>
        public bool IsFullScreen
        {
            get { return _IsFullScreen; }
            set
            {
                _IsFullScreen = value;
                OnPropertyChanged("IsFullScreen");
            }
        }
        private bool _CanFullScreen;
        public bool CanFullScreen
        {
            get { return _CanFullScreen; }
            set
            {
                _CanFullScreen = value;
                OnPropertyChanged("CanFullScreen");
            }
        }

        private bool _IsMuted;
        public bool IsMuted
        {
            get { return _IsMuted; }
            set
            {
                _IsMuted = value;
                OnPropertyChanged("IsMuted");
            }
        }

        private bool _IsStarted;
        public bool IsStarted
        {
            get { return _IsStarted; }
            set
            {
                _IsStarted = value;
                OnPropertyChanged("IsStarted");
                OnPropertyChanged("ImageSource");
                OnPropertyChanged("PlaybackState");
            }
        }

        private bool _IsRemoteView;
        public bool IsRemoteView
        {
            get { return _IsRemoteView; }
            set
            {
                _IsRemoteView = value;
                OnPropertyChanged("IsRemoteView");
            }
        }

        #endregion


        #region Controller
        /// <summary>
        /// Reports the action the control offers rather than the current state: Play while stopped,
        /// Stop while started.
        /// </summary>
        public PlaybackState PlaybackState
        {
            get
            {
                if (!_IsStarted) return PlaybackState.Play;
                else return PlaybackState.Stop;
            }
        }

        /// <summary>
        /// Each read creates a new RelayCommand; CanExecute always returns true, as it does for the
        /// mute and stop commands.
        /// </summary>
        public ICommand FullScreenCommand { get { return new RelayCommand(FullScreenCommand_Execute, FullScreenCommand_CanExecute); } }
        public bool FullScreenCommand_CanExecute()
        {
            return true;
        }
        /// <summary>
        /// Toggles full screen locally, then broadcasts the client ID with the new state. Selecting
        /// toolbar index 2 starts the one-second reset.
        /// </summary>
        public void FullScreenCommand_Execute()
        {
            IsFullScreen = !IsFullScreen;
            var msg = new Tuple<uint, bool>(ClientID, IsFullScreen);
            SendNotificationMessage(msg, "FullScreenCommand", eMsgType.eTuple);
            SplitScreenToolSelectedIndex = 2;
        }

        public ICommand MuteCommand { get { return new RelayCommand(MuteCommand_Execute, MuteCommand_CanExecute); } }
        public bool MuteCommand_CanExecute()
        {
            return true;
        }
        public void MuteCommand_Execute()
        {
            // Sends the current mute state together with the client ID, not a toggled value;
            // IsMuted itself changes only when the stream reports muted or unmuted.
            var msg = new Tuple<uint, bool>(ClientID, IsMuted);
            SendNotificationMessage(msg, "MuteCommand", eMsgType.eTuple);
            SplitScreenToolSelectedIndex = 1;
        }

        public ICommand StopCommand { get { return new RelayCommand(StopCommand_Execute, StopCommand_CanExecute); } }
        public bool StopCommand_CanExecute()
        {
            return true;
        }
        /// <summary>
        /// The message carries the inverse of IsStarted, asking to start a stopped stream and to
        /// stop a running one. IsStarted changes only when the stream reports it.
        /// </summary>
        public void StopCommand_Execute()
        {
            // 反過來
            var msg = new Tuple<uint, bool>(ClientID, !IsStarted);
            SendNotificationMessage(msg, "StopCommand", eMsgType.eTuple);
            SplitScreenToolSelectedIndex = 0;
        }
        /// <summary>
        /// Auto-property without change notification, separate from NumOfDecode, which is set from
        /// stream events.
        /// </summary>
        public int NumOfDecoded { get; set; }
        #endregion

        #region Union Messenger
        /// <summary>
        /// 發送訊息
        /// </summary>
        /// <param name="target">訊息內容</param>
        /// <param name="msgName">訊息名稱</param>
        /// <param name="msgType">訊息格式</param>
        private void SendNotificationMessage(object target, string msgName, eMsgType msgType = eMsgType.eObject)
        {
            // Wraps the payload in a NotificationModel and sends its Pointer. The model is
            // disposed once Send returns, so receivers read the content during delivery, as
            // HandleMessage does. Exceptions are logged to the console.
            try
            {
                using (var model = new NotificationModel(target))
                {
                    NotificationMessage msg = new NotificationMessage()
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = model.Pointer
                    };
                    Messenger.Default.Send<NotificationMessage>(msg);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendNotificationMessage exception:" + ex.Message + ":\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// 訊息接收
        /// </summary>
        /// <param name="msgobj">訊息內容</param>
        private void HandleMessage(NotificationMessage msgobj)
        {

            // The content is converted to a GCHandle and its Target gives back the object. This
            // conversion runs for every message before its name is checked.
            GCHandle targets = (GCHandle)msgobj.MsgContent;
            string content = msgobj.MsgName;
            switch (content)
            {
                case "CloseMainWindow":
                    {
                        this.Close();
                        break;
                    }
                case "OnFullScreenChange":
                    {
                        // Another client's full-screen announcement clears this one's; an
                        // announcement from this same client leaves it unchanged.
                        var item = (Tuple<uint, bool>)targets.Target;
                        if (item.Item1 != ClientID)
                        {
                            this.IsFullScreen = false;
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        public RenderControlViewModel()
        {
            ZeroCaptureCounterCommand = new RelayCommand(ZeroCaptureCounter);
            IncrementCaptureCounterCommand = new RelayCommand(IncrementCaptureCounter);

            // AutoReset false makes both timers one-shot, so each Start yields a single Elapsed:
            // one second for the selection, five seconds for the toolbar.
            _resetSplitScreenToolSelectedIndexTimer = new System.Timers.Timer(1000);
            _resetSplitScreenToolSelectedIndexTimer.AutoReset = false;
            _resetSplitScreenToolSelectedIndexTimer.Elapsed += new ElapsedEventHandler(ResetTimerElapsed);

            _resetSplitScreenToolTimer = new System.Timers.Timer(5000);
            _resetSplitScreenToolTimer.AutoReset = false;
            _resetSplitScreenToolTimer.Elapsed += new ElapsedEventHandler(ResetSplitScreenToolTimerElapsed);

            // Debug mode is on when a file named astros.debug sits in the executable's folder.
            var folder = new DirectoryInfo(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
            var files = folder.GetFiles("astros.debug");
            IsDebug = files.Length != 0;


            // The registration is never removed; the messenger holds this instance weakly and
            // delivers to it until it is collected.
            Messenger.Default.Register<NotificationMessage>(this, HandleMessage);
        }
        #endregion

        // cursorshape
        #region Property - Remote CursorShape
        private int _CursorWidth = 1;
        /// <summary>
        /// Cursor size in pixels, starting at 1 by 1; the mouse event handler changes it when a
        /// cursor of a new size arrives.
        /// </summary>
        public int CursorWidth
        {
            get { return _CursorWidth; }
            set
            {
                _CursorWidth = value;
                OnPropertyChanged("CursorWidth");
            }
        }

        private int _CursorHeight = 1;
        public int CursorHeight
        {
            get { return _CursorHeight; }
            set
            {
                _CursorHeight = value;
                OnPropertyChanged("CursorHeight");
            }
        }

        public int CursorStride
        {
            // Bgra32 uses four bytes per pixel.
            get { return CursorWidth * 4; }
        }
        #endregion

        // mousedata
        #region Property - Local CursorShape
        /// <summary>
        /// 目前螢幕DPI
        /// </summary>
        private float _ActualDPI = 1.0f;
        public float ActualDPI
        {
            get { return _ActualDPI; }
            set
            {
                if (_ActualDPI != value)
                {
                    _ActualDPI = value;
                    OnPropertyChanged("ActualDPI");
                }
            }
        }

        /// <summary>
        /// 用來計算 Cursor 進行 Hash 比較
        /// </summary>
        private int _lastCursorHash = 0;
        /// <summary>
        /// Rolling hash over the cursor bytes: the running value is multiplied by 31 and then XORed
        /// with each byte. In the default unchecked context the multiplication wraps on overflow.
        /// Bytes 1 then 2 give 0*31^1 = 1, then 1*31^2 = 29. A null pointer or a non-positive size
        /// gives 0, and dataSize bytes are read from dataPtr.
        /// </summary>
        private unsafe int ComputeCursorHash(IntPtr dataPtr, int dataSize)
        {
            if (dataSize <= 0 || dataPtr == IntPtr.Zero)
                return 0;

            var ptr = (byte*)dataPtr;
            int hash = 0;
            for (int i = 0; i < dataSize; i++)
            {
                hash = (hash * 31) ^ ptr[i];
            }
            return hash;
        }
        
        /// <summary>
        /// MousePosX and MousePosY hold the cursor position in frame pixels, set by the mouse event
        /// handler on the stream thread.
        /// </summary>
        private double _MousePosX;
        public double MousePosX
        {
            get { return _MousePosX; }
            set
            {
                _MousePosX = value;
                OnPropertyChanged("MousePosX");
            }
        }
        private double _MousePosY;
        public double MousePosY
        {
            get { return _MousePosY; }
            set
            {
                _MousePosY = value;
                OnPropertyChanged("MousePosY");
            }
        }

        /// <summary>
        /// 由於 Windows 有螢幕的 Scaling (100%, 125%, 150%, etc.)，導致 RenderSize 與原始解析度不同。
        /// 所以需要進行修正，確保 Mouse 座標與 Image 解析度一致。以下變數不是實際 Scaling 比例，而是算 Cursor 差異
        /// </summary>
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        
        /// <summary>
        /// Starts as a 32 by 32 Bgra32 bitmap while CursorWidth and CursorHeight start at 1, so a
        /// first cursor of any size other than 1 by 1 rebuilds it.
        /// </summary>
        private WriteableBitmap _bitmapCursor = new WriteableBitmap(32, 32, 96, 96, PixelFormats.Bgra32, null);
        public WriteableBitmap CursorImageSource
        {
            get
            {
                return _bitmapCursor;
            }
        }

        private bool _IsCursorBufferSizeChanged;
        /// <summary>
        /// Works like IsBufferSizeChanged: setting it to true rebuilds the cursor bitmap, and the
        /// flag ends up false again.
        /// </summary>
        public bool IsCursorBufferSizeChanged
        {
            get { return _IsCursorBufferSizeChanged; }
            set
            {
                if (_IsCursorBufferSizeChanged != value)
                {
                    _IsCursorBufferSizeChanged = value;
                    OnPropertyChanged("IsCursorBufferSizeChanged");
                    if (_IsCursorBufferSizeChanged)
                        this.InitializeCursorBitmap();
                }
            }
        }

        /// <summary>
        /// Builds a Bgra32 cursor bitmap at the current cursor size on the UI thread. A zero or
        /// negative size keeps the old bitmap, but the flag is still cleared.
        /// </summary>
        private void InitializeCursorBitmap()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (CursorWidth > 0 && CursorHeight > 0)
                {
                    _bitmapCursor = new WriteableBitmap(CursorWidth, CursorHeight, 96, 96, PixelFormats.Bgra32, null);
                }

                IsCursorBufferSizeChanged = false;
            });
        }
        #endregion
    }
}
