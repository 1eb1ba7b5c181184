/* Stand-in of the sound device for machines without one: the waveOut calls of winmm.dll that
   SpatialVoice makes. It accepts every block at once, marks it played and records what it got:
   how many sounds are playing (open and not paused). Built as
   libwinmm.so beside the programs that load LongboardSurf, so DllImport("winmm.dll") finds it
   under Mono. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t block_align, bits, extra; } wave_format;
typedef struct { int16_t *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } wave_header;
typedef struct { int paused; } wave_device;

static int sounds_playing;

int waveOutOpen(wave_device **device, unsigned id, const wave_format *format, uintptr_t callback, uintptr_t instance, unsigned flags)
{
    if (format->tag != 1 || format->bits != 16 || format->channels != 2) return 32; /* WAVERR_BADFORMAT */
    *device = calloc(1, sizeof(wave_device));
    sounds_playing++;
    return 0;
}

int waveOutPrepareHeader(wave_device *device, wave_header *header, unsigned size) { header->flags |= 2; return 0; }
int waveOutUnprepareHeader(wave_device *device, wave_header *header, unsigned size) { header->flags &= ~2u; return 0; }

int waveOutWrite(wave_device *device, wave_header *header, unsigned size)
{
    header->flags |= 1; /* WHDR_DONE */
    return 0;
}

int waveOutPause(wave_device *device) { if (!device->paused) sounds_playing--; device->paused = 1; return 0; }
int waveOutRestart(wave_device *device) { if (device->paused) sounds_playing++; device->paused = 0; return 0; }
int waveOutReset(wave_device *device) { return 0; }
int waveOutClose(wave_device *device) { if (!device->paused) sounds_playing--; free(device); return 0; }

/* What the stand-in device has received, for the host's checks. */
int standin_sounds_playing(void) { return sounds_playing; }
