/*
 * Stand-in for the Windows functions of user32, gdi32 and kernel32 that TrayPan calls through
 * P/Invoke and that Mono lacks; App.config maps those DLLs to this library (libwin32.so).
 * The private profile functions read and write ini files for real; the display functions
 * answer plainly and succeed, and the screen saver runs while the X display's screen saver is on.
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

#define LINE_MAX_LEN 1024
#define SPI_GETSCREENSAVERRUNNING 114

/* The code builds paths with backslashes; they are taken as path separators. */
static void unix_path(const char *path, char *out, size_t size)
{
	size_t i;
	for (i = 0; path[i] && i + 1 < size; i++)
		out[i] = path[i] == '\\' ? '/' : path[i];
	out[i] = '\0';
}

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

/* 1 when the line opens the section, 0 when it opens another, -1 when it opens none. */
static int opens_section(const char *line, const char *section)
{
	char copy[LINE_MAX_LEN];
	char *s = trim(strcpy(copy, line));
	size_t n = strlen(s);
	if (n < 2 || s[0] != '[' || s[n - 1] != ']')
		return -1;
	return strlen(section) == n - 2 && strncasecmp(s + 1, section, n - 2) == 0;
}

/* The value of key=value in the line, or NULL when the line holds another key. */
static char *key_value(char *line, const char *key)
{
	char *eq = strchr(line, '=');
	if (!eq)
		return NULL;
	*eq = '\0';
	if (strcasecmp(trim(line), key) != 0)
	{
		*eq = '=';
		return NULL;
	}
	return trim(eq + 1);
}

long GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
	char path[4096], line[LINE_MAX_LEN];
	const char *found = def ? def : "";
	char *value;
	int in_section = 0, opens;
	FILE *f;

	unix_path(file, path, sizeof path);
	f = fopen(path, "r");
	while (f && fgets(line, sizeof line, f))
	{
		if ((opens = opens_section(line, section)) >= 0)
			in_section = opens;
		else if (in_section && (value = key_value(line, key)))
		{
			found = value;
			break;
		}
	}
	if (size > 0)
	{
		strncpy(ret, found, size - 1);
		ret[size - 1] = '\0';
	}
	if (f)
		fclose(f);
	return size > 0 ? (long)strlen(ret) : 0;
}

/* Replaces the key in its section, or adds it (and the section); a NULL value deletes it. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	char path[4096], tmp[4200], line[LINE_MAX_LEN], copy[LINE_MAX_LEN];
	int in_section = 0, section_seen = 0, written = 0, opens;
	FILE *in, *out;

	unix_path(file, path, sizeof path);
	snprintf(tmp, sizeof tmp, "%s.tmp", path);
	out = fopen(tmp, "w");
	if (!out)
		return 0;
	in = fopen(path, "r");
	while (in && fgets(line, sizeof line, in))
	{
		if ((opens = opens_section(line, section)) >= 0)
		{
			if (in_section && !written && value)
			{
				fprintf(out, "%s=%s\n", key, value);
				written = 1;
			}
			in_section = opens;
			section_seen |= opens;
		}
		else if (in_section && key_value(strcpy(copy, line), key))
		{
			if (value && !written)
				fprintf(out, "%s=%s\n", key, value);
			written = 1;
			continue;
		}
		fputs(line, out);
	}
	if (!written && value)
	{
		if (!section_seen)
			fprintf(out, "[%s]\n", section);
		fprintf(out, "%s=%s\n", key, value);
	}
	if (in)
		fclose(in);
	fclose(out);
	return rename(tmp, path) == 0;
}

/* The screen saver of the display named by DISPLAY; no display answers "not running". */
static int screen_saver_running(void)
{
	static Display *display;
	XScreenSaverInfo info;
	if (!display)
		display = XOpenDisplay(NULL);
	return display && XScreenSaverQueryInfo(display, DefaultRootWindow(display), &info) && info.state == ScreenSaverOn;
}

int SystemParametersInfo(int action, int param, int *value, int win_ini)
{
	if (action == SPI_GETSCREENSAVERRUNNING)
		*value = screen_saver_running();
	return 1;
}

int GetSystemMetrics(int index)
{
	return 16;
}

void *GetDC(void *window)
{
	return (void *)1;
}

int ReleaseDC(void *window, void *dc)
{
	return 1;
}

void *CreateCompatibleDC(void *dc)
{
	return (void *)1;
}

void *SelectObject(void *dc, void *object)
{
	return (void *)1;
}

int DeleteObject(void *object)
{
	return 1;
}

int DeleteDC(void *dc)
{
	return 1;
}

int UpdateLayeredWindow(void *window, void *dst_dc, void *dst_point, void *size, void *src_dc, void *src_point, int key, void *blend, int flags)
{
	return 1;
}
