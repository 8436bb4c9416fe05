/*
 * A modal dialog where a student picks a file and a printer and enters a supervisor PIN to request
 * a print. The constructor fills the printer list from the PrinterInfo list, or with a single
 * fallback entry. SubmitPrint, reached from the button or Return in the PIN box, checks the file,
 * its size and the PIN, then copies the choices into read-only properties and closes with
 * DialogResult true. Callers should read SelectedFilePath, TargetPrinterName, Copies and IsColor
 * only after a true result, since they stay unset on cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using JalneTix.Shared.Models;

namespace JalneTix.Siswa
{
    public partial class PrintPinDialog : Window
    {
        public string SelectedFilePath { get; private set; }
        public string TargetPrinterName { get; private set; }
        public string EnteredPin { get; private set; }
        public int Copies { get; private set; }
        public bool IsColor { get; private set; }
        public string ExpectedPin { get; set; }

        /// <summary>
        /// availablePrinters may be null or empty. defaultFilePath is shown only if the file exists
        /// when the dialog is built.
        /// </summary>
        public PrintPinDialog(List<PrinterInfo> availablePrinters, string defaultFilePath = null, string expectedPin = null)
        {
            InitializeComponent();
            
            // With a null or empty expected PIN no PIN matches in SubmitPrint, so nothing is
            // approved until the caller knows the proctor's PIN.
            this.ExpectedPin = expectedPin;

            if (availablePrinters != null && availablePrinters.Count > 0)
            {
                foreach (var p in availablePrinters)
                {
                    // The suffix is for display only and is stripped again in SubmitPrint, so
                    // TargetPrinterName receives the bare name.
                    CmbPrinters.Items.Add(p.Name + (p.IsDefault ? " (Default Admin)" : ""));
                }
                CmbPrinters.SelectedIndex = 0;
            }
            else
            {
                // If this fallback is chosen, the label text itself becomes TargetPrinterName.
                CmbPrinters.Items.Add("Printer Default PC Admin");
                CmbPrinters.SelectedIndex = 0;
            }

            if (!string.IsNullOrEmpty(defaultFilePath) && File.Exists(defaultFilePath))
            {
                TxtFilePath.Text = defaultFilePath;
            }

            // Starting copy count. SubmitPrint clamps whatever is typed here.
            TxtCopies.Text = "1";
            TxtPin.Focus();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Semua Dokumen (*.pdf;*.docx;*.txt;*.png;*.jpg)|*.pdf;*.docx;*.txt;*.png;*.jpg;*.jpeg|PDF Documents (*.pdf)|*.pdf|Word Documents (*.docx)|*.docx|Gambar (*.png;*.jpg)|*.png;*.jpg|Semua File (*.*)|*.*",
                    Title = "Pilih Dokumen yang Ingin Dicetak di PC Admin"
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    TxtFilePath.Text = openFileDialog.FileName;
                    // Clears any earlier warning, such as the missing-file message.
                    TxtStatus.Text = "";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Gagal memilih file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void TxtPin_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SubmitPrint();
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            SubmitPrint();
        }

        /// <summary>
        /// Set once validation passes, so a second Return or click before the window closes cannot
        /// submit twice. It is never reset, so each dialog submits at most once.
        /// </summary>
        private bool _isSubmitting = false;
        private void SubmitPrint()
        {
            if (_isSubmitting) return;

            // Validate file selection
            string path = TxtFilePath.Text.Trim();
            // Existence is checked at submit time as well as when browsing, because the file can
            // disappear after it was chosen.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                TxtStatus.Text = "⚠️ Silakan pilih file dokumen terlebih dahulu!";
                return;
            }
            
            var info = new FileInfo(path);
            // The limit is 25 × 1024 × 1024 = 26,214,400 bytes, and a file of exactly that size
            // passes.
            if (info.Length > 25 * 1024 * 1024)
            {
                TxtStatus.Text = "⚠️ Ukuran file maksimal 25 MB!";
                return;
            }

            // Validate PIN
            string pin = TxtPin.Password.Trim();
            if (string.IsNullOrEmpty(pin))
            {
                TxtStatus.Text = "⚠️ Silakan masukkan PIN Pengawas / Guru!";
                TxtPin.Focus();
                return;
            }

            // Check if PIN matches the expected PIN exactly
            if (string.IsNullOrEmpty(ExpectedPin) || pin != ExpectedPin)
            {
                // Selecting the wrong PIN lets the next keystrokes replace it.
                TxtStatus.Text = "❌ PIN Pengawas Salah! Silakan tanyakan PIN ke Guru/Pengawas.";
                TxtPin.SelectAll();
                TxtPin.Focus();
                return;
            }

            // Parse copies
            int copies = 1;
            // A failed parse leaves copies at 0, which the clamp raises to 1. So "abc" gives 1,
            // "0" gives 1 and "120" gives 50.
            int.TryParse(TxtCopies.Text.Trim(), out copies);
            if (copies < 1) copies = 1;
            if (copies > 50) copies = 50;

            _isSubmitting = true;

            SelectedFilePath = path;
            EnteredPin = pin;
            Copies = copies;
            // Only index 0 of the color-mode box counts as color. Any other choice means not
            // color.
            IsColor = (CmbColorMode.SelectedIndex == 0);

            string printerString = CmbPrinters.SelectedItem != null ? CmbPrinters.SelectedItem.ToString() : "";
            if (printerString.Contains(" (Default Admin)"))
            {
                // Example: "Office (Default Admin)" becomes "Office". Replace removes the suffix
                // wherever it occurs in the name.
                printerString = printerString.Replace(" (Default Admin)", "");
            }
            TargetPrinterName = printerString;

            this.DialogResult = true;
            this.Close();
        }
    }
}
