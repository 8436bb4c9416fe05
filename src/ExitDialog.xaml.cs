/*
 * A modal PIN prompt that must be passed before the student client exits. Pressing the button or
 * Return compares the typed PIN with ExpectedPassword. A match sets IsAuthenticated and closes
 * with DialogResult true, a mismatch warns and clears the box, and cancelling closes with false.
 */
using System.Windows;
using System.Windows.Input;

namespace JalneTix.Siswa
{
    public partial class ExitDialog : Window
    {
        public bool IsAuthenticated { get; private set; }
        public string ExpectedPassword { get; set; }

        public ExitDialog()
        {
            InitializeComponent();
            this.IsAuthenticated = false;
            // Default value, which stays in use unless the caller assigns ExpectedPassword before
            // the check runs.
            this.ExpectedPassword = "123456";
            this.TxtPassword.Focus();
        }

        private void BtnKeluar_Click(object sender, RoutedEventArgs e)
        {
            VerifyPassword();
        }

        private void BtnBatal_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return false.
            this.DialogResult = false;
            this.Close();
        }

        private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                VerifyPassword();
            }
        }

        private void VerifyPassword()
        {
            // Exact, case-sensitive comparison with no trimming of the typed value.
            if (this.TxtPassword.Password == this.ExpectedPassword)
            {
                this.IsAuthenticated = true;
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("PIN Proktor Salah!", "Peringatan", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.TxtPassword.Clear();
                this.TxtPassword.Focus();
            }
        }
    }
}
