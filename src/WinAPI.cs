/*
 * Declares user32 and kernel32 calls. Most are public and called directly, while GetWindowRect,
 * the window-long entry points and ToUnicode stay private behind managed wrappers. The wrappers
 * turn a native RECT into a Rectangle, pick the 32- or 64-bit window-long export from the process
 * bitness, and turn a virtual key into text through a built keyboard state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MiteFen
{
    /// <summary>
    /// The user32 and kernel32 calls the add-in needs.
    /// </summary>
    internal static class WinAPI
    {
        public enum GWLParameter
        {
            /// <summary>
            /// This is the index of the owner window handle, the value read or replaced through
            /// GetWindowLong and SetWindowLong.
            /// </summary>
            GWL_HWNDPARENT = -8,
        }

        /// <summary>
        /// The bit values follow the Win32 volume flags, and bits not named here still come back as
        /// unnamed flags in the result.
        /// </summary>
        [Flags]
        public enum FileSystemFeature : uint
        {
            CaseSensitiveSearch = 0x1,
            CasePreservedNames = 0x2,
            UnicodeOnDisk = 0x4,
            ReadOnlyVolume = 0x80000,
        }

        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0,
            SCS_DOS_BINARY = 1,
            SCS_WOW_BINARY = 2,
            SCS_64BIT_BINARY = 6,
        }

        /// <summary>
        /// Four sequential ints match the native RECT, so GetWindowRect can fill it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, GWLParameter nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, GWLParameter nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, GWLParameter nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, GWLParameter nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool LockWindowUpdate(IntPtr hWndLock);

        /// <summary>
        /// Returns the number of UTF-16 units written: zero when the key types nothing, negative
        /// for a dead key.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
            [Out] char[] pwszBuff, int cchBuff, uint wFlags);

        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out FileSystemFeature fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        [DllImport("kernel32.dll", EntryPoint = "GetBinaryTypeW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetBinaryType(string lpApplicationName, out BinaryType lpBinaryType);

        /// <summary>
        /// The window's bounds in screen coordinates, frame included; empty when the handle is not
        /// a window.
        /// </summary>
        public static Rectangle GetWindowRectangle(IntPtr hWnd)
        {
            RECT rect;
            // A failed call, such as for a handle that is no longer a window, yields
            // Rectangle.Empty instead of unset values.
            if (!GetWindowRect(hWnd, out rect)) return Rectangle.Empty;
            return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        public static IntPtr GetWindowLong(IntPtr hWnd, GWLParameter nIndex)
        {
            // IntPtr.Size is 8 only in a 64-bit process. The 32-bit user32 exports no
            // GetWindowLongPtrW, so calling it there would fail with EntryPointNotFoundException.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);
        }

        public static IntPtr SetWindowLong(IntPtr hWnd, GWLParameter nIndex, IntPtr dwNewLong)
        {
            // Returns the value that was replaced, from whichever export matches the process
            // bitness.
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : SetWindowLong32(hWnd, nIndex, dwNewLong);
        }

        /// <summary>
        /// The text the key types on the current keyboard layout, with or without Shift; empty for
        /// a key that types nothing.
        /// </summary>
        public static string GetCharsFromKeys(Keys keys, bool shift)
        {
            const byte KeyDown = 0x80;
            // All 256 key states start as up, so only Shift can be down; Caps Lock and Ctrl have
            // no effect on the result.
            byte[] keyboardState = new byte[256];
            if (shift) keyboardState[(int)Keys.ShiftKey] = KeyDown;
            char[] buffer = new char[8];
            // Masking with Keys.KeyCode drops the modifier bits, so Keys.A | Keys.Shift asks for
            // the same key as Keys.A, and Shift counts only through the shift flag. On a US
            // layout, Keys.D1 gives "1", and "!" with shift.
            int count = ToUnicode((uint)(keys & Keys.KeyCode), 0, keyboardState, buffer, buffer.Length, 0);
            // A negative count is a dead key, which types nothing by itself.
            return count > 0 ? new string(buffer, 0, Math.Min(count, buffer.Length)) : string.Empty;
        }
    }
}
