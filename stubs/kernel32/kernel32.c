/* Stand-in for KERNEL32.DLL's GetPrivateProfileString, which CustomString.ReadIni calls.
   Mono looks kernel32 up among the process's own symbols: preload this library into mono
   (LD_PRELOAD). Built with: gcc -shared -fPIC -o kernel32.so kernel32.c */
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s) {
	char *e;
	while (*s == ' ' || *s == '\t') s++;
	e = s + strlen(s);
	while (e > s && strchr(" \t\r\n", e[-1])) e--;
	*e = '\0';
	return s;
}

/* Looks key up in [app] of file (names case-insensitive), else gives def; copies at most
   size - 1 characters and a terminating NUL into ret and returns the number copied. */
unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def,
	char *ret, unsigned int size, const char *file) {
	char line[4096], *p, *q;
	const char *value = def ? def : "";
	int inSection = 0;
	size_t n;
	FILE *f = fopen(file, "r");
	if (size == 0) return 0;
	while (f && fgets(line, sizeof line, f)) {
		p = trim(line);
		if (*p == '[') {
			if ((q = strchr(p, ']')) != NULL) *q = '\0';
			inSection = !strcasecmp(trim(p + 1), app);
		} else if (inSection && (q = strchr(p, '=')) != NULL) {
			*q = '\0';
			if (!strcasecmp(trim(p), key)) {
				value = trim(q + 1);
				break;
			}
		}
	}
	if (f) fclose(f);
	n = strlen(value);
	if (n > size - 1) n = size - 1;
	memcpy(ret, value, n);
	ret[n] = '\0';
	return (unsigned int)n;
}
