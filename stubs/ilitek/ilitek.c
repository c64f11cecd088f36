/*
 * Stand-in for ILITEK's pen DLL (ILITEKPen.dll), which no registry serves: a pen-capable ILITEK
 * touch controller only when PEN_STANDIN=ilitek. It keeps the two button values, reads the
 * battery from PEN_STANDIN_BATTERY at each ask, and StandInPenReport(level) plays one pen report
 * through the registered callback on the caller's thread. Built and mapped by Stubs.targets.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void (*pen_report_callback)(int battery_level);

static int top_button, bottom_button;
static pen_report_callback pen_report;

int32_t ILITEK_IsPenSupported(void)
{
    const char *which = getenv("PEN_STANDIN");
    return which && strcmp(which, "ilitek") == 0;
}

int32_t ILITEK_GetButtonFunction(int *top, int *bottom)
{
    if (!ILITEK_IsPenSupported())
        return 0;
    *top = top_button;
    *bottom = bottom_button;
    return 1;
}

int32_t ILITEK_SetButtonFunction(int top, int bottom)
{
    if (!ILITEK_IsPenSupported())
        return 0;
    top_button = top;
    bottom_button = bottom;
    return 1;
}

int32_t ILITEK_GetBatteryLevel(int *level)
{
    const char *battery = getenv("PEN_STANDIN_BATTERY");
    if (!ILITEK_IsPenSupported())
        return 0;
    *level = battery ? atoi(battery) : 0;
    return 1;
}

void ILITEK_SetPenReportCallback(pen_report_callback callback)
{
    pen_report = callback;
}

void StandInPenReport(int level)
{
    if (pen_report)
        pen_report(level);
}
