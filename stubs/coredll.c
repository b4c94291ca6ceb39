/*
 * Stand-in for the Windows CE shell's window calls in coredll.dll, built as libcoredll.so beside
 * Update.exe. There is no shell here: each call writes one line with its arguments to stderr and
 * answers as if the window were there.
 */
#include <stdint.h>
#include <stdio.h>

void *FindWindowW(const char *className, const char *windowName)
{
    fprintf(stderr, "coredll: FindWindowW(%s, %s)\n", className ? className : "NULL", windowName ? windowName : "NULL");
    return (void *)1;
}

int ShowWindow(void *window, uint32_t command)
{
    fprintf(stderr, "coredll: ShowWindow(%p, %u)\n", window, command);
    return 1;
}

int SendMessage(void *window, uint32_t message, uint32_t wParam, uint32_t lParam)
{
    fprintf(stderr, "coredll: SendMessage(%p, %u, %u, %u)\n", window, message, wParam, lParam);
    return 0;
}
