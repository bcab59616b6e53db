/*
 * Stand-in for Windows Installer (msi.dll), which these machines lack. It exports the five calls
 * the setup makes (the Unicode "W" entry points, UTF-16 strings) and answers them from a plain
 * text file of product registrations named by the environment variable MSI_REGISTRATIONS.
 * One record a line, fields separated by tabs; the records after a product line belong to it:
 *
 *   product    {PRODUCT-CODE}  {UPGRADE-CODE}  <INSTALLSTATE>
 *   property   <Name>          <value>
 *   component  {COMPONENT-ID}  <INSTALLSTATE>  <path>
 *   feature    <Name>          <INSTALLSTATE>
 *
 * The file is read anew on every call. Buffers follow Windows Installer's rules: the size in
 * characters goes in, the length without the terminator comes out, and a buffer that is too small
 * gets what fits and ERROR_MORE_DATA (INSTALLSTATE_MOREDATA for a component path).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int32_t INSTALLSTATE;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define INSTALLSTATE_MOREDATA (-3)
#define INSTALLSTATE_INVALIDARG (-2)
#define INSTALLSTATE_UNKNOWN (-1)

#define FIELDS 4

/* UTF-16 to a new UTF-8 string. */
static char *narrow(const WCHAR *text)
{
	size_t count = 0, i = 0;
	while (text[count]) count++;
	char *result = malloc(count * 3 + 1), *out = result;
	while (i < count)
	{
		uint32_t c = text[i++];
		if (c >= 0xD800 && c < 0xDC00 && i < count && text[i] >= 0xDC00 && text[i] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[i++] - 0xDC00);
		if (c < 0x80) *out++ = (char)c;
		else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
		else if (c < 0x10000) { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
		else { *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F)); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
	}
	*out = 0;
	return result;
}

/* Writes UTF-8 text as UTF-16 into out, at most capacity - 1 units and a terminator; returns the
 * whole length in UTF-16 units. */
static DWORD widen(const char *text, WCHAR *out, DWORD capacity)
{
	const unsigned char *p = (const unsigned char *)text;
	DWORD length = 0;
	while (*p)
	{
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
		while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
		WCHAR units[2] = { (WCHAR)c, 0 };
		int n = 1;
		if (c >= 0x10000) { units[0] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); units[1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); n = 2; }
		for (int i = 0; i < n; i++, length++)
			if (out && length + 1 < capacity) out[length] = units[i];
	}
	if (out && capacity > 0) out[length < capacity ? length : capacity - 1] = 0;
	return length;
}

/* Windows Installer's buffer rule for a returned string. */
static UINT copy_out(const char *value, WCHAR *buffer, DWORD *size)
{
	DWORD length = widen(value, NULL, 0);
	if (buffer == NULL)
	{
		if (size) *size = length;
		return ERROR_SUCCESS;
	}
	if (size == NULL) return ERROR_INVALID_PARAMETER;
	DWORD capacity = *size;
	*size = length;
	widen(value, buffer, capacity);
	return length < capacity ? ERROR_SUCCESS : ERROR_MORE_DATA;
}

/* Reads the next record's fields into f (missing ones are empty); returns -1 at the end. */
static int next_record(FILE *file, char **line, size_t *size, char *f[FIELDS])
{
	ssize_t length = getline(line, size, file);
	if (length < 0) return -1;
	while (length > 0 && ((*line)[length - 1] == '\n' || (*line)[length - 1] == '\r')) (*line)[--length] = 0;
	int n = 0;
	char *p = *line;
	while (n < FIELDS && p)
	{
		f[n++] = p;
		if ((p = strchr(p, '\t'))) *p++ = 0;
	}
	for (int i = n; i < FIELDS; i++) f[i] = "";
	return n;
}

static FILE *open_registrations(void)
{
	const char *path = getenv("MSI_REGISTRATIONS");
	return path ? fopen(path, "r") : NULL;
}

/* Codes in braces compare without case, names with it. */
static int same_key(const char *a, const char *b)
{
	return a[0] == '{' ? strcasecmp(a, b) == 0 : strcmp(a, b) == 0;
}

