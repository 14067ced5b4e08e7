/* Stand-in for kernel32's GetPrivateProfileString, which Linux lacks: reads one value
   of an INI file as Windows does. Built as libkernel32.so by kernel32.targets. */
#include <ctype.h>
#include <stdio.h>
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

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char path[4096], line[4096], *text, *mark;
    const char *value = def ? def : "";
    int inSection = 0, length;
    FILE *ini;

    snprintf(path, sizeof path, "%s", file);
    for (text = path; *text; text++)
        if (*text == '\\')
            *text = '/';
    if ((ini = fopen(path, "r")) != NULL)
    {
        while (fgets(line, sizeof line, ini))
        {
            text = trim(line);
            if (*text == '[')
            {
                if ((mark = strchr(text, ']')) != NULL)
                    *mark = '\0';
                inSection = strcasecmp(trim(text + 1), section) == 0;
            }
            else if (inSection && (mark = strchr(text, '=')) != NULL)
            {
                *mark = '\0';
                if (strcasecmp(trim(text), key) == 0)
                {
                    value = trim(mark + 1);
                    break;
                }
            }
        }
        fclose(ini);
    }
    if (size <= 0)
        return 0;
    length = (int)strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    return length;
}
