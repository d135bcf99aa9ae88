// Stand-in for Control.DeviceDpi, which Mono's WinForms lacks: compiled into the window off Windows
// only, it answers the DPI of a Graphics of the form so that UpdateCorners runs under Mono.
using System.Drawing;

internal partial class DesktopWindow {
    private new int DeviceDpi {
        get { using (Graphics graphics = CreateGraphics()) return (int)graphics.DpiX; }
    }
}
