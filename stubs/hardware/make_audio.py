#!/usr/bin/env python3
"""Makes the stand-in audio of stubs/hardware with real encoders: a 16 kHz 16-bit mono tone
(tone.pcm, the microphone), SBC frames from Debian's sbcenc (sbc-tools; 8 subbands, 16 blocks,
bitpool 12: 32-byte frames) and IMA-ADPCM blocks (Python's audioop encoder; 4-byte header, then
248 samples low nibble first). Prints the SBC frames and ADPCM blocks as hex, one a line:
make_audio.py [sbc frames, default 8] [adpcm blocks, default 10]."""
import audioop, math, os, struct, subprocess, sys, tempfile

here = os.path.dirname(os.path.abspath(__file__))
pcm = b"".join(struct.pack("<h", int(8000 * math.sin(2 * math.pi * 440 * n / 16000))) for n in range(16000))
open(os.path.join(here, "tone.pcm"), "wb").write(pcm)

with tempfile.TemporaryDirectory() as tmp:
    au = os.path.join(tmp, "tone.au")  # Sun audio: big-endian 16-bit linear PCM
    open(au, "wb").write(struct.pack(">4sIIIII", b".snd", 24, len(pcm), 3, 16000, 1) + audioop.byteswap(pcm, 2))
    sbc = subprocess.run(["sbcenc", "-s", "8", "-b", "12", "-B", "16", au], capture_output=True, check=True).stdout
frames = [sbc[i:i + 32] for i in range(0, 32 * int(sys.argv[1] if len(sys.argv) > 1 else 8), 32)]
print("sbc", *(f.hex().upper() for f in frames))

blocks, state = [], None
for b in range(int(sys.argv[2]) if len(sys.argv) > 2 else 10):
    chunk = pcm[b * 496:(b + 1) * 496]
    head = struct.pack("<hBB", *(state or (0, 0)), 0)
    code, state = audioop.lin2adpcm(chunk, 2, state)
    blocks.append(head + bytes(((c & 0x0F) << 4) | (c >> 4) for c in code))  # audioop packs high nibble first
print("adpcm", *(b.hex().upper() for b in blocks))
