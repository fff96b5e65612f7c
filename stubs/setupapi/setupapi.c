/*
 * setupapi.dll stand-in for Linux: the six INF functions NativeInfParser calls
 * (SetupOpenInfFileW, SetupCloseInfFile, SetupFindFirstLineW, SetupFindNextLine,
 * SetupGetStringFieldW, SetupGetFieldCount), reading real INF text. Not the Windows library.
 * Built as setupapi.dll.so, the name .NET probes for [DllImport("setupapi.dll")] on Linux.
 *
 * Text: UTF-16LE with BOM, or UTF-8/ASCII. Sections ([Name], repeated sections are merged),
 * "key = field, field" lines and key-less lines (their first field doubles as the key),
 * quoted fields ("" is a quote), ';' comments and '\' line continuations.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;
typedef int32_t BOOL;

typedef struct {
    void *Inf;
    void *CurrentInf;
    uint32_t Section;
    uint32_t Line;
} INFCONTEXT;

typedef struct {
    int has_key;
    wchar *key;
    wchar **fields;
    uint32_t count;
} inf_line;

typedef struct {
    wchar *name;
    inf_line *lines;
    uint32_t count, capacity;
} inf_section;

typedef struct {
    inf_section *sections;
    uint32_t count, capacity;
} inf_file;

#define INVALID_HANDLE ((void *)(intptr_t)-1)

static void *grow(void *items, uint32_t *capacity, uint32_t count, size_t size)
{
    if (count < *capacity) return items;
    *capacity = *capacity ? *capacity * 2 : 8;
    return realloc(items, *capacity * size);
}

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static wchar lower(wchar c) { return (c >= 'A' && c <= 'Z') ? (wchar)(c + 32) : c; }

static int wequal_nocase(const wchar *a, const wchar *b)
{
    while (*a && *b && lower(*a) == lower(*b)) { a++; b++; }
    return *a == 0 && *b == 0;
}

static int is_space(wchar c) { return c == ' ' || c == '\t' || c == '\r' || c == 0xFEFF; }

/* Text of the file as UTF-16, decoding a UTF-8 (or ASCII) file; NUL-terminated. */
static wchar *decode(const unsigned char *data, size_t size, size_t *length)
{
    wchar *out = malloc((size + 1) * sizeof(wchar));
    size_t n = 0, i = 0;
    if (size >= 2 && data[0] == 0xFF && data[1] == 0xFE) {
        for (i = 2; i + 1 < size; i += 2) out[n++] = (wchar)(data[i] | (data[i + 1] << 8));
    } else {
        if (size >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) i = 3;
        while (i < size) {
            uint32_t c = data[i], extra = 0;
            if (c >= 0xF0) { c &= 0x07; extra = 3; }
            else if (c >= 0xE0) { c &= 0x0F; extra = 2; }
            else if (c >= 0xC0) { c &= 0x1F; extra = 1; }
            i++;
            for (; extra && i < size; extra--, i++) c = (c << 6) | (data[i] & 0x3F);
            if (c >= 0x10000) {
                c -= 0x10000;
                out[n++] = (wchar)(0xD800 | (c >> 10));
                out[n++] = (wchar)(0xDC00 | (c & 0x3FF));
            } else {
                out[n++] = (wchar)c;
            }
        }
    }
    out[n] = 0;
    *length = n;
    return out;
}

/* One field: trimmed, quotes removed ("" inside quotes is a quote). */
static wchar *field_text(const wchar *start, const wchar *end)
{
    while (start < end && is_space(*start)) start++;
    while (end > start && is_space(end[-1])) end--;
    wchar *out = malloc((size_t)(end - start + 1) * sizeof(wchar));
    size_t n = 0;
    int quoted = 0;
    for (const wchar *p = start; p < end; p++) {
        if (*p == '"') {
            if (quoted && p + 1 < end && p[1] == '"') { out[n++] = '"'; p++; }
            else quoted = !quoted;
        } else {
            out[n++] = *p;
        }
    }
    out[n] = 0;
    return out;
}

