/*
 * Stand-in for Windows' user32, kernel32 and dwmapi, so that SnapBackHelper and the setup dialog run
 * off Windows. build.sh compiles it into stubs/win32/bin as libuser32.dll.so, libkernel32.dll.so
 * and libdwmapi.dll.so, the names .NET's and Mono's loaders try for "user32.dll" and the rest.
 * The top-level windows are the lines of the tab-separated file named by WIN32_STUB_WINDOWS: hwnd,
 * pid, image path, class, title, visible, owner, extended style, showCmd, dpi, left, top, right,
 * bottom (physical pixels), monitor device. Lines starting with # are skipped. SetWindowPlacement
 * and ShowWindow change a window and write the file back, so a later run sees the change. A
 * process handle is the process id; a monitor handle is 1 + the first window on that monitor.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef intptr_t HWND;
typedef BOOL (*WNDENUMPROC)(HWND hwnd, intptr_t lParam);

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t length, flags; int32_t showCmd; POINT ptMinPosition, ptMaxPosition; RECT rcNormalPosition; } WINDOWPLACEMENT;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;

#define HEADER "# hwnd\tpid\timage\tclass\ttitle\tvisible\towner\texstyle\tshowCmd\tdpi\tleft\ttop\tright\tbottom\tmonitor\n"
#define MAX_WINDOWS 256
#define GW_OWNER 4
#define GWL_EXSTYLE (-20)

typedef struct {
    HWND hwnd, owner;
    uint32_t pid, dpi;
    int visible, exstyle, showCmd;
    RECT rect;
    char image[512], cls[256], title[512], monitor[64];
} Window;

static Window windows[MAX_WINDOWS];
static int count = -1;

static void load(void)
{
    const char *path = getenv("WIN32_STUB_WINDOWS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[2048];
    count = 0;
    if (!file) return;
    while (count < MAX_WINDOWS && fgets(line, sizeof line, file)) {
        char *field[15], *p = line;
        int n = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0) continue;
        while (n < 15) {
            field[n++] = p;
            if (!(p = strchr(p, '\t'))) break;
            *p++ = 0;
        }
        if (n < 15) continue;
        Window *w = &windows[count++];
        w->hwnd = (HWND)strtoll(field[0], NULL, 0);
        w->pid = (uint32_t)strtoul(field[1], NULL, 0);
        snprintf(w->image, sizeof w->image, "%s", field[2]);
        snprintf(w->cls, sizeof w->cls, "%s", field[3]);
        snprintf(w->title, sizeof w->title, "%s", field[4]);
        w->visible = atoi(field[5]);
        w->owner = (HWND)strtoll(field[6], NULL, 0);
        w->exstyle = (int)strtol(field[7], NULL, 0);
        w->showCmd = atoi(field[8]);
        w->dpi = (uint32_t)strtoul(field[9], NULL, 0);
        w->rect = (RECT){ atoi(field[10]), atoi(field[11]), atoi(field[12]), atoi(field[13]) };
        snprintf(w->monitor, sizeof w->monitor, "%s", field[14]);
    }
    fclose(file);
}

static void save(void)
{
    const char *path = getenv("WIN32_STUB_WINDOWS");
    FILE *file = path ? fopen(path, "w") : NULL;
    if (!file) return;
    fputs(HEADER, file);
    for (int i = 0; i < count; i++) {
        Window *w = &windows[i];
        fprintf(file, "%ld\t%u\t%s\t%s\t%s\t%d\t%ld\t%d\t%d\t%u\t%d\t%d\t%d\t%d\t%s\n",
                (long)w->hwnd, w->pid, w->image, w->cls, w->title, w->visible, (long)w->owner, w->exstyle,
                w->showCmd, w->dpi, w->rect.left, w->rect.top, w->rect.right, w->rect.bottom, w->monitor);
    }
    fclose(file);
}

static Window *find(HWND hwnd)
{
    if (count < 0) load();
    for (int i = 0; i < count; i++)
        if (windows[i].hwnd == hwnd) return &windows[i];
    return NULL;
}

/* Writes UTF-8 text as UTF-16 into out, cut to max - 1 units and terminated, and returns the units
 * written; with no out, returns the whole length. */
static int to_utf16(const char *text, WCHAR *out, int max)
{
    WCHAR all[1024];
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p && n < 1022;) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            all[n++] = (WCHAR)(0xD800 | ((c - 0x10000) >> 10));
            all[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            all[n++] = (WCHAR)c;
        }
    }
    if (!out) return n;
    if (max <= 0) return 0;
    if (n > max - 1) n = max - 1;
    memcpy(out, all, n * sizeof(WCHAR));
    out[n] = 0;
    return n;
}

