/*
 * Sets the current user's desktop wallpaper to the given image file. It writes the path and fill
 * style under the user's Control Panel\Desktop key, then calls SystemParametersInfo to apply and
 * broadcast the change and SHChangeNotify to refresh the shell. A missing file or any exception
 * returns false.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;

namespace JalneTix.Siswa
{
    public static class SetWallpaperHelper
    {
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private const int SPI_SETDESKWALLPAPER = 20;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDCHANGE = 0x02;
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const int SHCNF_IDLIST = 0;

        public static bool ApplyWallpaper(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
                // The path is stored as absolute, since a relative one would be resolved against
                // this process's working directory.
                string fullPath = Path.GetFullPath(filePath);

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true))
                {
                    // If the key cannot be opened, the registry step is skipped and only the
                    // system call is made.
                    if (key != null)
                    {
                        key.SetValue("Wallpaper", fullPath);
                        key.SetValue("WallpaperStyle", "10"); // Fill
                        key.SetValue("TileWallpaper", "0");
                    }
                }

                // SPIF_UPDATEINIFILE keeps the setting after the call, and SPIF_SENDCHANGE tells
                // other top-level windows about it.
                int ret = SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, fullPath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                // The result reflects only SystemParametersInfo. The registry writes and the shell
                // notification are not checked.
                return ret != 0;
            }
            catch { return false; }
        }
    }
}
