/* Stand-in for the Windows host's window manager (user32.dll and dwmapi.dll), for running DockLayer
   under Mono on Linux; built twice, as libuser32.so and libdwmapi.so. Only the entry points DockLayer
   declares, over a window list that other processes can see and change: the text file named by
   STUB_WINDOWS, one window a line in Z order, top first:
       handle pid class flags [name=value ...]
   flags: v visible, m minimised, t topmost, f the foreground window; "-" for none. The rest of the
   line holds the window's props. The shell window is the one of class Progman; the desktop window is
   a fixed handle outside the list. Each call reads the file; SetWindowPos and SetProp write it back,
   through a new file put in its place, under a lock on STUB_WINDOWS.lock. There are no event hooks
   and no messages: DockLayer then polls. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define DESKTOP 0x10010
#define MAX_WINDOWS 256

typedef uint16_t wchar;
typedef struct {
    long handle;
    unsigned pid;
    char name[64], props[1024];
    int visible, minimised, topmost, foreground;
} window;

static window windows[MAX_WINDOWS];
static int count;

static void read_list(void) {
    char line[1200], flags[8];
    int used;
    const char *path = getenv("STUB_WINDOWS");
    FILE *file = path ? fopen(path, "r") : NULL;
    count = 0;
    while (file && count < MAX_WINDOWS && fgets(line, sizeof line, file)) {
        window *w = &windows[count];
        if (line[0] == '#' || sscanf(line, "%ld %u %63s %7s %n", &w->handle, &w->pid, w->name, flags, &used) != 4)
            continue;
        line[strcspn(line, "\r\n")] = 0;
        snprintf(w->props, sizeof w->props, "%s", line + used);
        w->visible = strchr(flags, 'v') != NULL;
        w->minimised = strchr(flags, 'm') != NULL;
        w->topmost = strchr(flags, 't') != NULL;
        w->foreground = strchr(flags, 'f') != NULL;
        count++;
    }
    if (file) fclose(file);
}

static void write_list(void) {
    char temporary[4096];
    const char *path = getenv("STUB_WINDOWS");
    snprintf(temporary, sizeof temporary, "%s.%d.tmp", path, (int)getpid());
    FILE *file = fopen(temporary, "w");
    if (!file) return;
    for (int i = 0; i < count; i++) {
        window *w = &windows[i];
        int none = !w->visible && !w->minimised && !w->topmost && !w->foreground;
        fprintf(file, "%ld %u %s %s%s%s%s%s %s\n", w->handle, w->pid, w->name, none ? "-" : "",
                w->visible ? "v" : "", w->minimised ? "m" : "", w->topmost ? "t" : "", w->foreground ? "f" : "",
                w->props);
    }
    fclose(file);
    rename(temporary, path);
}

static int lock(void) {
    char path[4096];
    snprintf(path, sizeof path, "%s.lock", getenv("STUB_WINDOWS") ? getenv("STUB_WINDOWS") : "");
    int descriptor = open(path, O_CREAT | O_RDWR, 0666);
    if (descriptor >= 0) flock(descriptor, LOCK_EX);
    read_list();
    return descriptor;
}

static void unlock(int descriptor, int changed) {
    if (changed) write_list();
    if (descriptor >= 0) close(descriptor);
}

static int position(intptr_t handle) {
    for (int i = 0; i < count; i++) if (windows[i].handle == handle) return i;
    return -1;
}

static window *find(intptr_t handle) {
    read_list();
    int i = position(handle);
    return i < 0 ? NULL : &windows[i];
}

static void narrow(const wchar *s, char *out, size_t size) {
    size_t n = 0;
    for (; s && *s && n + 1 < size; s++) out[n++] = *s < 0x80 && *s > ' ' && *s != '=' ? (char)*s : '_';
    out[n] = 0;
}

/* The props entry "name=" in a window's props, or NULL. */
static char *prop(window *w, const char *name) {
    size_t length = strlen(name);
    for (char *p = w->props; *p; p += strcspn(p, " "), p += strspn(p, " "))
        if (strncmp(p, name, length) == 0 && p[length] == '=') return p;
    return NULL;
}

int IsWindow(intptr_t handle) { return find(handle) != NULL; }

int IsWindowVisible(intptr_t handle) { window *w = find(handle); return w && w->visible; }

int IsIconic(intptr_t handle) { window *w = find(handle); return w && w->minimised; }

uint32_t GetWindowThreadProcessId(intptr_t handle, uint32_t *process) {
    window *w = find(handle);
    if (process) *process = w ? w->pid : 0;
    return w ? w->pid : 0;
}

intptr_t GetWindow(intptr_t handle, uint32_t command) {
    read_list();
    int i = position(handle);
    return command == 2 && i >= 0 && i + 1 < count ? windows[i + 1].handle : 0;
}

