/* Stand-in for user32.dll's display-monitor calls (elecUSBMouse's MonitorControl_DDC/Monitor.cs, through
   MonitorApi): one HMONITOR (1, 2, ...) for each monitor line of the file named by STANDIN_MONITORS
   (format: see dxva2.c, which reads the same file and knows these handles); GetMonitorInfo fills
   MONITORINFOEXW with szDevice "\\.\DISPLAY<n>". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*enum_proc)(void *hmon, void *hdc, void *rect, void *data);
typedef struct { int cbSize, rcMonitor[4], rcWork[4]; unsigned dwFlags; uint16_t szDevice[32]; } MONITORINFOEXW;

static int count(void)
{
	const char *p = getenv("STANDIN_MONITORS");
	FILE *f = p ? fopen(p, "r") : NULL;
	char line[512];
	int n = 0;
	while (f && n < 16 && fgets(line, sizeof line, f))
		n += line[0] != '#' && strchr(line, '|');
	if (f) fclose(f);
	return n;
}

int EnumDisplayMonitors(void *hdc, void *clip, enum_proc proc, void *data)
{
	for (intptr_t i = 1, n = count(); i <= n; i++)
		if (!proc((void *)i, hdc, NULL, data)) break;
	return 1;
}

int GetMonitorInfo(void *hmon, MONITORINFOEXW *mi)
{
	char s[32];
	intptr_t n = (intptr_t)hmon;
	if (n < 1 || n > count()) return 0;
	snprintf(s, sizeof s, "\\\\.\\DISPLAY%d", (int)n);
	for (int k = 0; k == 0 || s[k - 1]; k++) mi->szDevice[k] = s[k];
	return 1;
}
