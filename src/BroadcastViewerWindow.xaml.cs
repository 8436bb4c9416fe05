/*
 * Displays incoming broadcast frames as images in one shared window. ShowWindow and CloseWindow
 * set a static active flag and open or tear down the lazily created instance on the UI dispatcher.
 * UpdateFrame can be called from any thread: it decodes each byte array into a frozen bitmap and
 * posts it to the window at render priority, dropping frames that arrive while one is still
 * pending. Close requests only minimize the window unless _allowClose was set by the close button
 * or CloseWindow, which also clear the instance so the next access builds a new window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace JalneTix.Siswa
{
    public partial class BroadcastViewerWindow : Window
    {
        private static readonly object _lock = new object();
        private static volatile bool _isBroadcastActive = false;
        /// <summary>
        /// Set before a frame is posted and cleared when it finishes, so at most one frame waits on
        /// the dispatcher; later frames are discarded rather than queued.
        /// </summary>
        private static volatile bool _isRenderingFrame = false;
        private static BroadcastViewerWindow _instance;
        /// <summary>
        /// When false, Window_Closing cancels the close and minimizes instead.
        /// </summary>
        private bool _allowClose;

        public static BroadcastViewerWindow Instance
        {
            get
            {
                // Builds the window on first use; after a real close _instance is null, so the
                // next access creates a new one.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new BroadcastViewerWindow();
                    }
                    return _instance;
                }
            }
        }

        public static bool IsOpen => _instance != null && _instance.IsVisible;

        public BroadcastViewerWindow()
        {
            InitializeComponent();
        }

        public static void ShowWindow()
        {
            // Set before the dispatcher call so UpdateFrame starts accepting frames at once.
            _isBroadcastActive = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Instance.IsVisible)
                {
                    if (Instance.WindowState == WindowState.Minimized)
                        Instance.WindowState = WindowState.Maximized;

                    Instance.Activate();
                }
                else
                {
                    // Resets the flag so a newly shown window minimizes again on ordinary close
                    // requests.
                    Instance._allowClose = false;
                    Instance.Show();
                    Instance.Activate();
                }
            });
        }

        public static void CloseWindow()
        {
            _isBroadcastActive = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_instance != null)
                {
                    _instance._allowClose = true;
                    _instance.Close();
                    _instance = null;
                }
            });
        }

        public static void UpdateFrame(byte[] imageBytes)
        {
            if (!_isBroadcastActive || imageBytes == null || imageBytes.Length == 0)
                return;

            if (_isRenderingFrame) return;
            _isRenderingFrame = true;

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                try
                {
                    if (!_isBroadcastActive) return; // Double check before UI manipulation

                    if (!IsOpen)
                    {
                        // Already on the UI thread here, so ShowWindow's Dispatcher.Invoke runs
                        // inline.
                        ShowWindow();
                    }

                    var bitmap = new BitmapImage();
                    using (var stream = new MemoryStream(imageBytes))
                    {
                        bitmap.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the bitmap stays usable
                        // after the using block disposes the stream.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }

                    // Decoding takes time, so this rechecks that the broadcast is still active and
                    // the window still exists.
                    if (_instance != null && _isBroadcastActive)
                    {
                        _instance.ImgBroadcast.Source = bitmap;
                        if (_instance.TxtWaiting.Visibility != Visibility.Collapsed)
                            _instance.TxtWaiting.Visibility = Visibility.Collapsed;
                    }
                }
                catch
                {
                    // Frame drop on error
                }
                finally
                {
                    // Cleared even on failure, otherwise one bad frame would block every later
                    // frame.
                    _isRenderingFrame = false;
                }
            }));
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            _allowClose = true;
            this.Close();
            _instance = null;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                this.WindowState = WindowState.Minimized;
            }
            else
            {
                _instance = null;
            }
        }
    }
}
