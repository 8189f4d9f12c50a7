/* Stand-in for bydm_mic.dll, the dongle SDK (elecUSBMouse's MOUSEUSB). The dongle and its devices play the
   plain-text script named by STANDIN_DONGLE, one command a line ('#' lines and blank lines skipped):
     sleep <ms>
     connect <deviceid> <num> [name...]     TF_DeviceConnected(deviceid, num); getDeviceName gives name
     message <deviceid> <text...>           TF_DeviceMessage(deviceid, text), text as written
     disconnect <deviceid> <num>            TF_DeviceDisconnected(deviceid, num)
   The script runs once, on its own thread, from the moment sdkInit has been called and the
   connected, disconnected and message callbacks are registered. getDeviceSN answers true while
   the device named is connected; setDeviceMicrophoneEnable records "<deviceid> 00|01" in
   STANDIN_WRITES, if set. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*con_cb)(const char *id, int num);
typedef void (*msg_cb)(const char *id, const char *data);

static con_cb on_con, on_dis;
static msg_cb on_msg;
static int inited, started;
static struct { char id[64], name[128]; int connected; } dev[8];

static int find(const char *id, int add)
{
	for (int i = 0; i < 8; i++)
		if (dev[i].id[0] && !strcmp(dev[i].id, id)) return i;
	for (int i = 0; add && i < 8; i++)
		if (!dev[i].id[0]) { snprintf(dev[i].id, sizeof dev[i].id, "%s", id); return i; }
	return -1;
}

static int connected(const char *id)
{
	int i = find(id, 0);
	return i >= 0 && dev[i].connected;
}

static void *run(void *arg)
{
	const char *p = getenv("STANDIN_DONGLE");
	FILE *f = p ? fopen(p, "r") : NULL;
	char line[8192], cmd[16], id[64];
	int num, n, m, i;
	while (f && fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		n = 0;
		if (sscanf(line, "%15s %n", cmd, &n) < 1 || cmd[0] == '#') continue;
		m = strlen(line + n);
		if (!strcmp(cmd, "sleep")) usleep(atoi(line + n) * 1000);
		else if (!strcmp(cmd, "message") && sscanf(line + n, "%63s %n", id, &m) == 1)
			on_msg(id, line + n + m);
		else if (sscanf(line + n, "%63s %d %n", id, &num, &m) >= 2) {
			i = find(id, 1);
			if (!strcmp(cmd, "connect")) {
				snprintf(dev[i].name, sizeof dev[i].name, "%s", line + n + m);
				dev[i].connected = 1;
				on_con(id, num);
			} else if (!strcmp(cmd, "disconnect")) {
				dev[i].connected = 0;
				on_dis(id, num);
			}
		}
	}
	if (f) fclose(f);
	return arg;
}

static void start(void)
{
	pthread_t t;
	if (inited && on_con && on_dis && on_msg && !started) {
		started = 1;
		pthread_create(&t, NULL, run, NULL);
		pthread_detach(t);
	}
}

void sdkInit(int debug) { inited = 1; start(); }
void registerDeviceConnectedCallbackListener(con_cb f) { on_con = f; start(); }
void registerDeviceDisconnectedCallbackListener(con_cb f) { on_dis = f; start(); }
void registerDeviceMessageCallbackListener(msg_cb f) { on_msg = f; start(); }

int getConnectedDeviceCount(void)
{
	int c = 0;
	for (int i = 0; i < 8; i++) c += dev[i].connected;
	return c;
}

const char *getDeviceName(const char *id)
{
	int i = find(id, 0);
	return i >= 0 ? dev[i].name : "";
}

int getDeviceSN(const char *id) { return connected(id); }

int setDeviceMicrophoneEnable(const char *id, int enable)
{
	int i = find(id, 0);
	const char *w = getenv("STANDIN_WRITES");
	FILE *f = w && *w ? fopen(w, "a") : NULL;
	if (f) { fprintf(f, "%s %02X\n", id, enable ? 1 : 0); fclose(f); }
	return i >= 0 && dev[i].connected;
}
