/* Stand-in of the sound device for machines without one: the waveOut calls of winmm.dll that
   SpatialVoice makes. It accepts every block at once, marks it played and records what it got:
   the frames written and the loudest sample per channel. Built as libwinmm.so beside the
   programs that load LongboardSurf, so DllImport("winmm.dll") finds it under Mono. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t block_align, bits, extra; } wave_format;
typedef struct { int16_t *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } wave_header;
typedef struct { int open, paused; } wave_device;

static long frames_written;
static int peak_left, peak_right, devices_open;

int waveOutOpen(wave_device **device, unsigned id, const wave_format *format, uintptr_t callback, uintptr_t instance, unsigned flags)
{
    if (format->tag != 1 || format->bits != 16 || format->channels != 2) return 32; /* WAVERR_BADFORMAT */
    *device = calloc(1, sizeof(wave_device));
    (*device)->open = 1;
    devices_open++;
    return 0;
}

int waveOutPrepareHeader(wave_device *device, wave_header *header, unsigned size) { header->flags |= 2; return 0; }
int waveOutUnprepareHeader(wave_device *device, wave_header *header, unsigned size) { header->flags &= ~2u; return 0; }

int waveOutWrite(wave_device *device, wave_header *header, unsigned size)
{
    for (uint32_t i = 0; i + 1 < header->length / 2; i += 2)
    {
        int l = abs(header->data[i]), r = abs(header->data[i + 1]);
        if (l > peak_left) peak_left = l;
        if (r > peak_right) peak_right = r;
    }
    frames_written += header->length / 4;
    header->flags |= 1; /* WHDR_DONE */
    return 0;
}

int waveOutPause(wave_device *device) { device->paused = 1; return 0; }
int waveOutRestart(wave_device *device) { device->paused = 0; return 0; }
int waveOutReset(wave_device *device) { return 0; }
int waveOutClose(wave_device *device) { free(device); devices_open--; return 0; }

/* What the stand-in device has received, for the host's checks. */
long standin_frames_written(void) { return frames_written; }
int standin_peak(int channel) { return channel == 0 ? peak_left : peak_right; }
int standin_devices_open(void) { return devices_open; }
