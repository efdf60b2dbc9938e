/*
 * Stand-in for the two KERNEL32.DLL profile functions that Ixririo.Lib.ConfigReader calls,
 * for Mono on Linux: IxririoLib.dll.config maps KERNEL32.DLL here. It reads the INI file
 * itself: [Section] headers and key=value lines, names matched without regard to case.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
	char *end;

	while (isspace((unsigned char)*s))
		s++;
	end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = '\0';
	return s;
}

/* Copies the value of key in [section] of file into out; returns 0 when there is none. */
static int find_value(const char *section, const char *key, const char *file, char *out, size_t size)
{
	char line[4096];
	int in_section = 0;
	int found = 0;
	FILE *f = fopen(file, "r");

	if (f == NULL)
		return 0;
	while (!found && fgets(line, sizeof line, f) != NULL) {
		char *s = trim(line);
		char *mark;

		if (*s == '[' && (mark = strchr(s, ']')) != NULL) {
			*mark = '\0';
			in_section = strcasecmp(trim(s + 1), section) == 0;
		} else if (in_section && (mark = strchr(s, '=')) != NULL) {
			*mark = '\0';
			if (strcasecmp(trim(s), key) == 0) {
				snprintf(out, size, "%s", trim(mark + 1));
				found = 1;
			}
		}
	}
	fclose(f);
	return found;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
	char *out, unsigned int size, const char *file)
{
	if (size == 0)
		return 0;
	if (!find_value(section, key, file, out, size))
		snprintf(out, size, "%s", def != NULL ? def : "");
	return (unsigned int)strlen(out);
}

unsigned int GetPrivateProfileInt(const char *section, const char *key, int def, const char *file)
{
	char value[64];

	if (!find_value(section, key, file, value, sizeof value) || !isdigit((unsigned char)value[0]))
		return (unsigned int)def;
	return (unsigned int)strtoul(value, NULL, 10);
}
