/* Stand-in for the private-profile (INI file) functions of Windows' kernel32 under Mono on
 * Linux. Strings come and go as UTF-16, as Mono passes them for CharSet.Unicode; files are read
 * and written as UTF-8, and a '\' in a path is taken as '/'. Section and key names match
 * without regard to ASCII case, as on Windows. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

/* UTF-16 to a newly allocated UTF-8 string; NULL stays NULL. */
static char *to_utf8(const WCHAR *text)
{
    if (!text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* Appends UTF-8 text of the given byte length to out as UTF-16, keeping room for a terminator;
 * returns the new position. */
static size_t put_utf16(const char *text, size_t bytes, WCHAR *out, size_t at, size_t size)
{
    const unsigned char *s = (const unsigned char *)text;
    for (size_t i = 0; i < bytes && at + 1 < size; ) {
        uint32_t c = s[i];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (i++; more-- > 0 && i < bytes; i++) c = c << 6 | (s[i] & 0x3F);
        if (c >= 0x10000) {
            if (at + 2 >= size) break;
            c -= 0x10000;
            out[at++] = (WCHAR)(0xD800 + (c >> 10));
            out[at++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else out[at++] = (WCHAR)c;
    }
    return at;
}

static char *file_path(const WCHAR *path)
{
    char *out = to_utf8(path);
    for (char *p = out; p && *p; p++) if (*p == '\\') *p = '/';
    return out;
}

/* The whole file, or NULL when it can't be read. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(size + 1);
    size = (long)fread(data, 1, size, f);
    data[size] = 0;
    fclose(f);
    if (size >= 3 && memcmp(data, "\xEF\xBB\xBF", 3) == 0) memmove(data, data + 3, size - 2);
    return data;
}

/* One line of the file, with its spaces trimmed. */
typedef struct { const char *start, *end, *next; } Line;

static int next_line(const char *at, Line *line)
{
    if (!*at) return 0;
    const char *end = strchr(at, '\n');
    line->next = end ? end + 1 : at + strlen(at);
    end = end ? end : line->next;
    while (at < end && (*at == ' ' || *at == '\t')) at++;
    while (end > at && (end[-1] == '\r' || end[-1] == ' ' || end[-1] == '\t')) end--;
    line->start = at;
    line->end = end;
    return 1;
}

static int same_name(const char *start, const char *end, const char *name)
{
    size_t length = strlen(name);
    while (end > start && (end[-1] == ' ' || end[-1] == '\t')) end--;
    return (size_t)(end - start) == length && strncasecmp(start, name, length) == 0;
}

static int is_section(const Line *line)
{
    return line->end - line->start >= 2 && line->start[0] == '[' && line->end[-1] == ']';
}

/* Calls visit for each key line of the section; stops when visit returns nonzero. Returns
 * the position just after the section's last line, or NULL when the section is missing. */
static const char *each_entry(const char *data, const char *section, int (*visit)(const Line *, void *), void *state)
{
    Line line;
    const char *at = data, *after = NULL;
    int inside = 0;
    while (next_line(at, &line)) {
        if (is_section(&line)) {
            inside = same_name(line.start + 1, line.end - 1, section);
            if (inside) after = line.next;
        } else if (inside && line.start < line.end) {
            after = line.next;
            if (line.start[0] != ';' && visit && visit(&line, state)) return after;
        }
        at = line.next;
    }
    return after;
}

typedef struct { const char *key; Line found; int hit; } KeySearch;

static int match_key(const Line *line, void *state)
{
    KeySearch *search = state;
    const char *equals = memchr(line->start, '=', line->end - line->start);
    if (!equals || !same_name(line->start, equals, search->key)) return 0;
    search->found = *line;
    search->hit = 1;
    return 1;
}

int GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *defaultValue, WCHAR *buffer, uint32_t size, const WCHAR *path)
{
    if (!buffer || size == 0) return 0;
    char *file = file_path(path), *sectionName = to_utf8(section), *keyName = to_utf8(key);
    char *data = file ? read_file(file) : NULL;
    KeySearch search = { keyName, { 0 }, 0 };
    if (data && sectionName && keyName) each_entry(data, sectionName, match_key, &search);
    size_t at;
    if (search.hit) {
        const char *value = (const char *)memchr(search.found.start, '=', search.found.end - search.found.start) + 1;
        while (value < search.found.end && (*value == ' ' || *value == '\t')) value++;
        at = put_utf16(value, search.found.end - value, buffer, 0, size);
    } else {
        char *fallback = to_utf8(defaultValue);
        at = fallback ? put_utf16(fallback, strlen(fallback), buffer, 0, size) : 0;
        free(fallback);
    }
    buffer[at] = 0;
    free(file); free(sectionName); free(keyName); free(data);
    return (int)at;
}

typedef struct { WCHAR *buffer; size_t at, size; } SectionCopy;

static int copy_entry(const Line *line, void *state)
{
    SectionCopy *copy = state;
    copy->at = put_utf16(line->start, line->end - line->start, copy->buffer, copy->at, copy->size - 1);
    copy->buffer[copy->at++] = 0;
    return copy->at + 2 > copy->size;
}

int GetPrivateProfileSectionW(const WCHAR *section, WCHAR *buffer, uint32_t size, const WCHAR *path)
{
    if (!buffer || size < 2) return 0;
    char *file = file_path(path), *sectionName = to_utf8(section);
    char *data = file ? read_file(file) : NULL;
    SectionCopy copy = { buffer, 0, size };
    if (data && sectionName) each_entry(data, sectionName, copy_entry, &copy);
    buffer[copy.at] = 0;
    free(file); free(sectionName); free(data);
    /* The count leaves out the final terminator of the list. */
    return (int)copy.at;
}

int WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *path)
{
    char *file = file_path(path), *sectionName = to_utf8(section), *keyName = to_utf8(key), *text = to_utf8(value);
    if (!file || !sectionName || !keyName || !text) { free(file); free(sectionName); free(keyName); free(text); return 0; }
    char *data = read_file(file);
    if (!data) data = calloc(1, 1);
    KeySearch search = { keyName, { 0 }, 0 };
    const char *after = each_entry(data, sectionName, match_key, &search);
    size_t length = strlen(data);
    /* The part of the old file kept before and after the new line. */
    size_t head = search.hit ? (size_t)(search.found.start - data) : after ? (size_t)(after - data) : length;
    size_t tail = search.hit ? (size_t)(search.found.end - data) : head;
    FILE *f = fopen(file, "wb");
    int ok = f != NULL;
    if (ok) {
        fwrite(data, 1, head, f);
        if (!after) fprintf(f, "%s[%s]\r\n", length && data[length - 1] != '\n' ? "\r\n" : "", sectionName);
        else if (!search.hit && head && data[head - 1] != '\n') fputs("\r\n", f);
        fprintf(f, search.hit ? "%s=%s" : "%s=%s\r\n", keyName, text);
        fwrite(data + tail, 1, length - tail, f);
        ok = fclose(f) == 0;
    }
    free(file); free(sectionName); free(keyName); free(text); free(data);
    return ok;
}
