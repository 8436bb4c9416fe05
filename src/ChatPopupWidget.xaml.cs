/*
 * A small chat window in the bottom-right corner of the work area that holds a one-to-one
 * conversation between the student and the proctor admin. Both sides' messages are drawn as
 * colored bubbles appended to PanelChatHistory through AddMessage, which marshals onto the
 * window's dispatcher so callers on other threads can use it. A reply, sent by button or Return,
 * is first shown locally as a student bubble and then handed to OnReplySent subscribers, who
 * decide what happens to it.
 */
using System;
using System.Windows;

namespace JalneTix.Siswa
{
    public partial class ChatPopupWidget : Window
    {
        /// <summary>
        /// Raised with the trimmed reply text after its bubble is added. It is not raised for empty
        /// or whitespace-only input.
        /// </summary>
        public event Action<string> OnReplySent;

        public ChatPopupWidget(string initialAdminMsg)
        {
            InitializeComponent();
            // Runs after InitializeComponent, since the placement reads Width and Height.
            PositionBottomRight();
            // A null or empty first message leaves the history empty.
            if (!string.IsNullOrEmpty(initialAdminMsg))
            {
                AddMessage("Proktor Admin", initialAdminMsg, true);
            }
        }

        /// <summary>
        /// isAdmin chooses the layout. Admin bubbles sit on the left in a dark fill with a
        /// light-blue sender name. Student bubbles sit on the right in blue with a white sender
        /// name. Dispatcher.Invoke is synchronous, so the caller waits until the bubble is added.
        /// </summary>
        public void AddMessage(string sender, string msg, bool isAdmin)
        {
            this.Dispatcher.Invoke(() =>
            {
                var border = new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 5, 8, 5),
                    Margin = new Thickness(0, 0, 0, 6),
                    HorizontalAlignment = isAdmin ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Background = isAdmin ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1e293b")) : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0284c7"))
                };

                var stack = new System.Windows.Controls.StackPanel();
                var txtSender = new System.Windows.Controls.TextBlock
                {
                    Text = sender,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = isAdmin ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#38bdf8")) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                };

                var txtMsg = new System.Windows.Controls.TextBlock
                {
                    Text = msg,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                };

                stack.Children.Add(txtSender);
                stack.Children.Add(txtMsg);
                border.Child = stack;

                PanelChatHistory.Children.Add(border);
                // Keeps the newest bubble in view after each append.
                ChatScrollViewer.ScrollToBottom();
            });
        }

        /// <summary>
        /// Appends another admin bubble rather than replacing earlier ones.
        /// </summary>
        public void UpdateMessage(string msg)
        {
            AddMessage("Proktor Admin", msg, true);
        }

        private void PositionBottomRight()
        {
            var workArea = SystemParameters.WorkArea;
            // Example: a work-area right edge of 1920 and a Width of 320 give a Left of 1920 - 320
            // - 15 = 1585, which leaves a 15-pixel gap.
            this.Left = workArea.Right - this.Width - 15;
            this.Top = workArea.Bottom - this.Height - 15;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the instance and its history, so the same window can be shown again.
            this.Hide();
        }

        private void BtnSendReply_Click(object sender, RoutedEventArgs e)
        {
            SendReply();
        }

        private void TxtReplyInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                SendReply();
            }
        }

        private void SendReply()
        {
            // Trimming drops surrounding spaces and makes whitespace-only input count as empty.
            string text = TxtReplyInput.Text.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                AddMessage("Saya (Siswa)", text, false);
                // The bubble is added before subscribers run, so it stays visible even if a
                // handler throws. In that case, though, the input is not cleared.
                OnReplySent?.Invoke(text);
                TxtReplyInput.Clear();
            }
        }
    }
}
