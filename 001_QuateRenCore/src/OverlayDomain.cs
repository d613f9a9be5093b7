/*
 * Declares immutable value records for screen bounds with work area, foreground window state, and
 * an orb's position, size and visibility flags.
 */
namespace QuateRen.Core;

public readonly record struct GridScreen(int X, int Y, int Width, int Height, int WorkX, int WorkY, int WorkWidth, int WorkHeight);

public readonly record struct GridForeground(long Pid, string ProcessName, string WindowClass, string Title, bool IsShellDesktop, bool IsZoomed, int[] Rect, long Hwnd = 0, bool IsTransient = false);

public readonly record struct GridOrb(string Id, int X, int Y, int SizePx, bool Visible, bool Pinned, int Mon = 0, bool Transported = false);
