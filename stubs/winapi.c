/* Stand-in for the Windows DLLs that CyteTia calls (kernel32, user32, shell32 and CopyInixToini.dll),
 * for running under Mono where Windows is not the host. Stubs.targets builds it into one shared object
 * and places it beside CyteTia.exe under each file name that Mono looks for.
 * Only the members that CyteTia calls are here. Strings arrive as UTF-8. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

/* A Windows path on this machine: '\' becomes '/', and the file name is matched without regard to case. */
static void local_path(const char *win, char *out, size_t size)
{
    struct stat st;
    snprintf(out, size, "%s", win);
    for (char *p = out; *p; p++)
        if (*p == '\\')
            *p = '/';
    char *slash = strrchr(out, '/');
    if (stat(out, &st) == 0 || !slash || !slash[1])
        return;
    *slash = 0;
    DIR *dir = opendir(out[0] ? out : "/");
    *slash = '/';
    if (!dir)
        return;
    for (struct dirent *entry; (entry = readdir(dir)) != NULL;) {
        if (strcasecmp(entry->d_name, slash + 1) == 0) {
            snprintf(slash + 1, size - (slash + 1 - out), "%s", entry->d_name);
            break;
        }
    }
    closedir(dir);
}

static char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *buf = malloc(n + 1);
    *len = fread(buf, 1, n, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s))
        (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1]))
        (*e)--;
}

static int same_name(const char *s, const char *e, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(e - s) == n && strncasecmp(s, name, n) == 0;
}

/* Looks for key in [section] (names without regard to case). Found: returns 1, with the key's line at
 * [*line, *next) and its trimmed value at [*value, *value_end). *insert is where a new key of the section
 * goes: after its last line that is not blank, or -1 when there is no such section. */
static int find_key(const char *buf, size_t len, const char *section, const char *key, size_t *line,
                    size_t *next, const char **value, const char **value_end, long *insert)
{
    int in_section = 0;
    *insert = -1;
    for (size_t pos = 0; pos < len;) {
        const char *nl = memchr(buf + pos, '\n', len - pos);
        size_t end = nl ? (size_t)(nl - buf) + 1 : len;
        const char *s = buf + pos, *e = buf + end;
        trim(&s, &e);
        if (s < e && *s == '[') {
            const char *ns = s + 1, *ne = memchr(s, ']', e - s);
            if (!ne)
                ne = e;
            trim(&ns, &ne);
            in_section = *insert < 0 && same_name(ns, ne, section);
            if (in_section)
                *insert = end;
        } else if (in_section && s < e) {
            *insert = end;
            const char *ks = s, *ke = memchr(s, '=', e - s);
            if (ke) {
                const char *vs = ke + 1;
                trim(&ks, &ke);
                if (same_name(ks, ke, key)) {
                    *line = pos;
                    *next = end;
                    *value = vs;
                    *value_end = e;
                    trim(value, value_end);
                    return 1;
                }
            }
        }
        pos = end;
    }
    return 0;
}

/* kernel32: the value of [section] key, else the default; returns the number of characters copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *out, int size,
                            const char *file)
{
    char path[4096];
    size_t len = 0, line, next;
    long insert;
    const char *value = def ? def : "", *value_end = value + strlen(value);
    char *buf = NULL;
    if (!out || size <= 0)
        return 0;
    if (section && key && file) {
        local_path(file, path, sizeof path);
        buf = read_file(path, &len);
        if (buf)
            find_key(buf, len, section, key, &line, &next, &value, &value_end, &insert);
    }
    size_t n = value_end - value;
    if (n > (size_t)size - 1)
        n = size - 1;
    memcpy(out, value, n);
    out[n] = 0;
    free(buf);
    return (int)n;
}

/* kernel32: replaces the key's value, or adds the key, its section or the file. */
int WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char path[4096], *add = NULL;
    size_t len = 0, line, next;
    long insert;
    const char *value, *value_end;
    if (!section || !key || !val || !file)
        return 0;
    local_path(file, path, sizeof path);
    char *buf = read_file(path, &len);
    if (buf && find_key(buf, len, section, key, &line, &next, &value, &value_end, &insert)) {
        asprintf(&add, "%s=%s\r\n", key, val);
    } else if (buf && insert >= 0) {
        line = next = insert;
        asprintf(&add, "%s%s=%s\r\n", buf[insert - 1] != '\n' ? "\r\n" : "", key, val);
    } else {
        line = next = len;
        asprintf(&add, "%s[%s]\r\n%s=%s\r\n", len && buf[len - 1] != '\n' ? "\r\n" : "", section, key, val);
    }
    FILE *f = fopen(path, "wb");
    int ok = f != NULL;
    if (f) {
        fwrite(buf ? buf : "", 1, line, f);
        fputs(add, f);
        fwrite(buf ? buf + next : "", 1, len - next, f);
        ok = fclose(f) == 0;
    }
    free(add);
    free(buf);
    return ok;
}

/* shell32: starts the file with its parameters (a .exe under mono). As on Windows, a value of 32 or less
 * is an error: 2 when the file does not exist. */
intptr_t ShellExecute(void *hwnd, const char *operation, const char *file, const char *parameters,
                      const char *directory, int show)
{
    char path[4096], dir[4096], *argv[64];
    int argc = 0;
    if (!file)
        return 2;
    local_path(file, path, sizeof path);
    if (access(path, F_OK) != 0)
        return 2;
    size_t n = strlen(path);
    if (n > 4 && strcasecmp(path + n - 4, ".exe") == 0)
        argv[argc++] = "mono";
    argv[argc++] = path;
    /* the parameters split as Windows splits a command line: at blanks, not inside double quotes */
    char *args = strdup(parameters ? parameters : ""), *p = args;
    while (argc < 63) {
        while (*p == ' ' || *p == '\t')
            p++;
        if (!*p)
            break;
        char *word = p, *o = p;
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++) {
            if (*p == '"')
                quoted = !quoted;
            else
                *o++ = *p;
        }
        int more = *p != 0;
        *o = 0;
        p += more;
        argv[argc++] = word;
    }
    argv[argc] = NULL;
    pid_t pid = fork();
    if (pid == 0) {
        /* the program runs in a grandchild, so that no child of the caller is left to reap */
        if (fork() == 0) {
            if (directory) {
                local_path(directory, dir, sizeof dir);
                if (chdir(dir) != 0)
                    _exit(127);
            }
            execvp(argv[0], argv);
            _exit(127);
        }
        _exit(0);
    }
    free(args);
    if (pid < 0)
        return 0;
    waitpid(pid, NULL, 0);
    return 42;
}

/* user32: there is no window menu here. */
int GetSystemMenu(int hwnd, int revert)
{
    return 0;
}

int EnableMenuItem(int menu, int item, int enable)
{
    return -1;
}

/* CopyInixToini.dll: copies the .inix file to the .ini path, not over an existing file when asked so. */
int CopyInixToIni(const char *inix_file, const char *ini_file, int fail_if_exists)
{
    char from[4096], to[4096];
    size_t len;
    local_path(inix_file, from, sizeof from);
    local_path(ini_file, to, sizeof to);
    if (fail_if_exists && access(to, F_OK) == 0)
        return 0;
    char *buf = read_file(from, &len);
    if (!buf)
        return 0;
    FILE *f = fopen(to, "wb");
    int ok = f && fwrite(buf, 1, len, f) == len;
    if (f)
        ok = fclose(f) == 0 && ok;
    free(buf);
    return ok;
}