/* Splits a logical line (comment already removed) into key and fields. */
static void parse_line(inf_line *line, const wchar *text, size_t length)
{
    const wchar *end = text + length, *values = text;
    int quoted = 0;
    memset(line, 0, sizeof(*line));
    for (const wchar *p = text; p < end; p++) {
        if (*p == '"') quoted = !quoted;
        else if (*p == '=' && !quoted) {
            line->has_key = 1;
            line->key = field_text(text, p);
            values = p + 1;
            break;
        }
    }
    const wchar *rest = values;
    while (rest < end && is_space(*rest)) rest++;
    if (rest == end) return;
    uint32_t capacity = 0;
    const wchar *start = values;
    quoted = 0;
    for (const wchar *p = values; ; p++) {
        if (p < end && *p == '"') quoted = !quoted;
        if (p == end || (*p == ',' && !quoted)) {
            line->fields = grow(line->fields, &capacity, line->count, sizeof(wchar *));
            line->fields[line->count++] = field_text(start, p);
            start = p + 1;
            if (p == end) break;
        }
    }
}

static inf_section *find_section(inf_file *inf, const wchar *name, uint32_t *index)
{
    for (uint32_t i = 0; i < inf->count; i++) {
        if (wequal_nocase(inf->sections[i].name, name)) {
            if (index) *index = i;
            return &inf->sections[i];
        }
    }
    return NULL;
}

static void free_inf(inf_file *inf)
{
    for (uint32_t s = 0; s < inf->count; s++) {
        inf_section *section = &inf->sections[s];
        for (uint32_t l = 0; l < section->count; l++) {
            for (uint32_t f = 0; f < section->lines[l].count; f++) free(section->lines[l].fields[f]);
            free(section->lines[l].fields);
            free(section->lines[l].key);
        }
        free(section->lines);
        free(section->name);
    }
    free(inf->sections);
    free(inf);
}

/* Parses the text; returns 0, or the 1-based number of the first line that is not valid INF. */
static uint32_t parse(inf_file *inf, wchar *text, size_t length)
{
    inf_section *current = NULL;
    wchar *logical = malloc((length + 1) * sizeof(wchar));
    size_t pos = 0;
    uint32_t line_number = 0;
    while (pos < length) {
        size_t n = 0;
        uint32_t first_line = line_number + 1;
        int continued;
        do {
            /* One physical line, comment cut outside quotes. */
            int quoted = 0, in_comment = 0;
            line_number++;
            continued = 0;
            size_t line_start = n;
            while (pos < length && text[pos] != '\n') {
                wchar c = text[pos++];
                if (in_comment) continue;
                if (c == '"') quoted = !quoted;
                if (c == ';' && !quoted) { in_comment = 1; continue; }
                logical[n++] = c;
            }
            if (pos < length) pos++;
            while (n > line_start && is_space(logical[n - 1])) n--;
            if (n > line_start && logical[n - 1] == '\\') { n--; continued = pos < length; }
        } while (continued);
        logical[n] = 0;

        wchar *start = logical;
        while (*start && is_space(*start)) start++;
        size_t trimmed = wlen(start);
        if (trimmed == 0) continue;
        if (*start == '[') {
            wchar *close = start;
            while (*close && *close != ']') close++;
            if (!*close) { free(logical); return first_line; }
            *close = 0;
            wchar *name = field_text(start + 1, close);
            current = find_section(inf, name, NULL);
            if (current) { free(name); continue; }
            inf->sections = grow(inf->sections, &inf->capacity, inf->count, sizeof(inf_section));
            current = &inf->sections[inf->count++];
            memset(current, 0, sizeof(*current));
            current->name = name;
            continue;
        }
        if (!current) continue;
        current->lines = grow(current->lines, &current->capacity, current->count, sizeof(inf_line));
        parse_line(&current->lines[current->count++], start, trimmed);
    }
    free(logical);
    return 0;
}

