/* Stand-in for the ini calls of kernel32.dll (GetPrivateProfileString, WritePrivateProfileStringA),
 * which Mono can't load on Linux; App.config maps kernel32.dll to this library. Sections and keys
 * match without regard to case; a write changes only the line of its key, or adds one. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Offsets in the file: the section's insertion point after its last line, and the key's value. */
struct spot { long section, insert, value, value_end; };

static char *load(const char *file, long *size)
{
    FILE *f = fopen(file, "rb");
    char *data;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    data = malloc(*size + 1);
    *size = (long)fread(data, 1, *size, f);
    fclose(f);
    return data;
}

static int same(const char *s, const char *e, const char *name)
{
    while (s < e && isspace((unsigned char)*s))
        s++;
    while (e > s && isspace((unsigned char)e[-1]))
        e--;
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

static struct spot find(const char *data, long size, const char *app, const char *key)
{
    struct spot spot = { -1, -1, -1, -1 };
    int inside = 0;
    long start = 0;
    while (start < size) {
        const char *line = data + start, *nl = memchr(line, '\n', size - start);
        const char *end = nl ? nl : data + size, *eq;
        long next = end - data + (nl != NULL);
        while (line < end && isspace((unsigned char)*line))
            line++;
        while (end > line && isspace((unsigned char)end[-1]))
            end--;
        if (line < end && *line == '[') {
            const char *close = memchr(line, ']', end - line);
            inside = close && same(line + 1, close, app);
            if (inside && spot.section < 0)
                spot.section = spot.insert = next;
        } else if (inside && line < end) {
            spot.insert = next;
            eq = memchr(line, '=', end - line);
            if (eq && spot.value < 0 && same(line, eq, key)) {
                spot.value = eq + 1 - data;
                spot.value_end = end - data;
            }
        }
        start = next;
    }
    return spot;
}

int GetPrivateProfileString(const char *app, const char *key, const char *def, char *ret, int size, const char *file)
{
    long length = 0;
    char *data = load(file, &length);
    const char *value = def ? def : "";
    struct spot spot = data ? find(data, length, app, key) : (struct spot){ -1, -1, -1, -1 };
    if (spot.value >= 0) {
        value = data + spot.value;
        length = spot.value_end - spot.value;
        while (length > 0 && isspace((unsigned char)*value))
            value++, length--;
    } else {
        length = (long)strlen(value);
    }
    if (size <= 0)
        length = 0;
    else if (length > size - 1)
        length = size - 1;
    if (size > 0) {
        memcpy(ret, value, length);
        ret[length] = '\0';
    }
    free(data);
    return (int)length;
}

int WritePrivateProfileStringA(const char *app, const char *key, const char *value, const char *file)
{
    long size = 0, at, after;
    char *data = load(file, &size);
    struct spot spot = data ? find(data, size, app, key) : (struct spot){ -1, -1, -1, -1 };
    FILE *f;
    const char *newline;
    if (spot.value >= 0) {
        at = spot.value;
        after = spot.value_end;
    } else {
        at = after = spot.section >= 0 ? spot.insert : size;
    }
    newline = spot.value < 0 && at > 0 && data[at - 1] != '\n' ? "\r\n" : "";
    f = fopen(file, "wb");
    if (!f) {
        free(data);
        return 0;
    }
    fwrite(data, 1, at, f);
    if (spot.value >= 0)
        fputs(value, f);
    else if (spot.section >= 0)
        fprintf(f, "%s%s=%s\r\n", newline, key, value);
    else
        fprintf(f, "%s[%s]\r\n%s=%s\r\n", newline, app, key, value);
    fwrite(data + after, 1, size - after, f);
    fclose(f);
    free(data);
    return 1;
}
