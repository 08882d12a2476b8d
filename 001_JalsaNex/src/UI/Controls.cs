/*
 * Builds a two-state switch from a rounded Border with a round thumb. A left click or the UI
 * Automation Toggle pattern flips it and raises Toggled, except while Busy is set. The IsOn and
 * Busy setters redraw the colours and thumb position through Render. Setting IsOn from code does
 * not raise Toggled.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;

namespace JalsaNex;

// Переключатель: только вкл/выкл.
internal class ToggleSwitch : Border
{
    private readonly Ellipse _thumb;
    private bool _on;
    /// <summary>
    /// While true, Flip ignores input and the automation peer reports the control as disabled.
    /// </summary>
    private bool _busy;
    private Brush _accent;

    public event EventHandler? Toggled;

    public ToggleSwitch(Brush accent)
    {
        _accent = accent;
        Width = 48;
        Height = 26;
        // A radius of 13 is half the height of 26, which gives fully round ends.
        CornerRadius = new CornerRadius(13);
        Background = Theme.Bg3;
        Cursor = Cursors.Hand;
        SnapsToDevicePixels = true;  // целые пиксели
        // A 20-pixel thumb in a 26-pixel track leaves 3 pixels on each side, matching the 3-pixel
        // margin Render uses at either end.
        _thumb = new Ellipse
        {
            Width = 20, Height = 20, Fill = Theme.Ink,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 0, 0),
        };
        Child = _thumb;
        MouseLeftButtonUp += (_, _) => Flip();
        Render();
    }

    private void Flip()
    {
        if (_busy) return;
        // The state changes before Toggled fires, so handlers read the new value.
        IsOn = !_on;
        Toggled?.Invoke(this, EventArgs.Empty);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>
    /// Exposes the switch to UI Automation as a CheckBox with the Toggle pattern. Toggle goes
    /// through Flip, so the busy check and the Toggled event apply as for a click.
    /// </summary>
    private sealed class Peer : FrameworkElementAutomationPeer, System.Windows.Automation.Provider.IToggleProvider
    {
        private readonly ToggleSwitch _owner;
        public Peer(ToggleSwitch owner) : base(owner) { _owner = owner; }

        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => System.Windows.Automation.Peers.AutomationControlType.CheckBox;
        protected override string GetClassNameCore() => "ToggleSwitch";
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        protected override bool IsEnabledCore() => !_owner._busy;

        public override object? GetPattern(PatternInterface pattern)
            => pattern == PatternInterface.Toggle ? this : base.GetPattern(pattern);

        public System.Windows.Automation.ToggleState ToggleState
            => _owner._on
                ? System.Windows.Automation.ToggleState.On
                : System.Windows.Automation.ToggleState.Off;

        public void Toggle() => _owner.Flip();
    }

    public bool IsOn
    {
        get => _on;
        set { _on = value; Render(); }
    }

    public bool Busy
    {
        get => _busy;
        // Busy also halves the opacity as a visual cue.
        set { _busy = value; Opacity = value ? 0.5 : 1; Render(); }
    }

    private void Render()
    {
        Background = _on ? _accent : Theme.Bg3;
        _thumb.Fill = _on ? Theme.Bg : Theme.Ink;
        _thumb.HorizontalAlignment = _on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The thumb moves by switching its alignment and mirroring its margin; nothing is
        // animated.
        _thumb.Margin = _on ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0);
    }
}
