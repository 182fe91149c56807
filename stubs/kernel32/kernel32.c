/*
 * Stand-in for the kernel32.dll calls that the program makes, which do not exist outside Windows.
 * The program's App.config maps kernel32.dll to this library with a dllmap. Strings arrive as
 * UTF-8; file paths come with backslashes, which become slashes here.
 *
 * GetShortPathName returns the path itself, since a Linux path has no short form. AttachConsole
 * and FreeConsole succeed, since the process already has its terminal. GetPrivateProfileString and
 * WritePrivateProfileString read and write real INI files as Windows does for what the program
 * uses: sections and keys are found without regard to case; writing a NULL value deletes the key
 * and a NULL key deletes the section; reading a NULL key lists the section's keys.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

unsigned int GetShortPathName(const char *longPath, char *shortPath, unsigned int size)
{
    unsigned int n = strlen(longPath);
    if (n + 1 > size)
        return n + 1;
    memcpy(shortPath, longPath, n + 1);
    return n;
}

int AttachConsole(int processId)
{
    return 1;
}

int FreeConsole(void)
{
    return 1;
}

/* The lines of an INI file, without their line ends. */
typedef struct
{
    char **lines;
    int count;
} ini;

static char *unixPath(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static void readIni(const char *path, ini *f)
{
    char *name = unixPath(path), buf[4096];
    FILE *fp = fopen(name, "r");
    f->lines = NULL;
    f->count = 0;
    free(name);
    if (!fp)
        return;
    while (fgets(buf, sizeof buf, fp))
    {
        buf[strcspn(buf, "\r\n")] = 0;
        f->lines = realloc(f->lines, sizeof(char *) * (f->count + 1));
        f->lines[f->count++] = strdup(buf);
    }
    fclose(fp);
}

static int writeIni(const char *path, ini *f)
{
    char *name = unixPath(path);
    FILE *fp = fopen(name, "w");
    int i;
    free(name);
    if (!fp)
        return 0;
    for (i = 0; i < f->count; i++)
        fprintf(fp, "%s\r\n", f->lines[i]);
    fclose(fp);
    return 1;
}

static void freeIni(ini *f)
{
    int i;
    for (i = 0; i < f->count; i++)
        free(f->lines[i]);
    free(f->lines);
}

static const char *skipSpace(const char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    return s;
}

/* Whether line is the header of section, or of any section when section is NULL. */
static int isSection(const char *line, const char *section)
{
    const char *s = skipSpace(line), *end;
    if (*s != '[' || !(end = strchr(s, ']')))
        return 0;
    if (!section)
        return 1;
    s = skipSpace(s + 1);
    while (end > s && isspace((unsigned char)end[-1]))
        end--;
    return strlen(section) == (size_t)(end - s) && strncasecmp(s, section, end - s) == 0;
}

/* The length of the key of a key=value line, with its surrounding spaces trimmed, or -1. */
static int keyLength(const char *line, const char **key)
{
    const char *eq = strchr(line, '=');
    const char *end = eq;
    *key = skipSpace(line);
    if (!eq || **key == ';' || **key == '[')
        return -1;
    while (end > *key && isspace((unsigned char)end[-1]))
        end--;
    return end - *key;
}

/* Finds the section's header and the line after its last line; the header is -1 when missing. */
static void findSection(ini *f, const char *section, int *header, int *end)
{
    int i;
    *header = -1;
    *end = f->count;
    for (i = 0; i < f->count; i++)
    {
        if (*header < 0 && isSection(f->lines[i], section))
            *header = i;
        else if (*header >= 0 && isSection(f->lines[i], NULL))
        {
            *end = i;
            break;
        }
    }
}

static int findKey(ini *f, int header, int end, const char *key)
{
    int i, n;
    const char *k;
    for (i = header + 1; i < end; i++)
    {
        n = keyLength(f->lines[i], &k);
        if (n >= 0 && strlen(key) == (size_t)n && strncasecmp(k, key, n) == 0)
            return i;
    }
    return -1;
}

static unsigned int copyOut(char *out, unsigned int size, const char *text, unsigned int n)
{
    if (size == 0)
        return 0;
    if (n > size - 1)
        n = size - 1;
    memcpy(out, text, n);
    out[n] = 0;
    return n;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *out, unsigned int size, const char *path)
{
    ini f;
    int header, end, i, n;
    unsigned int len = 0;
    const char *k, *v;
    readIni(path, &f);
    findSection(&f, section, &header, &end);
    if (header >= 0 && !key)
    {
        /* every key of the section, each ended by a NUL, then one more NUL */
        for (i = header + 1; i < end; i++)
        {
            n = keyLength(f.lines[i], &k);
            if (n < 0)
                continue;
            if (len + n + 2 > size)
                break;
            memcpy(out + len, k, n);
            len += n;
            out[len++] = 0;
        }
        if (len < size)
            out[len] = 0;
        freeIni(&f);
        return len;
    }
    i = header >= 0 ? findKey(&f, header, end, key) : -1;
    if (i >= 0)
    {
        v = skipSpace(strchr(f.lines[i], '=') + 1);
        n = strlen(v);
        while (n > 0 && isspace((unsigned char)v[n - 1]))
            n--;
        len = copyOut(out, size, v, n);
    }
    else
        len = copyOut(out, size, def ? def : "", def ? strlen(def) : 0);
    freeIni(&f);
    return len;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    ini f;
    int header, end, i, result;
    char *line;
    const char *name = key;
    readIni(path, &f);
    findSection(&f, section, &header, &end);
    if (!key || !value)
    {
        int from = header, to = end;
        if (header >= 0 && key)
        {
            from = findKey(&f, header, end, key);
            to = from + 1;
        }
        if (from >= 0)
        {
            for (i = from; i < to; i++)
                free(f.lines[i]);
            memmove(f.lines + from, f.lines + to, sizeof(char *) * (f.count - to));
            f.count -= to - from;
        }
    }
    else
    {
        i = header >= 0 ? findKey(&f, header, end, key) : -1;
        /* a key already there keeps the name the file gives it */
        int n = i >= 0 ? keyLength(f.lines[i], &name) : (int)strlen(key);
        line = malloc(n + strlen(value) + 2);
        sprintf(line, "%.*s=%s", n, name, value);
        if (i >= 0)
        {
            free(f.lines[i]);
            f.lines[i] = line;
        }
        else
        {
            if (header < 0)
            {
                f.lines = realloc(f.lines, sizeof(char *) * (f.count + 1));
                f.lines[f.count] = malloc(strlen(section) + 3);
                sprintf(f.lines[f.count], "[%s]", section);
                header = f.count++;
                end = f.count;
            }
            /* after the section's last non-blank line */
            while (end > header + 1 && *skipSpace(f.lines[end - 1]) == 0)
                end--;
            f.lines = realloc(f.lines, sizeof(char *) * (f.count + 1));
            memmove(f.lines + end + 1, f.lines + end, sizeof(char *) * (f.count - end));
            f.lines[end] = line;
            f.count++;
        }
    }
    result = writeIni(path, &f);
    freeIni(&f);
    return result;
}
