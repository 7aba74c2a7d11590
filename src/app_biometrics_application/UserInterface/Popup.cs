/*
 * Builds a read-only information window: a top-down, scrolling panel shows the application's name
 * with an icon, its version and system, a heading, and then one row per reader that
 * ReaderManager.ListDevices returns, each with an icon and a line of text about its compatibility.
 * The reader list is read once, when the form is built, so the window shows the readers present at
 * that moment and does not refresh.
 */
using app_biometrics_application.Reader;
using app_biometrics_bridge;
using System.Drawing;
using System.Windows.Forms;

namespace app_biometrics_application.UserInterface
{
    /// <summary>
    /// "Informações": the application's name, version and system, and each reader found with its
    /// compatibility.
    /// </summary>
    public class Popup : Form
    {
        public Popup()
        {
            ClientSize = new Size(420, 300);
            StartPosition = FormStartPosition.CenterScreen;

            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
            // One bold copy of the form's font, shared by the name row and the heading.
            var bold = new Font(Font, FontStyle.Bold);

            // Program.appInfo may be null: the name then falls back to an empty string, and the
            // version and system on the next line come out empty.
            layout.Controls.Add(Row(Properties.Resources.icon_usb_logo, Program.appInfo?.AppName ?? "", bold));
            layout.Controls.Add(new Label { AutoSize = true, Text = $"Versão: {Program.appInfo?.Version}\nSistema: {Program.appInfo?.System}" });
            layout.Controls.Add(new Label { AutoSize = true, Font = bold, Text = "Leitores biométricos", Margin = new Padding(3, 12, 3, 3) });

            var readers = ReaderManager.ListDevices();
            // An empty list shows a single placeholder row, and the loop below then adds nothing.
            if (readers.Length == 0)
            {
                layout.Controls.Add(Row(Properties.Resources.icon_unknow, "Nenhum leitor biométrico foi encontrado.", Font));
            }

            foreach (var reader in readers)
            {
                // Compatibility is checked once per reader and used for both the icon and the
                // text; only COMPATIBLE gets the check icon, and every other value, OUTDATED
                // included, gets the USB icon.
                var compatibility = reader.checkCompatibility();
                layout.Controls.Add(Row(compatibility == READER_COMPATIBILITY.COMPATIBLE ? Properties.Resources.icon_check : Properties.Resources.icon_usb,
                    $"{reader.Manufacturer} - {reader.Model}\n{CompatibilityText(compatibility)}", Font));
            }

            Controls.Add(layout);
        }

        /// <summary>
        /// Puts a 32x32 zoomed icon and an auto-sized label side by side; with wrapping off they
        /// stay on one line, and AutoSize sizes the row to fit them.
        /// </summary>
        private static Control Row(Image icon, string text, Font font)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new PictureBox { Image = icon, Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom });
            row.Controls.Add(new Label { AutoSize = true, Font = font, Text = text, Anchor = AnchorStyles.Left });
            return row;
        }

        private static string CompatibilityText(READER_COMPATIBILITY compatibility)
        {
            // Any value not listed here, such as one added to the enum later, gets the generic
            // unknown text instead of an exception.
            return compatibility switch
            {
                READER_COMPATIBILITY.COMPATIBLE => "Compatível",
                READER_COMPATIBILITY.OUTDATED => "Requer uma versão mais recente do programa",
                READER_COMPATIBILITY.NOT_TESTED => "Não testado",
                READER_COMPATIBILITY.NOT_COMPATIBLE => "Não compatível",
                _ => "Compatibilidade desconhecida",
            };
        }
    }
}
