/* Stand-in for kernel32's GetPrivateProfileString (ANSI), for running the launcher under Mono on Linux.
   Reads the INI file it is given, backslashes taken as path separators, section and key matched case-insensitively. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s))
		s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = '\0';
	return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
	char path[4096], line[4096], *p, *eq;
	const char *value = def ? def : "";
	int inSection = 0, n;
	FILE *f;

	snprintf(path, sizeof path, "%s", file);
	for (p = path; *p; p++)
		if (*p == '\\')
			*p = '/';

	if ((f = fopen(path, "r")) != NULL)
	{
		while (fgets(line, sizeof line, f))
		{
			p = trim(line);
			if (*p == '[')
			{
				if ((eq = strchr(p, ']')) != NULL)
					*eq = '\0';
				inSection = strcasecmp(trim(p + 1), section) == 0;
			}
			else if (inSection && (eq = strchr(p, '=')) != NULL)
			{
				*eq = '\0';
				if (strcasecmp(trim(p), key) == 0)
				{
					value = trim(eq + 1);
					break;
				}
			}
		}
	}

	if (size <= 0)
		n = 0;
	else
	{
		n = (int)strlen(value);
		if (n > size - 1)
			n = size - 1;
		memcpy(buffer, value, n);
		buffer[n] = '\0';
	}
	if (f != NULL)
		fclose(f);
	return n;
}