void *SetupOpenInfFileW(const wchar *file_name, const wchar *inf_class, uint32_t inf_style, uint32_t *error_line)
{
    (void)inf_class;
    (void)inf_style;
    if (error_line) *error_line = 0;
    if (!file_name) { errno = EINVAL; return INVALID_HANDLE; }

    /* The path as UTF-8. */
    size_t chars = wlen(file_name);
    char *path = malloc(chars * 3 + 1), *out = path;
    for (size_t i = 0; i < chars; i++) {
        uint32_t c = file_name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < chars) c = 0x10000 + ((c - 0xD800) << 10) + (file_name[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | (c >> 6)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | (c >> 12)); *out++ = (char)(0x80 | ((c >> 6) & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | (c >> 18)); *out++ = (char)(0x80 | ((c >> 12) & 0x3F)); *out++ = (char)(0x80 | ((c >> 6) & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file) return INVALID_HANDLE;

    unsigned char *data = NULL;
    size_t size = 0, capacity = 0, got;
    do {
        if (size == capacity) { capacity = capacity ? capacity * 2 : 65536; data = realloc(data, capacity); }
        got = fread(data + size, 1, capacity - size, file);
        size += got;
    } while (got > 0);
    fclose(file);

    size_t length;
    wchar *text = decode(data, size, &length);
    free(data);
    inf_file *inf = calloc(1, sizeof(inf_file));
    uint32_t bad_line = parse(inf, text, length);
    free(text);
    if (bad_line) {
        if (error_line) *error_line = bad_line;
        free_inf(inf);
        errno = EINVAL;
        return INVALID_HANDLE;
    }
    return inf;
}

void SetupCloseInfFile(void *handle)
{
    if (handle && handle != INVALID_HANDLE) free_inf(handle);
}

static inf_line *context_line(const INFCONTEXT *context)
{
    inf_file *inf = context ? context->CurrentInf : NULL;
    if (!inf || inf == INVALID_HANDLE || context->Section >= inf->count) return NULL;
    inf_section *section = &inf->sections[context->Section];
    return context->Line < section->count ? &section->lines[context->Line] : NULL;
}

BOOL SetupFindFirstLineW(void *handle, const wchar *section_name, const wchar *key, INFCONTEXT *context)
{
    uint32_t index;
    inf_file *inf = handle;
    if (!inf || inf == INVALID_HANDLE || !section_name || !context) { errno = EINVAL; return 0; }
    inf_section *section = find_section(inf, section_name, &index);
    if (!section) { errno = ENOENT; return 0; }
    for (uint32_t l = 0; l < section->count; l++) {
        inf_line *line = &section->lines[l];
        const wchar *line_key = line->has_key ? line->key : (line->count ? line->fields[0] : NULL);
        if (key && (!line_key || !wequal_nocase(line_key, key))) continue;
        context->Inf = inf;
        context->CurrentInf = inf;
        context->Section = index;
        context->Line = l;
        return 1;
    }
    errno = ENOENT;
    return 0;
}

BOOL SetupFindNextLine(INFCONTEXT *context_in, INFCONTEXT *context_out)
{
    if (!context_line(context_in) || !context_out) { errno = ENOENT; return 0; }
    INFCONTEXT next = *context_in;
    next.Line++;
    if (!context_line(&next)) { errno = ENOENT; return 0; }
    *context_out = next;
    return 1;
}

uint32_t SetupGetFieldCount(INFCONTEXT *context)
{
    inf_line *line = context_line(context);
    return line ? line->count : 0;
}

BOOL SetupGetStringFieldW(INFCONTEXT *context, uint32_t index, wchar *buffer, uint32_t buffer_size, uint32_t *required_size)
{
    inf_line *line = context_line(context);
    if (!line) { errno = EINVAL; return 0; }
    const wchar *text;
    if (index == 0) text = line->has_key ? line->key : (line->count ? line->fields[0] : NULL);
    else text = index <= line->count ? line->fields[index - 1] : NULL;
    if (!text) { errno = EINVAL; return 0; }

    uint32_t needed = (uint32_t)wlen(text) + 1;
    if (required_size) *required_size = needed;
    if (!buffer) return 1;
    if (buffer_size < needed) { errno = ENOBUFS; return 0; }
    memcpy(buffer, text, needed * sizeof(wchar));
    return 1;
}