static void show(Window *w, int cmd)
{
    w->visible = cmd != 0;
    switch (cmd) {
    case 2: case 6: case 7: case 11: w->showCmd = 2; break; /* the minimizing commands */
    case 3: w->showCmd = 3; break;
    case 1: case 4: case 9: case 10: w->showCmd = 1; break;
    }
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    load();
    for (int i = 0; i < count; i++)
        if (!callback(windows[i].hwnd, lParam)) break;
    return 1;
}

BOOL IsWindowVisible(HWND hwnd)
{
    Window *w = find(hwnd);
    return w && w->visible;
}

int GetClassNameW(HWND hwnd, WCHAR *name, int max)
{
    Window *w = find(hwnd);
    return w ? to_utf16(w->cls, name, max) : 0;
}

int GetWindowTextLengthW(HWND hwnd)
{
    Window *w = find(hwnd);
    return w ? to_utf16(w->title, NULL, 0) : 0;
}

int GetWindowTextW(HWND hwnd, WCHAR *text, int max)
{
    Window *w = find(hwnd);
    return w ? to_utf16(w->title, text, max) : 0;
}

HWND GetWindow(HWND hwnd, uint32_t cmd)
{
    Window *w = find(hwnd);
    return w && cmd == GW_OWNER ? w->owner : 0;
}

int32_t GetWindowLongW(HWND hwnd, int index)
{
    Window *w = find(hwnd);
    return w && index == GWL_EXSTYLE ? w->exstyle : 0;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    Window *w = find(hwnd);
    if (pid) *pid = w ? w->pid : 0;
    return w ? w->pid : 0;
}

intptr_t OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
    if (count < 0) load();
    for (int i = 0; i < count; i++)
        if (windows[i].pid == pid) return pid;
    return 0;
}

BOOL QueryFullProcessImageNameW(intptr_t process, uint32_t flags, WCHAR *name, uint32_t *size)
{
    for (int i = 0; i < count; i++) {
        if (windows[i].pid != (uint32_t)process) continue;
        if ((uint32_t)to_utf16(windows[i].image, NULL, 0) >= *size) return 0;
        *size = (uint32_t)to_utf16(windows[i].image, name, (int)*size);
        return 1;
    }
    return 0;
}

BOOL CloseHandle(intptr_t handle)
{
    return 1;
}

BOOL GetWindowPlacement(HWND hwnd, WINDOWPLACEMENT *placement)
{
    Window *w = find(hwnd);
    if (!w || placement->length != sizeof(WINDOWPLACEMENT)) return 0;
    placement->flags = 0;
    placement->showCmd = w->showCmd;
    placement->ptMinPosition = placement->ptMaxPosition = (POINT){ -1, -1 };
    placement->rcNormalPosition = w->rect;
    return 1;
}

BOOL SetWindowPlacement(HWND hwnd, const WINDOWPLACEMENT *placement)
{
    Window *w = find(hwnd);
    if (!w || placement->length != sizeof(WINDOWPLACEMENT)) return 0;
    w->rect = placement->rcNormalPosition;
    show(w, placement->showCmd);
    save();
    return 1;
}

BOOL ShowWindow(HWND hwnd, int cmd)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    BOOL wasVisible = w->visible;
    show(w, cmd);
    save();
    return wasVisible;
}

BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    *rect = w->rect;
    return 1;
}

uint32_t GetDpiForWindow(HWND hwnd)
{
    Window *w = find(hwnd);
    return w ? w->dpi : 0;
}

intptr_t MonitorFromWindow(HWND hwnd, uint32_t flags)
{
    Window *w = find(hwnd);
    if (!w) return 0;
    for (int i = 0;; i++)
        if (strcmp(windows[i].monitor, w->monitor) == 0) return i + 1;
}

BOOL GetMonitorInfoW(intptr_t monitor, MONITORINFOEXW *info)
{
    if (monitor < 1 || monitor > count) return 0;
    if (info->cbSize >= sizeof(MONITORINFOEXW)) to_utf16(windows[monitor - 1].monitor, info->szDevice, 32);
    return 1;
}

/* The dark frame the setup dialog asks for has nothing to draw on here: accepted as S_OK. */
int DwmSetWindowAttribute(intptr_t hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    return 0;
}
