/*
 * Stand-in for the Windows shell's ShellExecute (shell32.dll), which the launcher calls
 * through Api.ShellExecute. Mono loads it as libshell32.so. It opens nothing: it writes the
 * operation, the file and the show command to standard output and answers success (> 32).
 */
#include <stdint.h>
#include <stdio.h>

/* Writes a UTF-16 string (as Mono passes CharSet.Unicode strings) as UTF-8. */
static void put_utf16(const uint16_t *s)
{
    for (; s != NULL && *s != 0; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        }
        if (c < 0x80)
        {
            putchar((int)c);
        }
        else if (c < 0x800)
        {
            putchar(0xC0 | (c >> 6));
            putchar(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            putchar(0xE0 | (c >> 12));
            putchar(0x80 | ((c >> 6) & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
        else
        {
            putchar(0xF0 | (c >> 18));
            putchar(0x80 | ((c >> 12) & 0x3F));
            putchar(0x80 | ((c >> 6) & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
    }
}

void *ShellExecute(void *hwnd, const uint16_t *operation, const uint16_t *file,
                   const uint16_t *parameters, const uint16_t *directory, int show_command)
{
    (void)hwnd;
    (void)parameters;
    (void)directory;
    fputs("ShellExecute: ", stdout);
    put_utf16(operation);
    putchar(' ');
    put_utf16(file);
    printf(" (show %d)\n", show_command);
    fflush(stdout);
    return (void *)(intptr_t)42;
}
