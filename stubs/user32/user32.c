/* Stand-in for Windows' user32.dll, built off Windows as libuser32.so beside Chorus.exe, where
 * Mono finds it for [DllImport("user32.dll")]. It has exactly the entry points Chorus calls:
 * the low-level keyboard hook fed by SendInput alone (nothing reads the X keyboard), key state,
 * FlashWindowEx (there is no taskbar to flash), DestroyIcon, and the list of top-level windows,
 * read from the X server of $DISPLAY. */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef int (*WNDENUMPROC)(uintptr_t hwnd, intptr_t lParam);

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
/* INPUT as on 64-bit Windows: the union is 8-aligned and as large as MOUSEINPUT (32 bytes). */
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { KEYBDINPUT ki; unsigned char mouse[32]; } u; } INPUT;

#define WH_KEYBOARD_LL 13
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define VK_SHIFT 0x10
#define VK_CONTROL 0x11
#define VK_MENU 0x12

static HOOKPROC hook;
static unsigned char down[256];

int FlashWindowEx(void *info) { (void)info; return 1; }

/* Under Mono an icon handle from Bitmap.GetHicon is a libgdiplus image, so that is what frees it. */
int DestroyIcon(void *icon) {
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
    int (*dispose)(void *) = gdiplus ? (int (*)(void *))dlsym(gdiplus, "GdipDisposeImage") : NULL;
    return dispose != NULL && dispose(icon) == 0;
}

intptr_t SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread) {
    (void)module; (void)thread;
    if (id != WH_KEYBOARD_LL) return 0;
    hook = proc;
    return 1;
}

int UnhookWindowsHookEx(intptr_t h) { if (h == 1) hook = 0; return h == 1; }

intptr_t CallNextHookEx(intptr_t h, int code, uintptr_t wParam, intptr_t lParam) {
    (void)h; (void)code; (void)wParam; (void)lParam;
    return 0;
}

short GetAsyncKeyState(int vk) {
    int held = vk >= 0 && vk < 256 && down[vk];
    /* The generic modifiers follow their left and right keys (VK_LSHIFT 0xA0 .. VK_RMENU 0xA5). */
    if (vk == VK_SHIFT) held |= down[0xA0] | down[0xA1];
    if (vk == VK_CONTROL) held |= down[0xA2] | down[0xA3];
    if (vk == VK_MENU) held |= down[0xA4] | down[0xA5];
    return held ? (short)0x8000 : 0;
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size) {
    if (size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type != INPUT_KEYBOARD) continue;
        int vk = inputs[i].u.ki.wVk & 0xFF, up = (inputs[i].u.ki.dwFlags & KEYEVENTF_KEYUP) != 0;
        down[vk] = !up;
        /* WM_KEYDOWN/UP, or WM_SYSKEYDOWN/UP while Alt is held. */
        int alt = GetAsyncKeyState(VK_MENU) != 0;
        uintptr_t msg = (up ? 0x0101 : 0x0100) + (alt ? 4 : 0);
        KBDLLHOOKSTRUCT k = { (uint32_t)vk, inputs[i].u.ki.wScan, up ? 0x80 : 0, 0, inputs[i].u.ki.dwExtraInfo };
        if (hook) hook(0, msg, (intptr_t)&k);
    }
    return count;
}

/* --- top-level windows, from the X server --- */

static Display *display(void) {
    static Display *d;
    if (!d) { XInitThreads(); d = XOpenDisplay(NULL); }
    return d;
}

static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }   /* windows come and go */

int EnumWindows(WNDENUMPROC proc, intptr_t lParam) {
    Display *d = display();
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
    for (int i = (int)n - 1; i >= 0 && proc(children[i], lParam); i--) { }   /* top of the stack first */
    if (children) XFree(children);
    return 1;
}

int IsWindowVisible(uintptr_t hwnd) {
    XWindowAttributes a;
    XErrorHandler old = XSetErrorHandler(ignore);
    int ok = display() && XGetWindowAttributes(display(), hwnd, &a) && a.map_state == IsViewable;
    XSetErrorHandler(old);
    return ok;
}

static unsigned char *property(uintptr_t hwnd, const char *name, Atom type, unsigned long *count) {
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    XErrorHandler old = XSetErrorHandler(ignore);
    if (XGetWindowProperty(display(), hwnd, XInternAtom(display(), name, False), 0, 4096, False, type,
                           &actual, &format, count, &after, &data) != Success || actual == None) {
        if (data) XFree(data);
        data = NULL;
    }
    XSetErrorHandler(old);
    return data;
}

/* The title as UTF-16: _NET_WM_NAME (UTF-8), else WM_NAME (Latin-1). */
int GetWindowTextW(uintptr_t hwnd, uint16_t *text, int max) {
    unsigned long len = 0;
    int utf8 = 1, n = 0;
    if (!display() || max <= 0) return 0;
    unsigned char *s = property(hwnd, "_NET_WM_NAME", XInternAtom(display(), "UTF8_STRING", False), &len);
    if (!s) { utf8 = 0; s = property(hwnd, "WM_NAME", XA_STRING, &len); }
    for (unsigned long i = 0; s && i < len && n < max - 1; ) {
        uint32_t c = s[i++];
        if (utf8 && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- && i < len) c = (c << 6) | (s[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            if (n + 2 >= max) break;
            c -= 0x10000;
            text[n++] = (uint16_t)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        text[n++] = (uint16_t)c;
    }
    text[n] = 0;
    if (s) XFree(s);
    return n;
}

/* The process id from _NET_WM_PID; the thread id is not known here, so it is 0. */
uint32_t GetWindowThreadProcessId(uintptr_t hwnd, uint32_t *pid) {
    unsigned long count = 0;
    unsigned char *p = display() ? property(hwnd, "_NET_WM_PID", XA_CARDINAL, &count) : NULL;
    if (pid) *pid = p && count ? (uint32_t)*(unsigned long *)p : 0;
    if (p) XFree(p);
    return 0;
}

/* The rectangle in root coordinates with the border, as the four 32-bit ints of a Windows RECT. */
int GetWindowRect(uintptr_t hwnd, int32_t *rect) {
    XWindowAttributes a;
    Window child;
    int x, y, ok;
    XErrorHandler old = XSetErrorHandler(ignore);
    ok = display() && XGetWindowAttributes(display(), hwnd, &a)
         && XTranslateCoordinates(display(), hwnd, a.root, 0, 0, &x, &y, &child);
    XSetErrorHandler(old);
    if (!ok) return 0;
    x -= a.border_width;
    y -= a.border_width;
    rect[0] = x; rect[1] = y; rect[2] = x + a.width + 2 * a.border_width; rect[3] = y + a.height + 2 * a.border_width;
    return 1;
}
