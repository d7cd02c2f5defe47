/*
 * Stand-in for msi.dll, the Windows Installer's native library, which hosts custom actions and exists only on Windows.
 * It carries the exports that DTF (Microsoft.Deployment.WindowsInstaller) calls for a custom action's session:
 * properties are what the host set with MsiSetPropertyW; messages go, one line each, to the file named by the
 * property MsiLogFileLocation, or to stderr when that is empty. Strings are UTF-16, as on Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
typedef uint32_t UINT;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define MAX_HANDLES 256
#define MAX_PROPERTIES 128

typedef struct { int used; UINT count; WCHAR **strings; int *numbers; int *isNumber; } Record;

static Record records[MAX_HANDLES];
static WCHAR *names[MAX_PROPERTIES], *values[MAX_PROPERTIES];
static int propertyCount;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = wlen(s);
    WCHAR *copy = malloc((n + 1) * sizeof(WCHAR));
    if (n) memcpy(copy, s, n * sizeof(WCHAR));
    copy[n] = 0;
    return copy;
}

static int wequal(const WCHAR *a, const WCHAR *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && (n == 0 || memcmp(a, b, n * sizeof(WCHAR)) == 0);
}

/* Writes a UTF-16 string as UTF-8. */
static void put(FILE *out, const WCHAR *s)
{
    for (size_t i = 0; s && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) fputc(c, out);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, out); fputc(0x80 | (c & 0x3F), out); }
        else if (c < 0x10000) { fputc(0xE0 | c >> 12, out); fputc(0x80 | (c >> 6 & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
        else { fputc(0xF0 | c >> 18, out); fputc(0x80 | (c >> 12 & 0x3F), out); fputc(0x80 | (c >> 6 & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
    }
}

static const WCHAR *property(const char *name)
{
    for (int i = 0; i < propertyCount; i++) {
        size_t n = wlen(names[i]), k = 0;
        while (k < n && name[k] && names[i][k] == (WCHAR)name[k]) k++;
        if (k == n && !name[k]) return values[i];
    }
    return NULL;
}

UINT MsiSetPropertyW(UINT install, const WCHAR *name, const WCHAR *value)
{
    if (!name) return ERROR_INVALID_PARAMETER;
    for (int i = 0; i < propertyCount; i++)
        if (wequal(names[i], name)) { free(values[i]); values[i] = wdup(value); return ERROR_SUCCESS; }
    if (propertyCount == MAX_PROPERTIES) return ERROR_INVALID_PARAMETER;
    names[propertyCount] = wdup(name);
    values[propertyCount++] = wdup(value);
    return ERROR_SUCCESS;
}

UINT MsiGetPropertyW(UINT install, const WCHAR *name, WCHAR *buffer, UINT *size)
{
    const WCHAR *value = NULL;
    for (int i = 0; i < propertyCount && name; i++)
        if (wequal(names[i], name)) value = values[i];
    size_t n = wlen(value);
    if (!buffer || !size || *size <= n) {
        if (buffer && size && *size) buffer[0] = 0;
        if (size) *size = (UINT)n;
        return buffer ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    if (n) memcpy(buffer, value, n * sizeof(WCHAR));
    buffer[n] = 0;
    *size = (UINT)n;
    return ERROR_SUCCESS;
}

UINT MsiCreateRecord(UINT count)
{
    for (UINT h = 1; h < MAX_HANDLES; h++)
        if (!records[h].used) {
            Record *r = &records[h];
            r->used = 1;
            r->count = count;
            r->strings = calloc(count + 1, sizeof(WCHAR *));
            r->numbers = calloc(count + 1, sizeof(int));
            r->isNumber = calloc(count + 1, sizeof(int));
            return h + 0x1000; /* kept apart from the session's handle */
        }
    return 0;
}

static Record *record(UINT handle)
{
    UINT h = handle - 0x1000;
    return handle > 0x1000 && h < MAX_HANDLES && records[h].used ? &records[h] : NULL;
}

UINT MsiCloseHandle(UINT handle)
{
    Record *r = record(handle);
    if (r) {
        for (UINT i = 0; i <= r->count; i++) free(r->strings[i]);
        free(r->strings); free(r->numbers); free(r->isNumber);
        memset(r, 0, sizeof *r);
    }
    return ERROR_SUCCESS;
}

UINT MsiRecordGetFieldCount(UINT handle)
{
    Record *r = record(handle);
    return r ? r->count : (UINT)-1;
}

UINT MsiRecordSetStringW(UINT handle, UINT field, const WCHAR *value)
{
    Record *r = record(handle);
    if (!r) return ERROR_INVALID_HANDLE;
    if (field > r->count) return ERROR_INVALID_PARAMETER;
    free(r->strings[field]);
    r->strings[field] = value ? wdup(value) : NULL;
    r->isNumber[field] = 0;
    return ERROR_SUCCESS;
}

UINT MsiRecordSetInteger(UINT handle, UINT field, int value)
{
    Record *r = record(handle);
    if (!r) return ERROR_INVALID_HANDLE;
    if (field > r->count) return ERROR_INVALID_PARAMETER;
    r->numbers[field] = value;
    r->isNumber[field] = 1;
    return ERROR_SUCCESS;
}

static void putField(FILE *out, Record *r, UINT field)
{
    if (r->isNumber[field]) fprintf(out, "%d", r->numbers[field]);
    else put(out, r->strings[field]);
}

/* Logs a message: field 0 is the template, in which [n] stands for field n; without one, the fields are listed. */
int MsiProcessMessage(UINT install, int type, UINT handle)
{
    Record *r = record(handle);
    if (!r) return -1;
    const WCHAR *logPath = property("MsiLogFileLocation");
    FILE *out = stderr;
    if (wlen(logPath)) {
        char path[4096] = { 0 };
        FILE *name = fmemopen(path, sizeof path - 1, "w"); /* the path in UTF-8 */
        put(name, logPath);
        fclose(name);
        out = fopen(path, "a");
        if (!out) out = stderr;
    }
    switch ((unsigned)type & 0xFF000000u) {
        case 0x01000000u: fputs("Error: ", out); break;
        case 0x02000000u: fputs("Warning: ", out); break;
        case 0x03000000u: fputs("User: ", out); break;
    }
    const WCHAR *format = r->isNumber[0] ? NULL : r->strings[0];
    if (wlen(format)) {
        for (size_t i = 0; format[i]; i++) {
            UINT field = 0;
            size_t j = i + 1;
            while (format[i] == '[' && format[j] >= '0' && format[j] <= '9') field = field * 10 + (format[j++] - '0');
            if (format[i] == '[' && j > i + 1 && format[j] == ']' && field <= r->count) {
                putField(out, r, field);
                i = j;
            } else {
                WCHAR one[2] = { format[i], 0 };
                put(out, one);
            }
        }
    } else {
        for (UINT i = 1; i <= r->count; i++) {
            if (i > 1) fputc(' ', out);
            putField(out, r, i);
        }
    }
    fputc('\n', out);
    if (out != stderr) fclose(out);
    return 1; /* IDOK */
}
