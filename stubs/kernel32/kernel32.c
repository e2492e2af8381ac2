/* Stand-in for the one Windows kernel32 call that the library makes, GetPrivateProfileString, which Linux lacks.
   It reads the INI file for real. Strings are UTF-16, as mono marshals CharSet.Unicode strings and StringBuilders. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <wctype.h>

typedef uint16_t wchar16;

static size_t length16(const wchar16 *s)
{
	size_t n = 0;
	while (s && s[n])
		n++;
	return n;
}

/* UTF-16 file name to UTF-8 */
static void to_utf8(const wchar16 *s, char *out, size_t max)
{
	size_t o = 0;
	for (; *s && o + 4 < max; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80) {
			out[o++] = (char)c;
		} else if (c < 0x800) {
			out[o++] = (char)(0xC0 | c >> 6);
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[o++] = (char)(0xE0 | c >> 12);
			out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[o++] = (char)(0xF0 | c >> 18);
			out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
			out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[o] = 0;
}

/* The whole file, decoded from UTF-8 to UTF-16 (characters of the Basic Multilingual Plane) */
static wchar16 *read_file(const wchar16 *name, size_t *count)
{
	char path[4096];
	to_utf8(name, path, sizeof path);
	FILE *f = fopen(path, "rb");
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	fseek(f, 0, SEEK_SET);
	unsigned char *bytes = malloc(size + 1);
	wchar16 *text = malloc((size + 1) * sizeof(wchar16));
	size = (long)fread(bytes, 1, size, f);
	fclose(f);
	size_t n = 0;
	for (long i = 0; i < size;) {
		unsigned char b = bytes[i];
		if (b < 0x80) {
			text[n++] = b;
			i++;
		} else if ((b & 0xE0) == 0xC0 && i + 1 < size) {
			text[n++] = (wchar16)((b & 0x1F) << 6 | (bytes[i + 1] & 0x3F));
			i += 2;
		} else if ((b & 0xF0) == 0xE0 && i + 2 < size) {
			text[n++] = (wchar16)((b & 0x0F) << 12 | (bytes[i + 1] & 0x3F) << 6 | (bytes[i + 2] & 0x3F));
			i += 3;
		} else {
			i++;
		}
	}
	free(bytes);
	*count = n;
	return text;
}

static void trim(const wchar16 **s, size_t *n)
{
	while (*n && iswspace(**s)) {
		(*s)++;
		(*n)--;
	}
	while (*n && iswspace((*s)[*n - 1]))
		(*n)--;
}

static int same_name(const wchar16 *s, size_t n, const wchar16 *name)
{
	if (length16(name) != n)
		return 0;
	for (size_t i = 0; i < n; i++)
		if (towlower(s[i]) != towlower(name[i]))
			return 0;
	return 1;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
	wchar16 *returned, int size, const wchar16 *file)
{
	const wchar16 *value = def;
	size_t value_length = length16(def);
	size_t count = 0;
	wchar16 *text = read_file(file, &count);
	if (text) {
		if (count && text[0] == 0xFEFF) /* byte order mark */
			text[0] = ' ';
		int in_section = 0;
		for (size_t start = 0, end; start < count; start = end + 1) {
			for (end = start; end < count && text[end] != '\n'; end++)
				;
			const wchar16 *line = text + start;
			size_t n = end - start;
			trim(&line, &n);
			if (n && line[0] == '[') {
				size_t close = 1;
				while (close < n && line[close] != ']')
					close++;
				const wchar16 *name = line + 1;
				size_t name_length = close - 1;
				trim(&name, &name_length);
				in_section = same_name(name, name_length, section);
				continue;
			}
			if (!in_section)
				continue;
			size_t eq = 0;
			while (eq < n && line[eq] != '=')
				eq++;
			const wchar16 *name = line;
			size_t name_length = eq;
			trim(&name, &name_length);
			if (eq < n && same_name(name, name_length, key)) {
				value = line + eq + 1;
				value_length = n - eq - 1;
				trim(&value, &value_length);
				break;
			}
		}
	}
	int copied = 0;
	if (size > 0) {
		copied = value_length < (size_t)size ? (int)value_length : size - 1;
		for (int i = 0; i < copied; i++)
			returned[i] = value[i];
		returned[copied] = 0;
	}
	free(text);
	return copied;
}