/* Finds the record of the given kind and key in the product's registration ("product" finds the
 * product line itself). Returns the line that holds the fields, to be freed, or NULL. */
static char *find(const WCHAR *product, const char *kind, const WCHAR *key, char *f[FIELDS])
{
	FILE *file;
	if (product == NULL || (key == NULL && strcmp(kind, "product") != 0) || (file = open_registrations()) == NULL) return NULL;
	char *product_code = narrow(product), *wanted = key ? narrow(key) : NULL, *line = NULL;
	size_t size = 0;
	int in_product = 0, found = 0;
	while (!found && next_record(file, &line, &size, f) >= 0)
	{
		if (strcmp(f[0], "product") == 0) in_product = strcasecmp(f[1], product_code) == 0;
		found = in_product && strcmp(f[0], kind) == 0 && (wanted == NULL || same_key(f[1], wanted));
	}
	fclose(file);
	free(product_code);
	free(wanted);
	if (!found)
	{
		free(line);
		return NULL;
	}
	return line;
}

UINT MsiEnumRelatedProductsW(const WCHAR *upgradeCode, DWORD reserved, DWORD index, WCHAR *productBuffer)
{
	if (upgradeCode == NULL || reserved != 0 || productBuffer == NULL) return ERROR_INVALID_PARAMETER;
	FILE *file = open_registrations();
	if (file == NULL) return ERROR_NO_MORE_ITEMS;
	char *upgrade = narrow(upgradeCode), *line = NULL, *f[FIELDS];
	size_t size = 0;
	DWORD seen = 0;
	UINT result = ERROR_NO_MORE_ITEMS;
	while (result != ERROR_SUCCESS && next_record(file, &line, &size, f) >= 0)
	{
		if (strcmp(f[0], "product") == 0 && strcasecmp(f[2], upgrade) == 0 && seen++ == index)
		{
			widen(f[1], productBuffer, 39);
			result = ERROR_SUCCESS;
		}
	}
	fclose(file);
	free(line);
	free(upgrade);
	return result;
}

UINT MsiGetProductInfoW(const WCHAR *product, const WCHAR *property, WCHAR *valueBuffer, DWORD *valueSize)
{
	char *f[FIELDS], *line;
	if (product == NULL || property == NULL) return ERROR_INVALID_PARAMETER;
	if ((line = find(product, "product", NULL, f)) == NULL) return ERROR_UNKNOWN_PRODUCT;
	free(line);
	if ((line = find(product, "property", property, f)) == NULL) return ERROR_UNKNOWN_PROPERTY;
	UINT result = copy_out(f[2], valueBuffer, valueSize);
	free(line);
	return result;
}

static INSTALLSTATE state_of(const WCHAR *product, const char *kind, const WCHAR *key)
{
	char *f[FIELDS], *line = find(product, kind, key, f);
	if (line == NULL) return INSTALLSTATE_UNKNOWN;
	INSTALLSTATE state = atoi(strcmp(kind, "product") == 0 ? f[3] : f[2]);
	free(line);
	return state;
}

INSTALLSTATE MsiQueryProductStateW(const WCHAR *product)
{
	return product == NULL ? INSTALLSTATE_INVALIDARG : state_of(product, "product", NULL);
}

INSTALLSTATE MsiQueryFeatureStateW(const WCHAR *product, const WCHAR *feature)
{
	return product == NULL || feature == NULL ? INSTALLSTATE_INVALIDARG : state_of(product, "feature", feature);
}

INSTALLSTATE MsiGetComponentPathW(const WCHAR *product, const WCHAR *component, WCHAR *pathBuffer, DWORD *pathSize)
{
	char *f[FIELDS], *line;
	if (product == NULL || component == NULL || (pathBuffer != NULL && pathSize == NULL)) return INSTALLSTATE_INVALIDARG;
	if ((line = find(product, "component", component, f)) == NULL) return INSTALLSTATE_UNKNOWN;
	INSTALLSTATE state = atoi(f[2]);
	if (copy_out(f[3], pathBuffer, pathSize) == ERROR_MORE_DATA) state = INSTALLSTATE_MOREDATA;
	free(line);
	return state;
}
