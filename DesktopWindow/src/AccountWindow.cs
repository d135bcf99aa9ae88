using System;
using System.Windows.Forms;

/// <summary>
/// Hosts the account views. While Silent it is only kept on screen (at Opacity 0) so the views
/// have a window, so it shows without taking activation and hands activation back to its owner.
/// </summary>
internal class AccountWindow : Form {
    private readonly DesktopWindow owner;

    internal AccountWindow(DesktopWindow owner) {
        this.owner = owner;
        Silent = true;
    }

    internal bool Silent { get; set; }

    protected override bool ShowWithoutActivation {
        get { return Silent; }
    }

    protected override void OnActivated(EventArgs e) {
        base.OnActivated(e);
        if (Silent && owner.Visible) owner.Activate();
    }
}
