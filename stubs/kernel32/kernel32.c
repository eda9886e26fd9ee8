/* Stand-in for the Windows ini API of kernel32 (GetPrivateProfileString and
 * WritePrivateProfileString), which iniLoader in src/RecFileManager.cs calls through DllImport.
 * Built into libkernel32.so beside the assembly. Paths come Windows-style ('\' is '/'); section
 * and key names compare without case. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

#define MAX_LINES 4096
#define MAX_LINE 1024

static void unix_path(const char *in, char *out, size_t size)
{
    size_t i;
    for (i = 0; in[i] && i + 1 < size; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = '\0';
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* "[name]" gives 1 and copies name; other lines give 0. */
static int section_of(const char *line, char *name, size_t size)
{
    char buf[MAX_LINE], *s, *close;
    snprintf(buf, sizeof buf, "%s", line);
    s = trim(buf);
    if (*s != '[' || !(close = strchr(s, ']'))) return 0;
    *close = '\0';
    snprintf(name, size, "%s", trim(s + 1));
    return 1;
}

/* "key=value" gives 1 and copies the trimmed key and value. */
static int entry_of(const char *line, char *key, char *value)
{
    char buf[MAX_LINE], *eq;
    snprintf(buf, sizeof buf, "%s", line);
    if (!(eq = strchr(buf, '='))) return 0;
    *eq = '\0';
    strcpy(key, trim(buf));
    strcpy(value, trim(eq + 1));
    return 1;
}

static int read_lines(const char *path, char **lines)
{
    char buf[MAX_LINE];
    int n = 0;
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (n < MAX_LINES && fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = '\0';
        lines[n++] = strdup(buf);
    }
    fclose(f);
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char path[MAX_LINE], name[MAX_LINE], k[MAX_LINE], v[MAX_LINE];
    char *lines[MAX_LINES];
    int n, i, in_section = 0, hit = 0;

    if (!ret || size <= 0) return 0;
    unix_path(file, path, sizeof path);
    n = read_lines(path, lines);
    for (i = 0; i < n; i++) {
        if (section_of(lines[i], name, sizeof name))
            in_section = section && strcasecmp(name, section) == 0;
        else if (in_section && !hit && key && entry_of(lines[i], k, v) && strcasecmp(k, key) == 0) {
            snprintf(ret, size, "%s", v);
            hit = 1;
        }
        free(lines[i]);
    }
    if (!hit) snprintf(ret, size, "%s", def ? def : "");
    return (int)strlen(ret);
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char path[MAX_LINE], name[MAX_LINE], k[MAX_LINE], v[MAX_LINE];
    char *lines[MAX_LINES];
    int n, i, in_section = 0, section_end = -1, done = 0;
    FILE *f;

    if (!section || !key) return 0;
    unix_path(file, path, sizeof path);
    n = read_lines(path, lines);
    if (!(f = fopen(path, "w"))) {
        for (i = 0; i < n; i++) free(lines[i]);
        return 0;
    }
    for (i = 0; i < n; i++) {
        if (section_of(lines[i], name, sizeof name)) {
            if (in_section && !done && value) { fprintf(f, "%s=%s\n", key, value); done = 1; }
            in_section = strcasecmp(name, section) == 0;
            if (in_section) section_end = i;
        } else if (in_section && entry_of(lines[i], k, v) && strcasecmp(k, key) == 0) {
            if (value && !done) fprintf(f, "%s=%s\n", key, value);
            done = 1;
            free(lines[i]);
            continue;
        }
        fprintf(f, "%s\n", lines[i]);
        free(lines[i]);
    }
    if (!done && value) {
        if (section_end < 0) fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
    }
    fclose(f);
    return 1;
}
