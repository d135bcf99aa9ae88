using System.Collections.Generic;

/// <summary>
/// Decides when a login seen in the session cookies is synced with the service. `Since` is the
/// Unix time the panel opened.
/// </summary>
internal class LoginSync {
    private readonly HashSet<string> completed = new HashSet<string>();
    private string accepted = "";
    private double acceptedAt;

    internal LoginSync(double since) {
        Since = since;
    }

    internal double Since { get; private set; }

    /// <summary>
    /// Never for an empty or completed digest; at once for a new digest; for the same digest again
    /// only 5 s after it was accepted, as a retry while the service has not finished.
    /// </summary>
    internal bool Observe(string digest, double now) {
        if (digest.Length == 0 || completed.Contains(digest)) return false;
        if (digest == accepted && now - acceptedAt < 5) return false;
        accepted = digest;
        acceptedAt = now;
        return true;
    }

    internal void Complete() {
        if (accepted.Length > 0) completed.Add(accepted);
    }
}
