/* Stand-in for CEAppMgr.exe, the device center's Application Manager. Its arguments are
 * ini files; for each it prints and shows the Component of the [CEAppManager] section.
 * It installs nothing, and exits when a key or mouse button is released in its window. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static char *trim(char *text)
{
    char *end = text + strlen(text);
    while (isspace((unsigned char)*text))
        text++;
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return text;
}

/* The line "PATH: COMPONENT" for one ini file. */
static char *describe(const char *path)
{
    char line[1024], *result = malloc(strlen(path) + sizeof line + 32);
    FILE *ini = fopen(path, "r");
    int inSection = 0;
    if (!ini) {
        sprintf(result, "%s: cannot be read", path);
        return result;
    }
    sprintf(result, "%s: no Component in [CEAppManager]", path);
    while (fgets(line, sizeof line, ini)) {
        char *text = trim(line), *equals = strchr(text, '=');
        if (*text == '[')
            inSection = strcasecmp(text, "[CEAppManager]") == 0;
        else if (inSection && equals) {
            *equals = '\0';
            if (strcasecmp(trim(text), "Component") == 0) {
                sprintf(result, "%s: %s", path, trim(equals + 1));
                break;
            }
        }
    }
    fclose(ini);
    return result;
}

int main(int argc, char **argv)
{
    char **lines = calloc(argc, sizeof *lines);
    XClassHint hint = { "CEAppMgr", "CEAppMgr" };
    Display *display;
    Window window;
    XEvent event;
    for (int i = 1; i < argc; i++) {
        lines[i] = describe(argv[i]);
        printf("%s\n", lines[i]);
    }
    fflush(stdout);
    if (!(display = XOpenDisplay(NULL))) {
        fprintf(stderr, "CEAppMgr: cannot open the display\n");
        return 1;
    }
    window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 640, 20 * argc + 20, 1,
                                 BlackPixel(display, 0), WhitePixel(display, 0));
    XSetClassHint(display, window, &hint);
    XStoreName(display, window, "Application Manager");
    XSelectInput(display, window, ExposureMask | KeyPressMask | KeyReleaseMask | ButtonReleaseMask);
    XMapWindow(display, window);
    for (;;) {
        XNextEvent(display, &event);
        if (event.type == KeyRelease || event.type == ButtonRelease)
            break;
        if (event.type == Expose)
            for (int i = 1; i < argc; i++)
                XDrawString(display, window, DefaultGC(display, 0), 10, 20 * i + 5, lines[i], (int)strlen(lines[i]));
    }
    XCloseDisplay(display);
    return 0;
}
