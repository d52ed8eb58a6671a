/*
 * Wraps a few Win32 calls used by the windows. It rounds window corners through the desktop window
 * manager, registers global hotkeys from text such as "Ctrl+Alt+M", opens a folder in Explorer,
 * and sizes or places a window within a monitor's working area. Every method that needs a window
 * reads its native handle through WindowInteropHelper and does nothing while that handle is zero.
 * These calls therefore take effect only once the window's native handle exists. Failures are
 * caught: the placement and folder helpers log them, and the rest return false or stay silent.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;

namespace AudioLab
{
    internal static class Native
    {
        /// <summary>
        /// Message id that a window procedure compares incoming messages against to recognise a
        /// hotkey registered through TryRegisterHotkey.
        /// </summary>
        public const int WmHotkey = 0x0312;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Sequential layout, so the marshaller fills the four edges in the order GetWindowRect
        /// writes them. Width is Right minus Left, and height is Bottom minus Top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Does nothing when the window has no handle yet. Any exception from the call, such as a
        /// missing entry point, is ignored and the window is left as it was.
        /// </summary>
        public static void EnableRoundedCorners(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                int value = 2;
                DwmSetWindowAttribute(hwnd, 33, ref value, 4);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false both when the text does not parse and when Windows refuses the
        /// registration, so callers cannot tell the two apart. The same handle and id must later be
        /// passed to UnregisterHotkey.
        /// </summary>
        public static bool TryRegisterHotkey(IntPtr handle, int id, string text)
        {
            uint modifiers;
            uint key;
            if (!ParseHotkey(text, out modifiers, out key))
            {
                return false;
            }
            try
            {
                return RegisterHotKey(handle, id, modifiers, key);
            }
            catch
            {
                return false;
            }
        }

        public static void UnregisterHotkey(IntPtr handle, int id)
        {
            try
            {
                UnregisterHotKey(handle, id);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits on '+', skips empty pieces and trims each token. Modifier names match
        /// case-insensitively, and any other token is parsed as a WPF Key name. Tracing
        /// "Ctrl+Alt+M": ctrl sets 0x0002, alt adds 0x0001 for 0x0003, and M becomes the
        /// virtual-key code of Key.M. Text with only modifiers, such as "Ctrl+Alt", returns false
        /// because no key was set. If several non-modifier tokens appear, the last one wins.
        /// </summary>
        public static bool ParseHotkey(string text, out uint modifiers, out uint virtualKey)
        {
            modifiers = 0;
            virtualKey = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string[] parts = text.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim();
                switch (token.ToLowerInvariant())
                {
                    case "ctrl":
                    case "control":
                        modifiers |= 0x0002;
                        continue;
                    case "alt":
                        modifiers |= 0x0001;
                        continue;
                    case "shift":
                        modifiers |= 0x0004;
                        continue;
                    case "win":
                        modifiers |= 0x0008;
                        continue;
                }
                // A digit names its number key (Key.D0 to Key.D9), not the Key value it spells.
                if (token.Length == 1 && token[0] >= '0' && token[0] <= '9') token = "D" + token;
                Key k;
                if (!Enum.TryParse(token, true, out k))
                {
                    return false;
                }
                virtualKey = (uint)KeyInterop.VirtualKeyFromKey(k);
            }
            return virtualKey != 0;
        }

        /// <summary>
        /// The path is wrapped in quotes so that a folder name containing spaces reaches Explorer
        /// as one argument.
        /// </summary>
        public static void OpenFolder(string path)
        {
            try
            {
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                Log.Error("open folder failed", ex);
            }
        }

        public static bool TryGetWindowRect(IntPtr hwnd, out RECT rect)
        {
            rect = new RECT();
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }
            return GetWindowRect(hwnd, out rect);
        }

        /// <summary>
        /// Centers the window on the monitor under the mouse pointer, first shrinking it if it is
        /// larger than that monitor's working area. For example, an 800 by 600 window on a 1920 by
        /// 1040 working area at 0,0 lands at x = 560, y = 220.
        /// </summary>
        public static void CenterOnCursorMonitor(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                RECT rect;
                if (!GetWindowRect(hwnd, out rect))
                {
                    return;
                }
                int w = rect.Right - rect.Left;
                int h = rect.Bottom - rect.Top;
                if (w <= 0 || h <= 0)
                {
                    return;
                }
                System.Drawing.Rectangle work = Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
                if (w > work.Width)
                {
                    w = work.Width;
                }
                if (h > work.Height)
                {
                    h = work.Height;
                }
                int x = work.Left + (work.Width - w) / 2;
                int y = work.Top + (work.Height - h) / 2;
                SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, 0x0014);
            }
            catch (Exception ex)
            {
                Log.Error("center window failed", ex);
            }
        }

        /// <summary>
        /// Pulls a window fully onto the working area of its own monitor. Size is capped first,
        /// then the left and top edges are pushed in, then the right and bottom. Because the width
        /// is by then no larger than the working area, the right-edge correction never moves the
        /// window past the left edge. Example: a 400-wide window at x = 1800 on a working area from
        /// 0 to 1920 moves to x = 1520.
        /// </summary>
        public static void ClampToWorkArea(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                RECT rect;
                if (!GetWindowRect(hwnd, out rect))
                {
                    return;
                }
                int w = rect.Right - rect.Left;
                int h = rect.Bottom - rect.Top;
                if (w <= 0 || h <= 0)
                {
                    return;
                }
                System.Drawing.Rectangle work = Screen.FromHandle(hwnd).WorkingArea;
                int x = rect.Left;
                int y = rect.Top;
                if (w > work.Width)
                {
                    w = work.Width;
                }
                if (h > work.Height)
                {
                    h = work.Height;
                }
                if (x < work.Left)
                {
                    x = work.Left;
                }
                if (y < work.Top)
                {
                    y = work.Top;
                }
                if (x + w > work.Right)
                {
                    x = work.Right - w;
                }
                if (y + h > work.Bottom)
                {
                    y = work.Bottom - h;
                }
                // SetWindowPos is called only when something changed, so a window already inside
                // its working area is neither moved nor resized.
                if (x != rect.Left || y != rect.Top || w != rect.Right - rect.Left || h != rect.Bottom - rect.Top)
                {
                    SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, 0x0014);
                }
            }
            catch (Exception ex)
            {
                Log.Error("clamp window failed", ex);
            }
        }
    }
}
