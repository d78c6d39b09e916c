/*
 * Builds a fixed-size modal confirmation dialog and reports whether the user accepted it. The
 * constructor lays out three labels and two buttons whose DialogResult values decide the outcome.
 * Once the window handle exists, a DWM attribute call adjusts the window frame. Confirm shows the
 * dialog and turns the result into a bool.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SnapBack.Setup;

internal sealed class UninstallForm : Form
{
    /// <summary>
    /// Shared palette for the whole form; Accent and AccentHover are swapped by the Remove button's
    /// mouse handlers.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(23, 25, 28);
    private static readonly Color TextColor = Color.FromArgb(230, 232, 235);
    private static readonly Color Muted = Color.FromArgb(154, 160, 168);
    private static readonly Color Accent = Color.FromArgb(47, 111, 235);
    private static readonly Color AccentHover = Color.FromArgb(60, 123, 242);
    private static readonly Color Line = Color.FromArgb(42, 46, 51);

    public UninstallForm()
    {
        Text = "Remove SnapBack Helper";
        ClientSize = new Size(440, 196);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        ForeColor = TextColor;
        Font = new Font("Segoe UI", 9.75f);
        DoubleBuffered = true;

        // Labels sit at a 24-pixel margin and are 392 wide, so 24 + 392 leaves 24 pixels on the
        // right of the 440-wide client area.
        var title = new Label { Text = "Remove SnapBack Helper", Font = new Font("Segoe UI Semibold", 13.5f), ForeColor = TextColor, BackColor = Color.Transparent, AutoSize = false, Bounds = new Rectangle(24, 20, 392, 26) };
        var message = new Label { Text = "Remove the SnapBack helper?\r\nSnapBack keeps working without it.", Font = new Font("Segoe UI", 9.5f), ForeColor = Muted, BackColor = Color.Transparent, AutoSize = false, Bounds = new Rectangle(24, 54, 392, 44) };
        var subtitle = new Label { Text = "Window positions and monitors are still restored; only virtual desktops are dropped.", Font = new Font("Segoe UI", 8.25f), ForeColor = Color.FromArgb(110, 116, 124), BackColor = Color.Transparent, AutoSize = false, Bounds = new Rectangle(24, 100, 392, 32) };

        // Cancel spans 196 to 296 and Remove spans 304 to 416, leaving an 8-pixel gap and ending
        // at the same 24-pixel right margin.
        var cancel = new Button { Text = "Cancel", Bounds = new Rectangle(196, 146, 100, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(32, 35, 39), ForeColor = TextColor, DialogResult = DialogResult.Cancel };
        cancel.FlatAppearance.BorderColor = Line;

        var remove = new Button { Text = "Remove", Bounds = new Rectangle(304, 146, 112, 32), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.75f), DialogResult = DialogResult.OK };
        remove.FlatAppearance.BorderSize = 0;
        // Without this, visual styles would paint over the Accent background.
        remove.UseVisualStyleBackColor = false;
        remove.MouseEnter += (_, _) => remove.BackColor = AccentHover;
        remove.MouseLeave += (_, _) => remove.BackColor = Accent;

        Controls.AddRange(new Control[] { title, message, subtitle, cancel, remove });
        AcceptButton = remove;
        CancelButton = cancel;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var dark = 1;
        // A nonzero return is a failing HRESULT, so the same value is retried with attribute 19.
        if (DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)) != 0)
        {
            DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int));
        }
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Returns true only for OK, which comes from Remove or Enter; Cancel, Escape or closing the
    /// window give false.
    /// </summary>
    public static bool Confirm()
    {
        Application.EnableVisualStyles();
        using var dialog = new UninstallForm();
        return dialog.ShowDialog() == DialogResult.OK;
    }
}
