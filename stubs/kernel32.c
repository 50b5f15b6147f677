/* Stand-in for the Windows host's kernel32.dll and shell32.dll, for running the programs under Mono on
   Linux; built twice, as libkernel32.so and libshell32.so. Only the entry points the programs declare:
   the private-profile (INI) functions, SHGetSetFolderCustomSettings for a folder's icon, CreateFile,
   GetFileInformationByHandle and GetFinalPathNameByHandle over Linux files, and SHChangeNotify, which
   has no Explorer to tell. Strings are UTF-16, as Mono passes them; error codes go out through errno. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef struct { wchar *text; size_t length; int unicode; } ini;

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static void narrow(const wchar *s, char *out, size_t size) {
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        unsigned c = *s;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xc0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3f)); }
        else { out[n++] = (char)(0xe0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3f)); out[n++] = (char)(0x80 | (c & 0x3f)); }
    }
    out[n] = 0;
}

static int win32_error(int error) {
    if (error == ENOENT) return 2;
    if (error == ENOTDIR) return 3;
    if (error == EACCES || error == EPERM || error == EROFS) return 5;
    return 31;
}

/* Reads the whole file into f; a missing file reads as empty. Returns 0 or a Windows error code. */
static int load(const wchar *file, ini *f) {
    char path[4096];
    narrow(file, path, sizeof path);
    f->text = NULL; f->length = 0; f->unicode = 0;
    FILE *stream = fopen(path, "rb");
    if (!stream) return errno == ENOENT ? 0 : win32_error(errno);
    unsigned char *bytes = NULL; size_t count = 0, read;
    do {
        bytes = realloc(bytes, count + 4096);
        read = fread(bytes + count, 1, 4096, stream);
        count += read;
    } while (read > 0);
    fclose(stream);
    f->unicode = count >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe;
    f->length = f->unicode ? (count - 2) / 2 : count;
    f->text = malloc((f->length + 1) * sizeof(wchar));
    for (size_t i = 0; i < f->length; i++)
        f->text[i] = f->unicode ? (wchar)(bytes[2 + 2 * i] | bytes[3 + 2 * i] << 8) : bytes[i];
    free(bytes);
    return 0;
}

/* Writes f back in place, in the encoding it was read in. Returns 0 or a Windows error code. */
static int save(const wchar *file, const ini *f) {
    char path[4096];
    narrow(file, path, sizeof path);
    FILE *stream = fopen(path, "wb");
    if (!stream) return errno == ENOENT ? 3 : win32_error(errno);
    if (f->unicode) fwrite("\xff\xfe", 1, 2, stream);
    for (size_t i = 0; i < f->length; i++) {
        wchar c = f->text[i];
        if (f->unicode) { fputc(c & 0xff, stream); fputc(c >> 8, stream); }
        else fputc(c < 0x100 ? c : '?', stream);
    }
    return fclose(stream) == 0 ? 0 : win32_error(errno);
}

static int blank(wchar c) { return c == ' ' || c == '\t' || c == '\r'; }
static wchar lower(wchar c) { return c >= 'A' && c <= 'Z' ? (wchar)(c + 32) : c; }

static int same(const wchar *text, size_t count, const wchar *name) {
    if (wlen(name) != count) return 0;
    for (size_t i = 0; i < count; i++) if (lower(text[i]) != lower(name[i])) return 0;
    return 1;
}

/* Reads the line at *at: its bounds without surrounding blanks; *at moves past its end. */
static int line(const ini *f, size_t *at, size_t *begin, size_t *end) {
    if (*at >= f->length) return 0;
    size_t b = *at, e = b;
    while (e < f->length && f->text[e] != '\n') e++;
    *at = e < f->length ? e + 1 : e;
    while (b < e && blank(f->text[b])) b++;
    while (e > b && blank(f->text[e - 1])) e--;
    *begin = b; *end = e;
    return 1;
}

