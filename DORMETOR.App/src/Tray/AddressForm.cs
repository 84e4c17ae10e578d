/*
 * Builds a fixed dialog that shows the server's first address both as a QR code and as selectable
 * text, lists any further addresses below it, and ends with connection hints. The first entry of
 * server.Urls() is the one encoded and shown large, so that list must hold at least one address.
 * The HTTPS paragraph of the footer appears only when HttpsPort is above zero.
 */
using System.Windows.Forms;
using QRCoder;
using DORMETOR.App.Hosting;

namespace DORMETOR.App.Tray;

/// <summary>Shows the page URL as a QR code (for the iPad camera) and as copyable text.</summary>
public sealed class AddressForm : Form
{
    public AddressForm(DormetorServer server)
    {
        var urls = server.Urls();
        Text = "DORMETOR – open on the iPad";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(420, 520);
        // Uses the icon of the running exe and falls back to the generic application icon when
        // none is returned.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Application;

        var hint = new Label
        {
            Text = "Scan with the iPad camera or type the address in Safari:",
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font(Font.FontFamily, 10f),
        };

        var qr = new PictureBox { Dock = DockStyle.Top, Height = 300, SizeMode = PictureBoxSizeMode.Zoom };
        using (var generator = new QRCodeGenerator())
        using (var data = generator.CreateQrCode(urls[0], QRCodeGenerator.ECCLevel.M))
        {
            // Draws 10 pixels per QR module. Error correction level M tolerates about 15% damage,
            // and Zoom scales the image to fit the box.
            var png = new PngByteQRCode(data).GetGraphic(10);
            // The MemoryStream is left open because GDI+ needs the source stream for the whole
            // lifetime of the image.
            qr.Image = System.Drawing.Image.FromStream(new MemoryStream(png));
        }

        // The box is read-only and borderless on the control background, so it looks like a label
        // but the address can still be selected and copied.
        var box = new TextBox
        {
            Text = urls[0],
            Dock = DockStyle.Top,
            Height = 36,
            ReadOnly = true,
            TextAlign = HorizontalAlignment.Center,
            Font = new System.Drawing.Font(Font.FontFamily, 14f, System.Drawing.FontStyle.Bold),
            BorderStyle = BorderStyle.None,
            BackColor = System.Drawing.SystemColors.Control,
        };

        var other = new Label
        {
            Text = urls.Count > 1 ? "Other addresses of this PC:\n" + string.Join("\n", urls.Skip(1)) : "",
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.TopCenter,
            Padding = new Padding(8),
        };

        var footer = new Label
        {
            Text = (server.HttpsPort > 0
                ? "HTTPS address (needed for the microphone): install the DORMETOR local CA on the device first, see the trust page in the tray menu. "
                : "") +
                "The iPad must be on the same Wi-Fi as this PC. If the page does not load, allow DORMETOR in the Windows firewall (private networks).",
            Dock = DockStyle.Bottom,
            Height = 84,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Padding = new Padding(8),
        };

        // Docking lays controls out from the last added to the first. The footer takes the bottom,
        // then hint, qr and box stack from the top, and other, added first, fills the space left
        // between them.
        Controls.Add(other);
        Controls.Add(box);
        Controls.Add(qr);
        Controls.Add(hint);
        Controls.Add(footer);
    }
}
