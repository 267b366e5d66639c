using System.Drawing;
using System.Windows.Forms;

/// <summary>枠なしの主画面の背後に置く影</summary>
public sealed class ShadowForm : Form
{
    public ShadowForm()
    {
        // Disabled, so a click on the shadow never activates it above the main window.
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; BackColor = Color.Black; Opacity = 0.25; Enabled = false;
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    /// <summary>主画面の位置・大きさ・表示状態に合わせる</summary>
    public void Follow(Form f)
    {
        // The shadow lies 6 pixels down and to the right, shown only while the form is visible and
        // not minimized. Once it appears, the form is raised so that it stays in front of the shadow.
        Bounds = new Rectangle(f.Left + 6, f.Top + 6, f.Width, f.Height);
        bool show = f.Visible && f.WindowState != FormWindowState.Minimized;
        if (show != Visible) { Visible = show; if (show) f.BringToFront(); }
    }
}