/* Where a section and a key in it stand: found flags, the point after the section's last line,
   the key's whole line and its value's bounds. */
typedef struct { int section, key; size_t insert, from, to, value, value_end; } place;

static void locate(const ini *f, const wchar *section, const wchar *key, place *p) {
    size_t at = 0, start = 0, b, e;
    int inside = 0;
    memset(p, 0, sizeof *p);
    while (line(f, &at, &b, &e)) {
        if (b < e && f->text[b] == '[') {
            size_t close = b + 1;
            while (close < e && f->text[close] != ']') close++;
            inside = same(f->text + b + 1, close - b - 1, section);
            if (inside && !p->section) { p->section = 1; p->insert = at; }
        } else if (inside && b < e) {
            p->insert = at;
            size_t equals = b;
            while (equals < e && f->text[equals] != '=') equals++;
            size_t key_end = equals;
            while (key_end > b && blank(f->text[key_end - 1])) key_end--;
            if (key && !p->key && equals < e && same(f->text + b, key_end - b, key)) {
                p->key = 1; p->from = start; p->to = at;
                p->value = equals + 1;
                while (p->value < e && blank(f->text[p->value])) p->value++;
                p->value_end = e;
            }
        }
        start = at;
    }
}

static void put(wchar *out, size_t *n, const wchar *s, size_t count) {
    memcpy(out + *n, s, count * sizeof(wchar));
    *n += count;
}

static void put_ascii(wchar *out, size_t *n, const char *s) { while (*s) out[(*n)++] = (wchar)*s++; }

/* Replaces f's text from..to with the given section header (when not NULL) and key=value line. */
static void replace_lines(ini *f, size_t from, size_t to, const wchar *section, const wchar *key, const wchar *value) {
    wchar *text = malloc((f->length + wlen(section) + wlen(key) + wlen(value) + 16) * sizeof(wchar));
    size_t n = 0;
    put(text, &n, f->text, from);
    if ((section || key) && n > 0 && text[n - 1] != '\n') put_ascii(text, &n, "\r\n");
    if (section) { put_ascii(text, &n, "["); put(text, &n, section, wlen(section)); put_ascii(text, &n, "]\r\n"); }
    if (key) { put(text, &n, key, wlen(key)); put_ascii(text, &n, "="); put(text, &n, value, wlen(value)); put_ascii(text, &n, "\r\n"); }
    put(text, &n, f->text + to, f->length - to);
    free(f->text);
    f->text = text; f->length = n;
}

/* Sets key=value in section, or deletes the key when value is NULL. Returns 0 or a Windows error code. */
static int write_value(const wchar *section, const wchar *key, const wchar *value, const wchar *file) {
    ini f;
    place p;
    int error = load(file, &f);
    if (error) return error;
    locate(&f, section, key, &p);
    if (!value && !p.key) { free(f.text); return 0; }
    if (!value) replace_lines(&f, p.from, p.to, NULL, NULL, NULL);
    else if (p.key) replace_lines(&f, p.from, p.to, NULL, key, value);
    else if (p.section) replace_lines(&f, p.insert, p.insert, NULL, key, value);
    else replace_lines(&f, f.length, f.length, section, key, value);
    error = save(file, &f);
    free(f.text);
    return error;
}

static uint32_t copy_out(wchar *buffer, uint32_t size, const wchar *s, size_t count) {
    if (size == 0) return 0;
    if (count > size - 1) count = size - 1;
    memcpy(buffer, s, count * sizeof(wchar));
    buffer[count] = 0;
    return (uint32_t)count;
}

uint32_t GetPrivateProfileStringW(const wchar *section, const wchar *key, const wchar *fallback,
                                  wchar *buffer, uint32_t size, const wchar *file) {
    ini f;
    place p;
    load(file, &f);
    locate(&f, section, key, &p);
    uint32_t count = p.key ? copy_out(buffer, size, f.text + p.value, p.value_end - p.value)
                           : copy_out(buffer, size, fallback, wlen(fallback));
    free(f.text);
    return count;
}

