/* Stand-in for STB_WIN_VC.dll, the sign-in SDK (elecUSBMouse's MOUSEUSB, torrerel's MouseTest); stdcall there is
   plain cdecl here. It keeps the registered callbacks; stb_app_start_identify sends "STB_IDENTIFY"
   to the device through the send callback; data the device hands back (stb_app_recv_data_from_device)
   signs in: event STB_MQTT_CONNECT_ONLINE. stb_app_get_token_async then raises
   STB_DM_DATA_ARRIVED_TOKEN with the token (lower-case hex of the device's last answer) and
   STB_DM_DATA_ARRIVED_PARAMS_SIGN with "appid=<appid>&token=<token>". */
#include <stdio.h>
#include <string.h>

typedef void (*event_cb)(unsigned type, const char *str, unsigned len);
typedef void (*str_cb)(const char *str);
typedef int (*send_cb)(const unsigned char *data, unsigned len);

static event_cb ev;
static send_cb snd;
static char appid[64], token[1024], param[1200];
static int online;

static void event(unsigned type, const char *s)
{
	if (ev) ev(type, s, strlen(s));
}

int stb_app_init(const char *id) { snprintf(appid, sizeof appid, "%s", id); return 0; }
int stb_app_deinit(void) { online = 0; token[0] = 0; return 0; }
int stb_app_event_callback_register(event_cb f) { ev = f; return 0; }
int stb_app_printf_str_register(str_cb f) { return 0; }
int stb_app_send_data_to_device_register(send_cb f) { snd = f; return 0; }

int stb_app_start_identify(void)
{
	return snd ? snd((const unsigned char *)"STB_IDENTIFY", 12) : -1;
}

int stb_app_recv_data_from_device(const unsigned char *data, unsigned len)
{
	token[0] = 0;
	for (unsigned i = 0; i < len && i < sizeof token / 2 - 1; i++)
		sprintf(token + 2 * i, "%02x", data[i]);
	if (!online) {
		online = 1;
		event(0xFF010004, "");
	}
	return 0;
}

int stb_app_get_token_async(void)
{
	if (!online) return -1;
	snprintf(param, sizeof param, "appid=%s&token=%s", appid, token);
	event(0xFF020000, token);
	event(0xFF020003, param);
	return 0;
}
