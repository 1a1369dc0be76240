using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Chorus {
    // The global keyboard: a WH_KEYBOARD_LL hook, key state and synthetic key presses.
    static class KeyboardHook {
        public delegate IntPtr Proc(int nCode, IntPtr wParam, IntPtr lParam);

        // INPUT with a KEYBDINPUT, laid out as on 64-bit Windows (the union starts at 8).
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        struct INPUT {
            [FieldOffset(0)] public uint type;
            [FieldOffset(8)] public ushort wVk;
            [FieldOffset(10)] public ushort wScan;
            [FieldOffset(12)] public uint dwFlags;
            [FieldOffset(16)] public uint time;
            [FieldOffset(24)] public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookExW(int idHook, Proc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")]
        static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        public static IntPtr Install(Proc proc) {
            return SetWindowsHookExW(13, proc, IntPtr.Zero, 0);   // WH_KEYBOARD_LL
        }

        public static void Remove(IntPtr hook) {
            UnhookWindowsHookEx(hook);
        }

        public static IntPtr Next(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam) {
            return CallNextHookEx(hook, nCode, wParam, lParam);
        }

        public static bool IsDown(int vk) {
            return (GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        // A key-down then a key-up of vk.
        public static void Tap(int vk) {
            var keys = new[] {
                new INPUT { type = 1, wVk = (ushort)vk },                   // INPUT_KEYBOARD
                new INPUT { type = 1, wVk = (ushort)vk, dwFlags = 0x0002 }, // KEYEVENTF_KEYUP
            };
            SendInput((uint)keys.Length, keys, Marshal.SizeOf(typeof(INPUT)));
        }

        static readonly Dictionary<string, int> Named = new Dictionary<string, int> {
            { "Space", 0x20 }, { "Enter", 0x0D }, { "Tab", 0x09 }, { "Escape", 0x1B },
            { "Backspace", 0x08 }, { "ArrowLeft", 0x25 }, { "ArrowUp", 0x26 },
            { "ArrowRight", 0x27 }, { "ArrowDown", 0x28 }, { "Insert", 0x2D }, { "Delete", 0x2E },
            { "Home", 0x24 }, { "End", 0x23 }, { "PageUp", 0x21 }, { "PageDown", 0x22 },
            { "CapsLock", 0x14 }, { "ShiftLeft", 0xA0 }, { "ShiftRight", 0xA1 },
            { "ControlLeft", 0xA2 }, { "ControlRight", 0xA3 }, { "AltLeft", 0xA4 },
            { "AltRight", 0xA5 }, { "Backquote", 0xC0 }, { "Minus", 0xBD }, { "Equal", 0xBB },
            { "BracketLeft", 0xDB }, { "BracketRight", 0xDD }, { "Backslash", 0xDC },
            { "Semicolon", 0xBA }, { "Quote", 0xDE }, { "Comma", 0xBC }, { "Period", 0xBE },
            { "Slash", 0xBF },
        };

        // The virtual-key code for a DOM KeyboardEvent.code; 0 for an unknown or empty code.
        public static int VirtualKey(string code) {
            if (string.IsNullOrEmpty(code)) return 0;
            int n;
            if (code.Length == 4 && code.StartsWith("Key") && code[3] >= 'A' && code[3] <= 'Z')
                return code[3];   // VK_A..VK_Z are the letters themselves
            if (code.Length == 6 && code.StartsWith("Digit") && char.IsDigit(code[5]))
                return code[5];   // likewise VK_0..VK_9
            if (code.Length == 7 && code.StartsWith("Numpad") && char.IsDigit(code[6]))
                return 0x60 + code[6] - '0';
            if (code[0] == 'F' && int.TryParse(code.Substring(1), out n) && n >= 1 && n <= 24
                && code.Substring(1) == n.ToString())
                return 0x70 + n - 1;
            return Named.TryGetValue(code, out n) ? n : 0;
        }
    }
}