int WritePrivateProfileStringW(const wchar *section, const wchar *key, const wchar *value, const wchar *file) {
    int error = write_value(section, key, value, file);
    errno = error;
    return error == 0;
}

/* Fills buffer with NUL-separated strings ending in a double NUL: the section names, or the lines of
   one section. Returns the count without the last NUL, or size - 2 when the list does not fit. */
static uint32_t list(const wchar *section, wchar *buffer, uint32_t size, const wchar *file) {
    ini f;
    size_t at = 0, b, e, n = 0;
    int inside = 0, full = 0;
    load(file, &f);
    while (!full && line(&f, &at, &b, &e)) {
        int header = b < e && f.text[b] == '[';
        size_t close = b + 1;
        while (header && close < e && f.text[close] != ']') close++;
        if (header) inside = section && same(f.text + b + 1, close - b - 1, section);
        size_t from = header ? b + 1 : b, count = header ? close - b - 1 : e - b;
        if ((section ? inside && !header && b < e : header)) {
            if (n + count + 2 > size) {
                full = 1;
                if (size < n + 2) break;
                count = size - n - 2;
            }
            memcpy(buffer + n, f.text + from, count * sizeof(wchar));
            n += count;
            buffer[n++] = 0;
        }
    }
    free(f.text);
    if (size == 0) return 0;
    buffer[n] = 0;
    if (n == 0 && size > 1) buffer[1] = 0;
    return full ? size - 2 : (uint32_t)n;
}

uint32_t GetPrivateProfileSectionNamesW(wchar *buffer, uint32_t size, const wchar *file) {
    return list(NULL, buffer, size, file);
}

uint32_t GetPrivateProfileSectionW(const wchar *section, wchar *buffer, uint32_t size, const wchar *file) {
    return list(section, buffer, size, file);
}

typedef struct {
    uint32_t size, mask;
    void *view;
    wchar *web;
    uint32_t web_length;
    wchar *web_version;
    wchar *tip;
    uint32_t tip_length;
    void *clsid;
    uint32_t flags;
    wchar *icon;
    uint32_t icon_length;
    int32_t index;
    wchar *logo;
    uint32_t logo_length;
} folder_settings;

static const wchar class_info[] = u".ShellClassInfo";
static const wchar icon_resource[] = u"IconResource";
static const wchar icon_file[] = u"IconFile";
static const wchar icon_index[] = u"IconIndex";

static void ini_path(const wchar *folder, wchar *out) {
    size_t n = 0;
    put(out, &n, folder, wlen(folder));
    put_ascii(out, &n, "/desktop.ini");
    out[n] = 0;
}

/* Reads or writes the folder's icon (mask 0x10) in its desktop.ini: mode 1 reads, mode 2 writes. */
int32_t SHGetSetFolderCustomSettings(folder_settings *settings, const wchar *folder, uint32_t mode) {
    wchar file[4096], value[2048], number[16];
    char digits[16], path[8192];
    size_t n;
    if (!(settings->mask & 0x10) || wlen(folder) > 4000) return (int32_t)0x80070057;
    ini_path(folder, file);
    if (mode & 2) {
        n = 0;
        put(value, &n, settings->icon, wlen(settings->icon) < 2000 ? wlen(settings->icon) : 2000);
        snprintf(digits, sizeof digits, ",%d", settings->index);
        put_ascii(value, &n, digits);
        value[n] = 0;
        int error = write_value(class_info, icon_resource, value, file);
        return error ? (int32_t)(0x80070000 | error) : 0;
    }
    narrow(file, path, sizeof path);
    if (access(path, F_OK) != 0) return (int32_t)0x80070002;
    digits[0] = 0;
    if (GetPrivateProfileStringW(class_info, icon_resource, NULL, value, 2048, file) > 0) {
        wchar *comma = NULL;
        for (wchar *c = value; *c; c++) if (*c == ',') comma = c;
        if (comma) { *comma = 0; narrow(comma + 1, digits, sizeof digits); }
    } else {
        GetPrivateProfileStringW(class_info, icon_file, NULL, value, 2048, file);
        GetPrivateProfileStringW(class_info, icon_index, NULL, number, 16, file);
        narrow(number, digits, sizeof digits);
    }
    copy_out(settings->icon, settings->icon_length, value, wlen(value));
    settings->index = atoi(digits);
    return 0;
}

