/* Stand-in for the sound device's PlaySound (winmm.dll), built to libwinmm.so beside the exe.
 * Nothing is played: with SND_FILENAME it answers whether the named sound file can be opened. */
#include <stdint.h>
#include <stdio.h>

#define SND_FILENAME 0x00020000u

int PlaySound(const uint16_t *sound, void *module, unsigned flags)
{
    char path[4096];
    size_t n = 0;
    if (!sound || !(flags & SND_FILENAME)) return 0;
    /* The name arrives as UTF-16; paths here are ASCII or are refused. */
    for (; sound[n] && n < sizeof path - 1; n++) {
        if (sound[n] > 0x7f) return 0;
        path[n] = (char)sound[n];
    }
    path[n] = 0;
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    fclose(file);
    return 1;
}
