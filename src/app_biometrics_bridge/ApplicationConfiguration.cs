using System.Windows.Forms;

namespace app_biometrics_bridge
{
    /// <summary>
    /// Application-wide Windows Forms settings, as the Windows Forms SDK generates them on .NET 6+.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
