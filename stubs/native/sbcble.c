/* Stand-in for sbcble.dll (the mouse audio decoders, used by elecUSBMouse and torrerel).
   Sbc_decoder hands one 32-byte mono SBC frame to Debian's libsbc and writes its 128 samples
   (256 bytes, 16-bit LE). adpcm_decoder decodes one 128-byte IMA-ADPCM block: a 4-byte header
   (int16 LE predictor, uint8 step index, reserved) and 124 data bytes, low nibble first, each
   nibble one sample (the header's predictor is the starting state, not an output sample):
   248 samples = 496 bytes. Getbluethstate: the radio state from STANDIN_BT_STATE (default 0, 1 = off). */
#include <stdlib.h>
#include <stdint.h>
#include <sbc/sbc.h>

static sbc_t sbc;

void Init_sbc(void) { sbc_init(&sbc, 0); }

void Sbc_decoder(const unsigned char *in, unsigned char *out)
{
	size_t n;
	sbc_decode(&sbc, in, 32, out, 256, &n);
}

int Getbluethstate(void)
{
	const char *s = getenv("STANDIN_BT_STATE");
	return s ? atoi(s) : 0;
}

static const int8_t idx_tab[16] = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
static const int16_t step_tab[89] = {
	7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66,
	73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449,
	494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272,
	2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442,
	11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767 };

void adpcm_decoder(const unsigned char *in, unsigned char *out)
{
	int pred = (int16_t)(in[0] | in[1] << 8), idx = in[2] > 88 ? 88 : in[2];
	for (int i = 0; i < 248; i++) {
		int nib = in[4 + i / 2] >> (i & 1 ? 4 : 0) & 15, step = step_tab[idx];
		int diff = step >> 3;
		if (nib & 4) diff += step;
		if (nib & 2) diff += step >> 1;
		if (nib & 1) diff += step >> 2;
		pred += nib & 8 ? -diff : diff;
		pred = pred < -32768 ? -32768 : pred > 32767 ? 32767 : pred;
		idx += idx_tab[nib];
		idx = idx < 0 ? 0 : idx > 88 ? 88 : idx;
		out[2 * i] = pred & 255;
		out[2 * i + 1] = pred >> 8 & 255;
	}
}
