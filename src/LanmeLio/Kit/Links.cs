using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Links
    {
        /// <summary>
        /// Opens the link in the default browser. Where none can be started, a message box gives
        /// the link so it can be typed in.
        /// </summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show(owner, "The browser couldn't be opened. The link is:" + Environment.NewLine + url,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
