using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Chorus {
    static class Taskbar {
        // The shell's ITaskbarList3. Only SetOverlayIcon is called; the methods before it are
        // declared just to keep the vtable order.
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3 {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
            void RegisterTab(IntPtr tab, IntPtr mdi);
            void UnregisterTab(IntPtr tab);
            void SetTabOrder(IntPtr tab, IntPtr insertBefore);
            void SetTabActive(IntPtr tab, IntPtr mdi, uint reserved);
            void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
            void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        }

        static ITaskbarList3 list;

        // A null icon clears the badge. Where the shell has no taskbar (Mono) it does nothing.
        public static void SetOverlay(IntPtr hwnd, Icon icon, string text) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try {
                if (list == null) {
                    list = (ITaskbarList3)Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
                    list.HrInit();
                }
                list.SetOverlayIcon(hwnd, icon == null ? IntPtr.Zero : icon.Handle, text);
            } catch (COMException) { }   // Explorer not running: no taskbar to badge
        }
    }
}
