/*
 * A public classroom chat window placed at the top-right of the work area, with messages bound
 * through an ObservableCollection to LstMessages. Incoming messages arrive through AddMessage,
 * which stamps each one with the local time. Text the student sends is only passed to
 * OnPublicMessageSent and is never added locally, so it appears in the list only if something
 * later calls AddMessage with it.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace JalneTix.Siswa
{
    /// <summary>
    /// One list row: Header carries the sender and time, and Message carries the body. Both start
    /// as empty strings, not null.
    /// </summary>
    public class PublicChatMessageItem
    {
        public string Header { get; set; }
        public string Message { get; set; }

        public PublicChatMessageItem()
        {
            Header = string.Empty;
            Message = string.Empty;
        }
    }

    public partial class ClassroomChatWindow : Window
    {
        public ObservableCollection<PublicChatMessageItem> Messages { get; private set; }
        public event Action<string> OnPublicMessageSent;

        public ClassroomChatWindow()
        {
            InitializeComponent();
            // The collection is created and bound once. Later changes go through Add, so the list
            // updates without resetting ItemsSource.
            Messages = new ObservableCollection<PublicChatMessageItem>();
            LstMessages.ItemsSource = Messages;
            PositionTopRight();
        }

        public void AddMessage(string sender, string msg)
        {
            // Invoke moves the change onto the UI thread, because the bound collection must be
            // changed on the thread that owns the list.
            this.Dispatcher.Invoke(() =>
            {
                var item = new PublicChatMessageItem
                {
                    Header = string.Format("{0} ({1:HH:mm}):", sender, DateTime.Now),
                    Message = msg
                };
                Messages.Add(item);
                
                // Scroll to the latest message
                if (Messages.Count > 0)
                {
                    LstMessages.ScrollIntoView(Messages[Messages.Count - 1]);
                }
            });
        }

        private void PositionTopRight()
        {
            var workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.Width - 15;
            // Sits 15 pixels below the top of the work area, with the same right-edge gap as the
            // chat popup.
            this.Top = workArea.Top + 15;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the message list so the window can be reopened.
            this.Hide();
        }

        private void BtnSendPublic_Click(object sender, RoutedEventArgs e)
        {
            SendPublicMsg();
        }

        private void TxtPublicInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SendPublicMsg();
            }
        }

        private void SendPublicMsg()
        {
            string text = TxtPublicInput.Text.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                OnPublicMessageSent?.Invoke(text);
                TxtPublicInput.Clear();
            }
        }
    }
}
