/* Stand-in for kernel32's private-profile read (GetPrivateProfileString, ANSI and wide) on Mono,
 * mapped in through <dllmap> in the calling assembly's .dll.config. It reads an .ini file:
 * "[section]" headers and "key=value" lines, names compared without case as Windows does. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s)) s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
	return s;
}

/* Finds the value of key in section into out; returns 1 when found. */
static int read_profile(const char *app, const char *key, const char *file, char *out, size_t size)
{
	char path[4096], line[4096], *p;
	int insection = 0, found = 0;
	FILE *f;
	snprintf(path, sizeof path, "%s", file);
	for (p = path; *p; p++) if (*p == '\\') *p = '/';
	if (!(f = fopen(path, "r"))) return 0;
	while (!found && fgets(line, sizeof line, f)) {
		char *l = trim(line), *eq;
		if (*l == '[') {
			char *end = strchr(l, ']');
			if (end) *end = 0;
			insection = strcasecmp(trim(l + 1), app) == 0;
		} else if (insection && (eq = strchr(l, '=')) != NULL) {
			*eq = 0;
			if (strcasecmp(trim(l), key) == 0) {
				snprintf(out, size, "%s", trim(eq + 1));
				found = 1;
			}
		}
	}
	fclose(f);
	return found;
}

int GetPrivateProfileString(const char *app, const char *key, const char *def, char *ret, int size, const char *file)
{
	char value[4096];
	if (size <= 0) return 0;
	if (!read_profile(app, key, file, value, sizeof value))
		snprintf(value, sizeof value, "%s", def ? def : "");
	snprintf(ret, (size_t)size, "%s", value);
	return (int)strlen(ret);
}

static void narrow(const uint16_t *w, char *out, size_t size)
{
	size_t i = 0;
	while (w && w[i] && i + 1 < size) { out[i] = (char)w[i]; i++; }
	out[i] = 0;
}

int GetPrivateProfileStringW(const uint16_t *app, const uint16_t *key, const uint16_t *def, uint16_t *ret, int size, const uint16_t *file)
{
	char a[1024], k[1024], d[4096], f[4096], value[4096];
	int i;
	if (size <= 0) return 0;
	narrow(app, a, sizeof a); narrow(key, k, sizeof k); narrow(def, d, sizeof d); narrow(file, f, sizeof f);
	if (!read_profile(a, k, f, value, sizeof value))
		snprintf(value, sizeof value, "%s", d);
	for (i = 0; value[i] && i < size - 1; i++) ret[i] = (unsigned char)value[i];
	ret[i] = 0;
	return i;
}