void SHChangeNotify(uint32_t change, uint32_t flags, const void *first, const void *second) {
    (void)change; (void)flags; (void)first; (void)second;
}

/* Handles are slots in a ring of file records taken when the file is opened, numbered far above
   any descriptor, so that Mono never takes one for a file of its own when it releases the handle. */
#define HANDLE_BASE 0x40000000
#define SLOTS 64
static struct statx records[SLOTS];
static unsigned next_slot;

intptr_t CreateFile(const wchar *name, uint32_t access_mask, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file) {
    char path[4096];
    struct statx record;
    (void)share; (void)security; (void)disposition; (void)template_file;
    narrow(name, path, sizeof path);
    int follow = flags & 0x00200000 ? AT_SYMLINK_NOFOLLOW : 0;
    if (statx(AT_FDCWD, path, follow, STATX_BASIC_STATS | STATX_BTIME, &record) != 0) {
        int error = win32_error(errno);
        char *slash = strrchr(path, '/');
        if (slash) *slash = 0;
        if (error == 2 && slash && *path && access(path, F_OK) != 0) error = 3;
        errno = error;
        return -1;
    }
    if ((S_ISDIR(record.stx_mode) && !(flags & 0x02000000)) ||
        ((access_mask & 0x100) && geteuid() != 0 && geteuid() != record.stx_uid)) {
        errno = 5;
        return -1;
    }
    unsigned slot = next_slot++ % SLOTS;
    records[slot] = record;
    return HANDLE_BASE + slot;
}

typedef struct {
    uint32_t attributes;
    uint32_t creation[2], access[2], write[2];
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} file_information;

static void filetime(struct statx_timestamp time, uint32_t *out) {
    uint64_t ticks = time.tv_sec == 0 && time.tv_nsec == 0 ? 0 :
        ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + time.tv_nsec / 100;
    out[0] = (uint32_t)ticks;
    out[1] = (uint32_t)(ticks >> 32);
}

int GetFileInformationByHandle(intptr_t handle, file_information *info) {
    if (handle < HANDLE_BASE || handle >= HANDLE_BASE + SLOTS) { errno = 6; return 0; }
    const struct statx *r = &records[handle - HANDLE_BASE];
    info->attributes = S_ISDIR(r->stx_mode) ? 0x10 : S_ISLNK(r->stx_mode) ? 0x400 : 0x80;
    if (!(r->stx_mode & S_IWUSR)) info->attributes |= 0x1;
    struct statx_timestamp none = { 0 };
    filetime(r->stx_mask & STATX_BTIME ? r->stx_btime : none, info->creation);
    filetime(r->stx_atime, info->access);
    filetime(r->stx_mtime, info->write);
    info->volume = (uint32_t)makedev(r->stx_dev_major, r->stx_dev_minor);
    info->size_high = (uint32_t)(r->stx_size >> 32);
    info->size_low = (uint32_t)r->stx_size;
    info->links = r->stx_nlink;
    info->index_high = (uint32_t)(r->stx_ino >> 32);
    info->index_low = (uint32_t)r->stx_ino;
    return 1;
}

/* Linux has no volume GUID paths: the program then records no volume id. */
uint32_t GetFinalPathNameByHandle(intptr_t handle, wchar *path, uint32_t capacity, uint32_t flags) {
    (void)handle; (void)path; (void)capacity; (void)flags;
    errno = 50;
    return 0;
}
