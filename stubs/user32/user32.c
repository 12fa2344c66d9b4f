/*
 * Stand-in for Windows' user32.dll, which these machines lack: the window and input calls that
 * L2LoginManager.Native imports, built as libuser32.so so that mono finds it on LD_LIBRARY_PATH.
 * It is not a window manager. Every running process has one 800x600 top-level window, whose
 * handle is the process id and which shows one second after the process starts. Input is not
 * delivered anywhere: what would reach a window is written, a line each, to the file named by
 * USER32_LOG (standard error when unset):
 *   foreground <h> | click <x> <y> | char <h> <c> | key <h> TAB | key <h> RETURN
 */
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HWND;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define KEYEVENTF_SCANCODE 0x8
#define MOUSEEVENTF_LEFTDOWN 0x2
#define WM_KEYDOWN 0x100
#define WM_CHAR 0x102
#define VK_TAB 0x09
#define VK_RETURN 0x0D
#define VK_SHIFT 0x10

static HWND foreground;
static POINT cursor;
static int shift_down;

static void say(const char *fmt, ...)
{
    const char *path = getenv("USER32_LOG");
    FILE *f = path && *path ? fopen(path, "a") : stderr;
    va_list ap;
    if (!f) return;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    if (f == stderr) fflush(f); else fclose(f);
}

static long id(HWND h) { return (long)(intptr_t)h; }

/* One UTF-16 code unit as a "char" line, in UTF-8. */
static void say_char(HWND h, unsigned c)
{
    char s[4] = { 0 };
    if (c < 0x80) s[0] = (char)c;
    else if (c < 0x800) { s[0] = (char)(0xC0 | c >> 6); s[1] = (char)(0x80 | (c & 0x3F)); }
    else { s[0] = (char)(0xE0 | c >> 12); s[1] = (char)(0x80 | (c >> 6 & 0x3F)); s[2] = (char)(0x80 | (c & 0x3F)); }
    say("char %ld %s", id(h), s);
}

/* US layout: printable ASCII to VkKeyScan's value (low byte the key, 0x100 with Shift), else -1. */
static int us_key(unsigned c)
{
    static const char plain[] = "`1234567890-=[]\\;',./";
    static const char shifted[] = "~!@#$%^&*()_+{}|:\"<>?";
    static const unsigned char vk[] = { 0xC0, '1', '2', '3', '4', '5', '6', '7', '8', '9', '0',
                                        0xBD, 0xBB, 0xDB, 0xDD, 0xDC, 0xBA, 0xDE, 0xBC, 0xBE, 0xBF };
    int i;
    if (c >= 'a' && c <= 'z') return (int)(c - 'a' + 'A');
    if (c >= 'A' && c <= 'Z') return 0x100 | (int)c;
    if (c == ' ') return ' ';
    for (i = 0; plain[i]; i++)
    {
        if ((unsigned char)plain[i] == c) return vk[i];
        if ((unsigned char)shifted[i] == c) return 0x100 | vk[i];
    }
    return -1;
}

/* A key press that reaches the window h: Tab and Enter by name, others through the US layout. */
static void key_down(HWND h, unsigned vk)
{
    unsigned c;
    if (vk == VK_TAB) { say("key %ld TAB", id(h)); return; }
    if (vk == VK_RETURN) { say("key %ld RETURN", id(h)); return; }
    for (c = 0x20; c < 0x7F; c++)
        if (us_key(c) == (int)(vk | (shift_down ? 0x100 : 0))) { say_char(h, c); return; }
}

BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    if (!d) return 0;
    while ((e = readdir(d)) != NULL)
    {
        long pid = strtol(e->d_name, NULL, 10);
        if (pid > 0 && !proc((HWND)(intptr_t)pid, lparam)) break;
    }
    closedir(d);
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    if (pid) *pid = (uint32_t)id(h);
    return (uint32_t)id(h);
}

/* Seconds since the process h started, from /proc: its stat's 22nd field against the uptime. */
static double age(HWND h)
{
    char path[64], line[1024], *p;
    unsigned long long start = 0;
    double up = 0;
    FILE *f;
    snprintf(path, sizeof path, "/proc/%ld/stat", id(h));
    if (!(f = fopen(path, "r"))) return 0;
    p = fgets(line, sizeof line, f) ? strrchr(line, ')') : NULL;
    fclose(f);
    if (!p || sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu", &start) != 1) return 0;
    if (!(f = fopen("/proc/uptime", "r"))) return 0;
    if (fscanf(f, "%lf", &up) != 1) up = 0;
    fclose(f);
    return up - (double)start / sysconf(_SC_CLK_TCK);
}

BOOL IsWindowVisible(HWND h) { return id(h) > 0 && (kill((pid_t)id(h), 0) == 0 || errno == EPERM) && age(h) >= 1; }

BOOL GetWindowRect(HWND h, RECT *r) { r->left = 0; r->top = 0; r->right = 800; r->bottom = 600; return 1; }
BOOL GetClientRect(HWND h, RECT *r) { return GetWindowRect(h, r); }
BOOL ClientToScreen(HWND h, POINT *p) { return 1; }
BOOL IsIconic(HWND h) { return 0; }
BOOL ShowWindow(HWND h, int cmd) { return 1; }
BOOL BringWindowToTop(HWND h) { return 1; }
BOOL AttachThreadInput(uint32_t from, uint32_t to, BOOL attach) { return 1; }
BOOL RegisterHotKey(HWND h, int hotkey, unsigned mods, unsigned vk) { return 1; }
BOOL UnregisterHotKey(HWND h, int hotkey) { return 1; }

BOOL SetForegroundWindow(HWND h)
{
    foreground = h;
    say("foreground %ld", id(h));
    return 1;
}

BOOL SetCursorPos(int x, int y) { cursor.x = x; cursor.y = y; return 1; }
BOOL GetCursorPos(POINT *p) { *p = cursor; return 1; }
HWND WindowFromPoint(POINT p) { return foreground; }
HWND GetAncestor(HWND h, unsigned flags) { return foreground; }

unsigned MapVirtualKeyW(unsigned code, unsigned type) { return code; }
short VkKeyScanW(uint16_t c) { return (short)us_key(c); }

/* Like Windows, takes nothing when cb is not the size of one INPUT. */
unsigned SendInput(unsigned n, INPUT *in, int cb)
{
    unsigned i;
    if (cb != (int)sizeof(INPUT)) return 0;
    for (i = 0; i < n; i++)
    {
        if (in[i].type == 0)
        {
            if (in[i].u.mi.dwFlags & MOUSEEVENTF_LEFTDOWN) say("click %d %d", cursor.x, cursor.y);
            continue;
        }
        KEYBDINPUT *k = &in[i].u.ki;
        int up = (k->dwFlags & KEYEVENTF_KEYUP) != 0;
        unsigned vk = (k->dwFlags & KEYEVENTF_SCANCODE) ? k->wScan : k->wVk;
        if (k->dwFlags & KEYEVENTF_UNICODE) { if (!up) say_char(foreground, k->wScan); }
        else if (vk == VK_SHIFT) shift_down = !up;
        else if (!up) key_down(foreground, vk);
    }
    return n;
}

BOOL PostMessageW(HWND h, unsigned msg, uintptr_t wparam, intptr_t lparam)
{
    if (msg == WM_CHAR) say_char(h, (unsigned)wparam);
    else if (msg == WM_KEYDOWN && (wparam == VK_TAB || wparam == VK_RETURN)) key_down(h, (unsigned)wparam);
    return 1;
}
