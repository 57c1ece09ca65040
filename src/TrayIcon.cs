/*
 * Puts the program in the notification area through a hidden window that owns the icon and
 * receives its callbacks. The constructor makes that window, hooks its messages, extracts the
 * program file's icon and registers it, so Note only works after construction. The hook sends
 * right-clicks to a popup menu and selections to Open, and re-registers the icon when the taskbar
 * is recreated. The added flag is shared by Add, Note and Dispose, and Dispose removes the icon,
 * frees its handle and closes the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SomedayDesk
{
    /// <summary>The icon in the notification area: selecting it opens the desk, and its
    /// right-click menu offers Open and Quit.</summary>
    internal sealed class TrayIcon : IDisposable
    {
        /// <summary>
        /// The shell sends this message back to the hidden window for every event on the icon; it
        /// sits in the WM_APP range, so it can't clash with system messages.
        /// </summary>
        private const int CallbackMessage = 0x8001;
        /// <summary>
        /// TrackPopupMenuEx returns 0 when nothing is chosen, so command ids start at 1.
        /// </summary>
        private const int OpenCommand = 1, QuitCommand = 2;
        private readonly HwndSource window;
        private readonly IntPtr icon;
        /// <summary>
        /// Explorer broadcasts this registered message when the taskbar is recreated, for example
        /// after it restarts, and every icon has to be added again then.
        /// </summary>
        private readonly uint taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        /// <summary>
        /// True only while the shell holds the icon; no balloon is sent and no delete is made
        /// without it.
        /// </summary>
        private bool added;

        public event Action? Open, Quit;

        public TrayIcon()
        {
            // A zero-size window that is never shown; it exists only as the icon's owner and
            // message target.
            window = new HwndSource(new HwndSourceParameters("SomedayDesk tray") { Width = 0, Height = 0, WindowStyle = unchecked((int)0x80000000) /* WS_POPUP, never shown */ });
            window.AddHook(Messages);

            // The program file's own icon, at the notification area's small size.
            var small = GetSystemMetrics(49 /* SM_CXSMICON */);
            nint[] icons = new nint[1];
            int[] ids = new int[1];
            // On failure, or with no process path, icon stays zero and the shell gets no icon
            // handle.
            if (Environment.ProcessPath is { } file && PrivateExtractIcons(file, 0, small, small, icons, ids, 1, 0) > 0)
                icon = icons[0];

            Add();
        }

        private void Add()
        {
            var data = Data(Flag.Message | Flag.Icon | Flag.Tip | Flag.ShowTip);
            // Note and Dispose only act once this has succeeded. On TaskbarCreated the icon may
            // still be there, so a failed add is followed by a modify of the existing one.
            added = Shell_NotifyIcon(Notify.Add, ref data) || Shell_NotifyIcon(Notify.Modify, ref data);

            // Version 4 is what gives the callback its shape: the button in the message's
            // low word, the position where it was said.
            data.uVersion = 4;
            // The version is only set on an icon the shell accepted.
            if (added) Shell_NotifyIcon(Notify.SetVersion, ref data);
        }

        /// <summary>Shows a balloon with the title and words; when it can wait, it respects
        /// the system's quiet time.</summary>
        public void Note(string title, string words, bool canWait = true)
        {
            if (!added) return;
            var data = Data(Flag.Info);
            data.szInfoTitle = title;
            data.szInfo = words;
            // Info shows the standard icon; with canWait, quiet time can hold the balloon back.
            data.dwInfoFlags = NIIF_INFO | (canWait ? NIIF_RESPECT_QUIET_TIME : 0);
            // SetLastError on the import is what makes the logged error code meaningful.
            if (!Shell_NotifyIcon(Notify.Modify, ref data))
                BravoTra.Diagnostics.AppLog.Warn($"The notification wasn't shown (error {Marshal.GetLastWin32Error()})");
        }

        /// <summary>
        /// The shell identifies the icon by window handle plus uID 1, so every Add, Modify and
        /// Delete must build its data here; the flags say which fields the shell reads.
        /// </summary>
        private NOTIFYICONDATA Data(Flag flags) => new()
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = window.Handle,
            uID = 1,
            uFlags = (int)flags,
            uCallbackMessage = CallbackMessage,
            hIcon = icon,
            szTip = "SomedayDesk",
            szInfo = "",
            szInfoTitle = ""
        };

        private IntPtr Messages(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == taskbarCreated) Add();
            else if (msg == CallbackMessage)
            {
                // Under version 4 the event sits in lParam's low word, e.g. 0x007B for a context
                // menu, 0x0400 for a select.
                var why = lParam.ToInt64() & 0xFFFF;
                if (why == 0x007B /* WM_CONTEXTMENU */) ShowMenu();

                // The desk opens on a click, on the keyboard's select, and on the balloon.
                else if (why is (NIN_SELECT or NIN_KEYSELECT or NIN_BALLOONUSERCLICK))
                    Open?.Invoke();
                // Every callback message counts as handled, including ones nothing acts on, such
                // as mouse moves.
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void ShowMenu()
        {
            var menu = CreatePopupMenu();
            try
            {
                AppendMenu(menu, 0, OpenCommand, "Open SomedayDesk");
                AppendMenu(menu, 0x0800 /* MF_SEPARATOR */, 0, null);
                AppendMenu(menu, 0, QuitCommand, "Quit SomedayDesk");
                SetMenuDefaultItem(menu, OpenCommand, 0);
                GetCursorPos(out var point);

                // Without focus on the window the menu won't close when you click away from it.
                SetForegroundWindow(window.Handle);
                var chosen = TrackPopupMenuEx(menu, TPM_.ReturnCommand | TPM_.RightButton | TPM_.BottomAlign, point.X, point.Y, window.Handle, IntPtr.Zero);
                // Posting an empty message after the menu returns is the usual follow-up to
                // SetForegroundWindow, so the next click on the icon works.
                PostMessage(window.Handle, 0 /* WM_NULL */, IntPtr.Zero, IntPtr.Zero);

                // Clicking away returns 0, which matches neither command.
                if (chosen == OpenCommand) Open?.Invoke();
                else if (chosen == QuitCommand) Quit?.Invoke();
            }
            finally { DestroyMenu(menu); }
        }

        /// <summary>
        /// Removes the icon before freeing its handle and the window it belongs to.
        /// </summary>
        public void Dispose()
        {
            if (added)
            {
                var data = Data(0);
                Shell_NotifyIcon(Notify.Delete, ref data);
                added = false;
            }
            // The handle came from PrivateExtractIcons, so this class owns it and must destroy it.
            if (icon != 0) DestroyIcon(icon);
            window.Dispose();
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Shell_NotifyIcon(Notify message, ref NOTIFYICONDATA data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, nint[] icons, int[] ids, uint count, uint flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint icon);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern nint CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(nint menu, int flags, int id, string? text);

        [DllImport("user32.dll")]
        private static extern bool SetMenuDefaultItem(nint menu, int item, int byPosition);

        [DllImport("user32.dll")]
        private static extern int TrackPopupMenuEx(nint menu, TPM_ flags, int x, int y, nint owner, IntPtr parameters);

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(nint menu);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(nint hwnd, int msg, IntPtr wParam, IntPtr lParam);

        private enum Notify { Add = 0, Modify = 1, Delete = 2, SetVersion = 4 }

        /// <summary>
        /// These select which NOTIFYICONDATA fields a given call applies.
        /// </summary>
        [Flags] private enum Flag { Message = 0x1, Icon = 0x2, Tip = 0x4, Info = 0x10, ShowTip = 0x80 }

        [Flags] private enum TPM_ { RightButton = 0x2, BottomAlign = 0x20, ReturnCommand = 0x100 }

        private const int NIIF_INFO = 0x1, NIIF_RESPECT_QUIET_TIME = 0x80;
        /// <summary>
        /// Values that arrive in the callback's low word under version 4.
        /// </summary>
        private const int NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401, NIN_BALLOONUSERCLICK = 0x0405;

        /// <summary>
        /// The layout has to match the shell's wide-character NOTIFYICONDATA field for field, fixed
        /// string buffers included; cbSize tells the shell which layout it is reading.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public nint hWnd;
            public int uID, uFlags, uCallbackMessage;
            public nint hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string? szTip;
            public int dwState, dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? szInfo;
            public int uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string? szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public nint hBalloonIcon;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }
    }
}
