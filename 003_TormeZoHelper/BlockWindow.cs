namespace TormeZo.Helper;

/// <summary>
/// The block screen of one monitor: topmost, borderless, black, covering the whole screen
/// (taskbar included), the text centered in large white letters. Only <see cref="CloseForGood"/>
/// (block_off) closes it; Alt+F4 does not. UI thread only.
/// </summary>
internal sealed class BlockWindow : Form
{
    private readonly Label _label;
    private readonly System.Windows.Forms.Timer _topmost = new() { Interval = 3000 };
    private bool _closing;

    public BlockWindow(Screen screen, string text)
    {
        ScreenBounds = screen.Bounds;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Bounds = screen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        _label = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = Color.Black,
            UseMnemonic = false,
            Padding = new Padding(screen.Bounds.Width / 20),
            // In pixels, from the screen's height: the same look at any DPI and resolution.
            Font = new Font("Segoe UI", Math.Max(24, screen.Bounds.Height / 14), FontStyle.Bold, GraphicsUnit.Pixel),
            Text = text,
        };
        Controls.Add(_label);
        // Another topmost window (a kiosk browser, a toast) may come over us: take the top back now and then.
        _topmost.Tick += (_, _) => Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        _topmost.Start();
    }

    /// <summary>The screen this window was laid over, to notice when the screens change.</summary>
    public Rectangle ScreenBounds { get; }

    public void SetText(string text) => _label.Text = text;

    public void CloseForGood()
    {
        _closing = true;
        _topmost.Dispose();
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Form.Close() also reports UserClosing, hence the flag.
        if (!_closing && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        // Keep the exact screen bounds rather than the rect Windows suggests for the new DPI.
        e.Cancel = true;
        base.OnDpiChanged(e);
    }
}
