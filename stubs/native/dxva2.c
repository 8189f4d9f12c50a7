/* Stand-in for dxva2.dll's DDC/CI calls (elecUSBMouse's MonitorControl_DDC/Monitor.cs, through MonitorApi).
   The monitors are the plain-text file named by STANDIN_MONITORS, one monitor a line (lines that
   start with '#' or hold no '|' are skipped), in the order user32's EnumDisplayMonitors lists them:
     <description>|<ddc 0/1>|<brightness>|<max>|<colour preset>
   e.g. "DELL P2419H|1|50|100|5". HMONITOR n (from user32) is the n-th monitor; it has one physical
   monitor, handle 0x100 + n. VCP reads give the value kept for that code (0x10 brightness, 0x14 colour
   preset, others 0) and <max>; SetVCPFeature keeps what it writes, in memory. Without DDC, or once
   the handle is destroyed, the VCP calls fail. The file is read again when it changes. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { void *h; uint16_t desc[128]; } PHYSICAL_MONITOR;

static struct { char desc[128]; int ddc, open; unsigned max, vcp[256]; } mon[16];
static int count;
static long long stamp = -1;

static void load(void)
{
	const char *p = getenv("STANDIN_MONITORS");
	struct stat st;
	char line[512];
	unsigned b, c;
	if (!p || stat(p, &st)) { count = 0; return; }
	if (st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec + st.st_size == stamp) return;
	stamp = st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec + st.st_size;
	FILE *f = fopen(p, "r");
	for (count = 0; f && count < 16 && fgets(line, sizeof line, f);) {
		if (line[0] == '#' || !strchr(line, '|')) continue;
		memset(mon[count].vcp, 0, sizeof mon[count].vcp);
		sscanf(line, "%127[^|]|%d|%u|%u|%u", mon[count].desc, &mon[count].ddc, &b, &mon[count].max, &c);
		mon[count].vcp[0x10] = b;
		mon[count].vcp[0x14] = c;
		count++;
	}
	if (f) fclose(f);
}

static int physical(void *h)
{
	int i = (int)(intptr_t)h - 0x101;
	load();
	return i >= 0 && i < count && mon[i].open ? i : -1;
}

int GetNumberOfPhysicalMonitorsFromHMONITOR(void *hmon, unsigned *n)
{
	load();
	*n = 1;
	return (intptr_t)hmon >= 1 && (intptr_t)hmon <= count;
}

int GetPhysicalMonitorsFromHMONITOR(void *hmon, unsigned n, PHYSICAL_MONITOR *a)
{
	int i = (int)(intptr_t)hmon - 1, k = 0;
	load();
	if (i < 0 || i >= count || n < 1) return 0;
	mon[i].open = 1;
	a->h = (void *)(intptr_t)(0x101 + i);
	for (const unsigned char *s = (const unsigned char *)mon[i].desc; *s && k < 127; k++) /* UTF-8 to UTF-16 */
		if (*s >= 0xE0) { a->desc[k] = (s[0] & 15) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 3; }
		else if (*s >= 0xC0) { a->desc[k] = (s[0] & 31) << 6 | (s[1] & 63); s += 2; }
		else a->desc[k] = *s++;
	a->desc[k] = 0;
	return 1;
}

int GetVCPFeatureAndVCPFeatureReply(void *h, unsigned char code, int *type, unsigned *cur, unsigned *max)
{
	int i = physical(h);
	if (i < 0 || !mon[i].ddc) return 0;
	if (type) *type = 0; /* MC_SET_PARAMETER */
	*cur = mon[i].vcp[code];
	*max = mon[i].max;
	return 1;
}

int SetVCPFeature(void *h, unsigned char code, unsigned value)
{
	int i = physical(h);
	if (i < 0 || !mon[i].ddc) return 0;
	mon[i].vcp[code] = value;
	return 1;
}

int DestroyPhysicalMonitor(void *h)
{
	int i = physical(h);
	if (i < 0) return 0;
	mon[i].open = 0;
	return 1;
}
