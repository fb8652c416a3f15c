/*
 * Thin user32 wrappers with no state of their own: hotkey and clipboard-listener imports,
 * foreground-window calls, and two helpers. OwnerProcess names the process owning the clipboard.
 * CtrlV types Ctrl+V into whichever window has focus.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SollaTro
{
    internal static class Native
    {
        /// <summary>
        /// Modifier flags for RegisterHotKey. MOD_NOREPEAT stops a held key from sending repeated
        /// WM_HOTKEY messages.
        /// </summary>
        public const uint MOD_ALT = 0x0001, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
        public const int WM_CLIPBOARDUPDATE = 0x031D, WM_HOTKEY = 0x0312;

        [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern uint RegisterClipboardFormat(string name);
        [DllImport("user32.dll")] public static extern bool IsClipboardFormatAvailable(uint f);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
        [DllImport("user32.dll")] public static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern uint SendInput(uint n, INPUT[] inputs, int size);

        public static string OwnerProcess()
        {
            try
            {
                // The chain runs from window handle to process id. Any failure along it lands in
                // the catch and yields an empty string.
                uint pid; GetWindowThreadProcessId(GetClipboardOwner(), out pid);
                using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName.ToLowerInvariant();
            }
            catch { return ""; }
        }

        /// <summary>
        /// pad enlarges the struct so that Marshal.SizeOf matches what SendInput expects for its
        /// input union, whose largest member is bigger than the keyboard one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct INPUT { public uint type; public KEYBDINPUT ki; private long pad; }
        [StructLayout(LayoutKind.Sequential)] private struct KEYBDINPUT { public ushort vk; public ushort scan; public uint flags; public uint time; public IntPtr extra; }

        public static void CtrlV()
        {
            // Order matters: Ctrl down, V down, V up, Ctrl up. Flag 2 marks a release, so Ctrl is
            // held while V is pressed.
            INPUT[] i = { K(0x11, 0), K(0x56, 0), K(0x56, 2), K(0x11, 2) };
            SendInput((uint)i.Length, i, Marshal.SizeOf(typeof(INPUT)));
        }

        private static INPUT K(ushort vk, uint flags)
        {
            return new INPUT { type = 1, ki = new KEYBDINPUT { vk = vk, flags = flags } };
        }
    }
}
