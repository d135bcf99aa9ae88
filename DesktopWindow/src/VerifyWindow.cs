/*
 * Verify-mode capture for the partial DesktopWindow. VerifyWindow makes the evidence folder, asks
 * SaveEvidence for a PNG of each control that is up, and then writes state.json. In that JSON,
 * `images` names only the PNGs saved in this run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class DesktopWindow {
    /// <summary>
    /// In --verify mode, records the settled window as evidence under the install's
    /// tests/evidence/window/: PNGs of the main window, the shown account window and the open tray
    /// menu (each only when PrintWindow can take it) and state.json with what the verify triggers
    /// change.
    /// </summary>
    private async Task VerifyWindow() {
        string evidence = Path.Combine(root, "tests", "evidence", "window");
        Directory.CreateDirectory(evidence);
        var images = new List<string>();
        if (SaveEvidence(this, Path.Combine(evidence, "main.png"))) images.Add("main.png");
        // The account window is photographed only when it was shown and is still visible.
        if (accountShown && accountWindow.Visible && SaveEvidence(accountWindow, Path.Combine(evidence, "account.png"))) images.Add("account.png");
        if (trayMenu.Visible && SaveEvidence(trayMenu, Path.Combine(evidence, "tray-menu.png"))) images.Add("tray-menu.png");
        int corner;
        // DwmGetWindowAttribute returns 0 (S_OK) on success, and 4 is the byte size of the int it
        // fills. On any failure, corner_preference is written as JSON null instead of a stale
        // value.
        bool cornerRead = DwmGetWindowAttribute(Handle, DwmwaWindowCornerPreference, out corner, 4) == 0;
        string state = json.Serialize(new {
            window_state = WindowState.ToString(),
            bounds = new { x = Left, y = Top, width = Width, height = Height },
            in_tray = inTray,
            visible = Visible,
            theme,
            corner_mode = nativeCorners ? "native" : "fallback",
            corner_preference = cornerRead ? (object)corner : null,
            account_shown = accountShown,
            account_mode = accountMode,
            tray_menu_open = trayMenu.Visible,
            images
        });
        // Passing false overwrites any state.json from an earlier run.
        using (StreamWriter writer = new StreamWriter(Path.Combine(evidence, "state.json"), false, Encoding.UTF8)) await writer.WriteAsync(state);
    }

    private static bool SaveEvidence(Control control, string file) {
        // PrintWindow needs a window handle, and a Bitmap cannot be 0 by 0, so such controls count
        // as not taken.
        if (!control.IsHandleCreated || control.Width < 1 || control.Height < 1) return false;
        using (Bitmap image = new Bitmap(control.Width, control.Height)) {
            bool taken;
            using (Graphics graphics = Graphics.FromImage(image)) {
                IntPtr dc = graphics.GetHdc();
                // The device context is released in finally, so a throwing PrintWindow still
                // leaves the Graphics usable for disposal.
                try { taken = PrintWindow(control.Handle, dc, 2); } finally { graphics.ReleaseHdc(dc); }
            }
            // A failed capture writes nothing, so a PNG from an earlier run in this folder can
            // remain even though `images` omits it.
            if (taken) image.Save(file, ImageFormat.Png);
            return taken;
        }
    }
}
