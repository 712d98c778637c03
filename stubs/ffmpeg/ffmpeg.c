/*
 * A stand-in for the ffmpeg.exe beside the program, on machines without an NVIDIA card (no CUDA
 * decoder, no NVENC). Recording.cs records a crop view by decoding it with CUDA and encoding it
 * with NVENC; this does the card's part on the CPU and hands every argument on to Debian's ffmpeg
 * (FFMPEG, the path stubs/Makefile finds when it builds this):
 *   -hwaccel cuda, -hwaccel_output_format cuda, -c:v h264_cuvid|hevc_cuvid: dropped, so the input
 *     is decoded in software;
 *   -crop T x B x L x R (the decoder's margins, before -i): the same crop as the output filter
 *     -vf crop=iw-L-R:ih-T-B:L:T, rounded down to even sizes for 4:2:0, in front of the encoder;
 *   -c:v h264_nvenc: libx264 with -preset veryfast -tune zerolatency; after it -cq N becomes -crf N
 *     and NVENC's -preset pN, -rc vbr, -tune ull, -zerolatency 1 and -delay 0 are dropped, while
 *     -bf 0, -b:v, -maxrate, -bufsize and -rc-lookahead 0 pass to libx264 as they are.
 * Every other argument passes unchanged (copies, rotation, -progress pipe:1), and a USB recording
 * (-f dshow) is handed on as it is. execv keeps the process id, stdin (the "q" that stops a
 * recording), stdout and stderr.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#ifndef FFMPEG
#define FFMPEG "/usr/bin/ffmpeg"
#endif

static int is(const char *a, const char *b) { return strcmp(a, b) == 0; }

int main(int argc, char **argv)
{
    char *out[4 * argc + 1], crop[200] = "";
    int n = 0, usb = 0, nvenc = 0;
    unsigned t, b, l, r;
    for (int i = 1; i + 1 < argc; i++) usb |= is(argv[i], "-f") && is(argv[i + 1], "dshow");
    out[n++] = "ffmpeg";
    for (int i = 1; i < argc; i++)
    {
        const char *a = argv[i], *v = i + 1 < argc ? argv[i + 1] : "";
        if (usb) out[n++] = argv[i];
        else if ((is(a, "-hwaccel") || is(a, "-hwaccel_output_format")) && is(v, "cuda")) i++;
        else if (is(a, "-c:v") && strstr(v, "_cuvid")) i++;
        else if (is(a, "-crop") && sscanf(v, "%ux%ux%ux%u", &t, &b, &l, &r) == 4)
        {
            snprintf(crop, sizeof crop, "crop=trunc((iw-%u-%u)/2)*2:trunc((ih-%u-%u)/2)*2:%u:%u,format=yuv420p", l, r, t, b, l, t);
            i++;
        }
        else if (is(a, "-c:v") && is(v, "h264_nvenc"))
        {
            if (*crop) { out[n++] = "-vf"; out[n++] = crop; }
            char *x264[] = {"-c:v", "libx264", "-preset", "veryfast", "-tune", "zerolatency"};
            for (int k = 0; k < 6; k++) out[n++] = x264[k];
            nvenc = 1; i++;
        }
        else if (nvenc && is(a, "-cq")) out[n++] = "-crf";
        else if (nvenc && ((is(a, "-preset") && v[0] == 'p') || is(a, "-rc") || (is(a, "-tune") && is(v, "ull")) || is(a, "-zerolatency") || is(a, "-delay"))) i++;
        else out[n++] = argv[i];
    }
    out[n] = NULL;
    execv(FFMPEG, out);
    perror("ffmpeg.exe stand-in: starting " FFMPEG " failed");
    return 127;
}