intptr_t GetTopWindow(intptr_t parent) {
    (void)parent;
    read_list();
    return count > 0 ? windows[0].handle : 0;
}

intptr_t GetShellWindow(void) {
    read_list();
    for (int i = 0; i < count; i++) if (strcmp(windows[i].name, "Progman") == 0) return windows[i].handle;
    return 0;
}

intptr_t GetDesktopWindow(void) { return DESKTOP; }

intptr_t GetForegroundWindow(void) {
    read_list();
    for (int i = 0; i < count; i++) if (windows[i].foreground) return windows[i].handle;
    return 0;
}

int SetProp(intptr_t handle, const wchar *name, intptr_t value) {
    char key[256], props[1024] = "";
    int descriptor = lock(), i = position(handle);
    if (i >= 0) {
        narrow(name, key, sizeof key);
        size_t length = strlen(key);
        for (char *token = strtok(windows[i].props, " "); token; token = strtok(NULL, " "))
            if (strncmp(token, key, length) != 0 || token[length] != '=')
                snprintf(props + strlen(props), sizeof props - strlen(props), "%s ", token);
        snprintf(windows[i].props, sizeof windows[i].props, "%s%s=%ld", props, key, (long)value);
    }
    unlock(descriptor, i >= 0);
    return i >= 0;
}

intptr_t GetProp(intptr_t handle, const wchar *name) {
    char key[256];
    window *w = find(handle);
    narrow(name, key, sizeof key);
    char *p = w ? prop(w, key) : NULL;
    return p ? (intptr_t)atol(p + strlen(key) + 1) : 0;
}

intptr_t GetWindowLongPtrW(intptr_t handle, int index) {
    window *w = find(handle);
    return index == -20 && w && w->topmost ? 0x8 : 0;
}

int GetClassName(intptr_t handle, wchar *name, int size) {
    window *w = find(handle);
    int n = 0;
    for (; w && w->name[n] && n + 1 < size; n++) name[n] = (wchar)w->name[n];
    if (size > 0) name[n] = 0;
    return n;
}

/* Moves the window in the Z order as Windows does for the insert-after handle: HWND_TOPMOST (-1) on
   top and topmost; HWND_NOTOPMOST (-2) above every non-topmost window, no longer topmost; HWND_TOP (0)
   on top of its own band; HWND_BOTTOM (1) at the bottom, no longer topmost; another window's handle
   directly below that window, with that window's topmost state. */
int SetWindowPos(intptr_t handle, intptr_t after, int x, int y, int width, int height, uint32_t flags) {
    (void)x; (void)y; (void)width; (void)height; (void)flags;
    int descriptor = lock(), i = position(handle), j = after > 1 ? position(after) : 0;
    if (i < 0 || j < 0) { unlock(descriptor, 0); return 0; }
    if (after == handle) { unlock(descriptor, 0); return 1; }
    window moved = windows[i];
    memmove(&windows[i], &windows[i + 1], (size_t)(count - i - 1) * sizeof(window));
    count--;
    int at = 0;
    if (after == -1) moved.topmost = 1;
    else if (after == 1) { moved.topmost = 0; at = count; }
    else if (after == 0 || after == -2) {
        if (after == -2) moved.topmost = 0;
        while (!moved.topmost && at < count && windows[at].topmost) at++;
    } else {
        if (j > i) j--;
        moved.topmost = windows[j].topmost;
        at = j + 1;
    }
    memmove(&windows[at + 1], &windows[at], (size_t)(count - at) * sizeof(window));
    windows[at] = moved;
    count++;
    unlock(descriptor, 1);
    return 1;
}

intptr_t SetWinEventHook(uint32_t min, uint32_t max, intptr_t module, void *callback, uint32_t process,
                         uint32_t thread, uint32_t flags) {
    (void)min; (void)max; (void)module; (void)callback; (void)process; (void)thread; (void)flags;
    return 0;
}

int UnhookWinEvent(intptr_t hook) { (void)hook; return 0; }

intptr_t GetAncestor(intptr_t handle, uint32_t flags) { (void)flags; return handle; }

int PeekMessage(void *message, intptr_t handle, uint32_t min, uint32_t max, uint32_t remove) {
    (void)message; (void)handle; (void)min; (void)max; (void)remove;
    return 0;
}

int TranslateMessage(void *message) { (void)message; return 0; }

intptr_t DispatchMessage(void *message) { (void)message; return 0; }

uint32_t MsgWaitForMultipleObjectsEx(uint32_t count, void *handles, uint32_t milliseconds, uint32_t mask,
                                     uint32_t flags) {
    (void)count; (void)handles; (void)mask; (void)flags;
    usleep(milliseconds * 1000);
    return 258;
}

int32_t DwmSetWindowAttribute(intptr_t handle, uint32_t attribute, const void *value, int size) {
    (void)handle; (void)attribute; (void)value; (void)size;
    return 0;
}
