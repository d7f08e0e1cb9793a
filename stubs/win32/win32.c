/*
 * Stand-in for the Windows calls the player makes (user32.dll, kernel32.dll, shcore.dll), for
 * Mono on Linux. Not Windows: each function answers from the X server this process runs on
 * (Xinerama screens, RandR monitor names, screen-saver settings, window properties) with the
 * Windows signature the player declares. Mono maps the three DLL names here through the
 * <dllmap> entries in the player's App.config; the build compiles it with gcc beside the exe.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/Xinerama.h>
#include <X11/extensions/Xrandr.h>

typedef uint16_t WCHAR;
typedef struct { int cb; WCHAR DeviceName[32]; WCHAR DeviceString[128]; int StateFlags; WCHAR DeviceID[128]; WCHAR DeviceKey[128]; } DISPLAY_DEVICEW;
typedef struct { int x, y; } POINT;
typedef struct { int x, y, width, height; char name[64]; } Monitor;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

static Display *X(void) { if (!display) display = XOpenDisplay(NULL); return display; }

/* The X screens as Mono's WinForms lists them (Xinerama, else the default screen), each named by
 * the RandR monitor that covers the same rectangle, else by its position in the list. */
static int Monitors(Monitor *out, int max)
{
    Display *d = X(); int count = 0, n = 0;
    if (!d) return 0;
    XineramaScreenInfo *xs = XineramaIsActive(d) ? XineramaQueryScreens(d, &n) : NULL;
    if (xs) for (int i = 0; i < n && count < max; i++, count++) out[count] = (Monitor){ xs[i].x_org, xs[i].y_org, xs[i].width, xs[i].height, "" };
    else out[count++] = (Monitor){ 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)), "" };
    if (xs) XFree(xs);
    int rn = 0;
    XRRMonitorInfo *rm = XRRGetMonitors(d, DefaultRootWindow(d), True, &rn);
    for (int i = 0; i < count; i++)
    {
        snprintf(out[i].name, sizeof out[i].name, "SCREEN%d", i);
        for (int j = 0; rm && j < rn; j++)
            if (rm[j].x == out[i].x && rm[j].y == out[i].y && rm[j].width == out[i].width && rm[j].height == out[i].height)
            { char *name = XGetAtomName(d, rm[j].name); if (name) { snprintf(out[i].name, sizeof out[i].name, "%s", name); XFree(name); } break; }
    }
    if (rm) XRRFreeMonitors(rm);
    return count;
}

static void Put(WCHAR *to, int size, const char *from) { int i = 0; for (; from[i] && i < size - 1; i++) to[i] = (unsigned char)from[i]; to[i] = 0; }

/* lpDevice names an adapter ("Display 0" under Mono): iDevNum 0 is its monitor.
 * Without lpDevice, iDevNum walks the adapters. Either way FALSE past the last device. */
int EnumDisplayDevicesW(const WCHAR *device, unsigned index, DISPLAY_DEVICEW *info, unsigned flags)
{
    (void)flags;
    Monitor m[16]; int adapter = (int)index, monitor = 0;
    if (device)
    {
        int number = 0, digits = 0;
        for (; *device; device++) if (*device >= '0' && *device <= '9') { number = number * 10 + (*device - '0'); digits = 1; }
        if (!digits || index != 0) return 0;
        adapter = number; monitor = 1;
    }
    pthread_mutex_lock(&lock);
    int count = Monitors(m, 16);
    char vendor[64] = "";
    if (display) snprintf(vendor, sizeof vendor, "%s", ServerVendor(display));
    pthread_mutex_unlock(&lock);
    if (adapter < 0 || adapter >= count) return 0;
    char text[160];
    snprintf(text, sizeof text, monitor ? "Display %d\\Monitor0" : "Display %d", adapter); Put(info->DeviceName, 32, text);
    snprintf(text, sizeof text, "%s (%s)", m[adapter].name, vendor); Put(info->DeviceString, 128, text);
    snprintf(text, sizeof text, "X11\\MONITOR\\%s\\%d", m[adapter].name, adapter); Put(info->DeviceID, 128, text);
    snprintf(text, sizeof text, "X11\\%s", m[adapter].name); Put(info->DeviceKey, 128, text);
    info->StateFlags = 1 | (adapter == 0 ? 4 : 0); /* ATTACHED_TO_DESKTOP, PRIMARY_DEVICE */
    return 1;
}

