namespace QuateRen.Core;

/// <summary>
/// Contract: signal file ABSENT or != "OFF"  ⇒ click-through ON (the default the tray
/// restores on every launch). Only the exact contents "OFF" turn it OFF.
/// Null on I/O failure ⇒ fail safe to ON.
/// </summary>
public static class ClickThroughSignal
{
  /// <summary>Raised from WHICHEVER THREAD wrote the file (the watcher / startup / manual toggle) —
  /// NEVER assume UI. Subscribers marshal to their Dispatcher at the single call site. Set/cleared
  /// only before Run / after Shutdown. Stale payloads were product-readiness S07-R07.</summary>
  public static event Action? Changed;

  /// <summary>
  /// The match is case-insensitive, so "off" also disables click-through.
  /// </summary>
  public static bool IsClickThrough() =>
    AtomicFile.TryReadAllText(CrystalPaths.ClickThroughSignal, attempts: 3, retryMs: 15)
      ?.Trim().Equals("OFF", StringComparison.OrdinalIgnoreCase) != true;   // Nothing/null/i/o ⇒ ON

  public static bool IsDragMode() => !IsClickThrough();

  public static void SetDragMode(bool dragMode)
  {
    if (dragMode) AtomicFile.TryWriteAllText(CrystalPaths.ClickThroughSignal, "OFF");
    else AtomicFile.TryDelete(CrystalPaths.ClickThroughSignal);
    // Raised even when the write or delete failed, so subscribers should re-read with
    // IsClickThrough instead of trusting dragMode.
    Changed?.Invoke();                         // EVERY call site, including the tray toggle
  }
}
