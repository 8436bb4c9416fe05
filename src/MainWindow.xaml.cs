/*
 * Connects to the proctor's server when the window loads and turns what the server sends into
 * actions on this PC. Text frames are JSON messages, handled one at a time on the UI thread
 * according to their Type. BF frames are passed to the broadcast viewer from the client's own
 * thread. A Config message stores a PIN and a printer list, which the print and exit dialogs then
 * use. Chat messages, replies to the proctor and print requests go back through Send as serialized
 * JSON objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using JalneTix.Shared.Models;
using JalneTix.Shared.Networking;

namespace JalneTix.Siswa
{
    /// <summary>
    /// Holds the one link to the proctor's server and routes its messages to the windows.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly TcpRpcClient _client = new TcpRpcClient();
        private readonly ClassroomChatWindow _chatWindow;
        private readonly string _serverIp;
        /// <summary>
        /// Created on the first ProctorMessage and then kept, so later messages update the same
        /// popup and its reply handler is attached only once.
        /// </summary>
        private ChatPopupWidget _proctorPopup;
        // Null until a Config message comes, so the dialogs keep their own defaults.
        private string _pin;
        private List<PrinterInfo> _printers;

        public MainWindow()
        {
            InitializeComponent();
            // Created after this window, so that this one is the application's main window.
            _chatWindow = new ClassroomChatWindow();
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the program path at index 0, so the first real argument is
            // the server address; with no argument the client tries this same machine.
            _serverIp = args.Length > 1 ? args[1] : "127.0.0.1";

            _client.OnConnected += () => SetStatus("Terhubung ke server " + _serverIp);
            _client.OnDisconnected += () => SetStatus("Koneksi ke server terputus");
            // Handled on the UI thread before the next frame is read, so a frame that follows
            // BroadcastStart finds the broadcast active.
            _client.OnMessageReceived += json => Dispatcher.Invoke(() => HandleMessage(json));
            // Raw frames start with the two marker bytes B and F, and the range drops them, so the
            // viewer gets only the bytes after the marker.
            _client.OnRawBufferReceived += buffer => BroadcastViewerWindow.UpdateFrame(buffer[2..]);
            _chatWindow.OnPublicMessageSent += text => _ = Send(new { Type = "PublicChat", Sender = Environment.UserName, Message = text });
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Window_Loaded is async void, so a failed connection is caught here and shown in
                // the status bar.
                await _client.ConnectAsync(_serverIp);
            }
            catch (Exception ex)
            {
                SetStatus("Gagal terhubung ke server " + _serverIp + ": " + ex.Message);
            }
        }

        private void SetStatus(string text)
        {
            // Called from client events as well as from the UI thread; Invoke runs the change on
            // the UI thread in both cases.
            Dispatcher.Invoke(() => TxtStatus.Text = text);
        }

        private Task Send(object message)
        {
            return _client.SendAsync(JsonSerializer.Serialize(message));
        }

        private void HandleMessage(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    // Text returns null when Type is missing, and a null or unknown Type matches
                    // no case, so the message is dropped.
                    switch (Text(root, "Type"))
                    {
                        case "Config":
                            _pin = Text(root, "Pin");
                            // Printers is read with default options, so its property names must
                            // match Name and IsDefault exactly; a Config without Printers sets the
                            // list back to null.
                            _printers = root.TryGetProperty("Printers", out JsonElement printers) ? printers.Deserialize<List<PrinterInfo>>() : null;
                            break;
                        case "BroadcastStart":
                            BroadcastViewerWindow.ShowWindow();
                            break;
                        case "BroadcastStop":
                            BroadcastViewerWindow.CloseWindow();
                            break;
                        case "PublicChat":
                            _chatWindow.AddMessage(Text(root, "Sender"), Text(root, "Message"));
                            _chatWindow.Show();
                            break;
                        case "ProctorMessage":
                            if (_proctorPopup == null)
                            {
                                _proctorPopup = new ChatPopupWidget(Text(root, "Message"));
                                _proctorPopup.OnReplySent += text => _ = Send(new { Type = "ProctorReply", Sender = Environment.UserName, Message = text });
                            }
                            else
                            {
                                _proctorPopup.UpdateMessage(Text(root, "Message"));
                            }
                            _proctorPopup.Show();
                            break;
                        case "Wallpaper":
                            // GetFileName keeps only the last segment of FileName, so the file is
                            // written straight into the user's temp folder; a missing FileName or
                            // bad Base64 throws and is ignored by the catch below.
                            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(Text(root, "FileName")));
                            File.WriteAllBytes(path, Convert.FromBase64String(Text(root, "Data")));
                            SetWallpaperHelper.ApplyWallpaper(path);
                            break;
                    }
                }
            }
            catch
            {
                // A malformed message is ignored, like one of another Type, and the link stays up.
            }
        }

        private static string Text(JsonElement root, string name)
        {
            // GetString throws when the property is not a JSON string, for example a number, and
            // the catch in HandleMessage then drops the whole message.
            return root.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;
        }

        private void BtnChat_Click(object sender, RoutedEventArgs e)
        {
            _chatWindow.Show();
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintPinDialog(_printers, null, _pin) { Owner = this };
            if (dialog.ShowDialog() != true) return;

            // Only the file name is sent with the bytes; the whole file is read into memory and
            // Base64-encoded, which makes it about a third larger.
            string fileName = Path.GetFileName(dialog.SelectedFilePath);
            await Send(new
            {
                Type = "PrintRequest",
                Sender = Environment.UserName,
                FileName = fileName,
                Printer = dialog.TargetPrinterName,
                Copies = dialog.Copies,
                IsColor = dialog.IsColor,
                Pin = dialog.EnteredPin,
                Data = Convert.ToBase64String(File.ReadAllBytes(dialog.SelectedFilePath))
            });
            // Reached only after SendAsync completes, so the status reports that the request was
            // sent, not that it was printed.
            SetStatus("Permintaan cetak terkirim: " + fileName);
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing by the X or by Keluar both need the proctor's PIN; the link is dropped only once
        /// it is given.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var dialog = new ExitDialog { Owner = this };
            if (_pin != null) dialog.ExpectedPassword = _pin;
            if (dialog.ShowDialog() != true)
            {
                e.Cancel = true;
                return;
            }
            _client.Disconnect();
        }
    }
}