/* HMONITOR is the screen's position in the list plus one; flags 1 and 2 fall back to the first. */
void *MonitorFromPoint(POINT point, unsigned flags)
{
    Monitor m[16];
    pthread_mutex_lock(&lock);
    int count = Monitors(m, 16);
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++)
        if (point.x >= m[i].x && point.y >= m[i].y && point.x < m[i].x + m[i].width && point.y < m[i].y + m[i].height) return (void *)(intptr_t)(i + 1);
    return flags && count ? (void *)(intptr_t)1 : NULL;
}

/* The X screen's dots per inch, from its size in pixels and millimetres. */
int GetDpiForMonitor(void *monitor, int type, unsigned *x, unsigned *y)
{
    (void)type;
    pthread_mutex_lock(&lock);
    Display *d = X();
    Monitor m[16];
    int count = d ? Monitors(m, 16) : 0, index = (int)(intptr_t)monitor;
    int ok = index >= 1 && index <= count;
    if (ok)
    {
        int s = DefaultScreen(d);
        *x = DisplayWidthMM(d, s) > 0 ? (unsigned)(DisplayWidth(d, s) * 25.4 / DisplayWidthMM(d, s) + 0.5) : 96;
        *y = DisplayHeightMM(d, s) > 0 ? (unsigned)(DisplayHeight(d, s) * 25.4 / DisplayHeightMM(d, s) + 0.5) : 96;
    }
    pthread_mutex_unlock(&lock);
    return ok ? 0 : (int)0x80070057; /* E_INVALIDARG */
}

/* SPI_GETSCREENSAVEACTIVE: the X screen saver has a timeout. SPI_GETSCREENSAVESECURE: it is
 * active and allows no exposures, so the screen's content is concealed while it runs. */
int SystemParametersInfoW(unsigned action, unsigned parameter, int *value, unsigned flags)
{
    (void)parameter; (void)flags;
    if (action != 0x0010 && action != 0x0076) return 0;
    pthread_mutex_lock(&lock);
    Display *d = X();
    int timeout = 0, interval = 0, blanking = 0, exposures = 0;
    if (d) XGetScreenSaver(d, &timeout, &interval, &blanking, &exposures);
    pthread_mutex_unlock(&lock);
    if (!d) return 0;
    *value = action == 0x0010 ? timeout > 0 : timeout > 0 && exposures == DontAllowExposures;
    return 1;
}

/* GWL_EXSTYLE: WS_EX_TOPMOST when the window, or the frame Mono wraps it in, carries
 * _NET_WM_STATE_ABOVE, where Mono's X11 driver records TopMost. */
int GetWindowLongW(void *window, int index)
{
    if (index != -20) return 0;
    int style = 0;
    pthread_mutex_lock(&lock);
    Display *d = X();
    if (d)
    {
        Atom state = XInternAtom(d, "_NET_WM_STATE", False), above = XInternAtom(d, "_NET_WM_STATE_ABOVE", False);
        Window w = (Window)(uintptr_t)window, root = DefaultRootWindow(d);
        while (w && w != root && !style)
        {
            Atom type; int format; unsigned long count, after; unsigned char *data = NULL;
            if (XGetWindowProperty(d, w, state, 0, 64, False, XA_ATOM, &type, &format, &count, &after, &data) == Success && data)
            {
                for (unsigned long i = 0; i < count; i++) if (((Atom *)data)[i] == above) style = 8;
                XFree(data);
            }
            Window parent = 0, r, *children = NULL; unsigned n;
            if (!XQueryTree(d, w, &r, &parent, &children, &n)) break;
            if (children) XFree(children);
            w = parent;
        }
    }
    pthread_mutex_unlock(&lock);
    return style;
}

/* Each thread's requested state, as Windows keeps it: ES_CONTINUOUS keeps the flags given
 * (ES_CONTINUOUS alone clears them); the previous state is returned, 0 for unknown flags. */
static __thread unsigned execution = 0x80000000u;
unsigned SetThreadExecutionState(unsigned flags)
{
    if (flags & ~(0x80000000u | 0x40u | 0x4u | 0x2u | 0x1u)) return 0;
    unsigned previous = execution;
    if (flags & 0x80000000u) execution = flags;
    return previous;
}

/* PowerProtection declares SystemParametersInfo without a CharSet, so Mono asks for the ANSI
 * entry; for these two actions it is the same call. */
int SystemParametersInfoA(unsigned action, unsigned parameter, int *value, unsigned flags) __attribute__((alias("SystemParametersInfoW")));
