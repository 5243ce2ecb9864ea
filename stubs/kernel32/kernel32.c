/* Stand-in for KERNEL32.DLL's GetPrivateProfileStringW, which CustomString.ReadIni calls.
   Mono looks kernel32 up among the process's own symbols: preload this library into mono
   (LD_PRELOAD). Built with: gcc -shared -fPIC -o kernel32.so kernel32.c */
#include <iconv.h>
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
static unsigned int GetPrivateProfileStringA(const char *app, const char *key, const char *def,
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

/* Converts n bytes of in from one encoding to another into out (at most outSize bytes, whole
   characters only); returns the number of bytes written. */
static size_t convert(const char *to, const char *from, const char *in, size_t n, char *out, size_t outSize) {
	iconv_t cd = iconv_open(to, from);
	char *p = (char *)in, *q = out;
	size_t left = outSize;
	iconv(cd, &p, &n, &q, &left);
	iconv_close(cd);
	return outSize - left;
}

/* s (UTF-16, NUL-terminated) as UTF-8 in out. */
static char *utf8(const unsigned short *s, char *out, size_t outSize) {
	size_t n = 0;
	while (s[n]) n++;
	out[convert("UTF-8", "UTF-16LE", (const char *)s, n * 2, out, outSize - 1)] = '\0';
	return out;
}

/* The UTF-16 form: the ini file is read as UTF-8, this machine's ANSI code page. */
unsigned int GetPrivateProfileStringW(const unsigned short *app, const unsigned short *key, const unsigned short *def,
	unsigned short *ret, unsigned int size, const unsigned short *file) {
	char a[256], k[256], d[4096], f[4096], r[4096];
	size_t n;
	if (size == 0) return 0;
	GetPrivateProfileStringA(utf8(app, a, sizeof a), utf8(key, k, sizeof k), def ? utf8(def, d, sizeof d) : NULL,
		r, sizeof r, utf8(file, f, sizeof f));
	n = convert("UTF-16LE", "UTF-8", r, strlen(r), (char *)ret, (size - 1) * 2) / 2;
	ret[n] = 0;
	return (unsigned int)n;
}
