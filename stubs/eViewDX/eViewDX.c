/* Stand-in for the native capture library eViewDX.dll (a Windows DXGI/GDI capture engine, not
 * available here). It exports the ordinals ScreenCaptureService imports (#1..#21, as symbols named
 * "#N"), draws a plain generated picture of a 1280x720 or 1024x768 "display", returns it as JPEG
 * full frames (libjpeg) or as EcoDX BGR24 deltas, and reports its errors through #15.
 * eviewdx_stub_set_failures() lets a caller make chosen methods fail, to exercise fallbacks. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <jpeglib.h>

#define EXPORT(n) __asm__("\"#" #n "\"") __attribute__((visibility("default")))

typedef void (*log_callback)(const char *);
static log_callback logger;
static int initialized, width = 1280, height = 720, frame_counter;
static unsigned char *frame_data, *eco_data;
static unsigned long frame_size, eco_size;
static char last_error[256];
static char failures[256];

static int failing(const char *name) { return strstr(failures, name) != NULL; }
static void say(const char *text) { if (logger) logger(text); }
static void set_error(const char *text) { snprintf(last_error, sizeof last_error, "%s", text); say(text); }

__attribute__((visibility("default"))) void eviewdx_stub_set_failures(const char *list)
{
    snprintf(failures, sizeof failures, "%s", list ? list : "");
}

/* A gradient with a 64-pixel grid and a bar that moves with every capture. */
static unsigned char *render_bgr(void)
{
    unsigned char *rgb = malloc((size_t)width * height * 3);
    int bar = (frame_counter * 16) % (width - 40);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            unsigned char *p = rgb + ((size_t)y * width + x) * 3;
            int grid = x % 64 == 0 || y % 64 == 0;
            int in_bar = y >= height - 12 && y < height - 4 && x >= bar && x < bar + 40;
            p[0] = grid || in_bar ? 230 : 60;
            p[1] = grid || in_bar ? 230 : (unsigned char)(60 + 120 * x / width);
            p[2] = grid || in_bar ? 230 : (unsigned char)(80 + 120 * y / height);
        }
    return rgb;
}

/* GDI, magnification and secure-desktop captures work without DX_Init; the DX paths need it. */
static int capture_jpeg(int quality, int needs_init)
{
    if (needs_init && !initialized) { set_error("DX not initialized"); return 0; }
    frame_counter++;
    unsigned char *rgb = render_bgr();
    struct jpeg_compress_struct c;
    struct jpeg_error_mgr e;
    c.err = jpeg_std_error(&e);
    jpeg_create_compress(&c);
    free(frame_data);
    frame_data = NULL;
    frame_size = 0;
    jpeg_mem_dest(&c, &frame_data, &frame_size);
    c.image_width = width;
    c.image_height = height;
    c.input_components = 3;
    c.in_color_space = JCS_RGB;
    jpeg_set_defaults(&c);
    jpeg_set_quality(&c, quality, TRUE);
    jpeg_start_compress(&c, TRUE);
    while (c.next_scanline < c.image_height) {
        JSAMPROW row = rgb + (size_t)c.next_scanline * width * 3;
        jpeg_write_scanlines(&c, &row, 1);
    }
    jpeg_finish_compress(&c);
    jpeg_destroy_compress(&c);
    free(rgb);
    if (failing("empty"))
        frame_size = 0;
    return 1;
}

static int capture_named(const char *name, int quality)
{
    if (failing(name)) {
        char text[96];
        snprintf(text, sizeof text, "%s capture failed (stand-in)", name);
        set_error(text);
        return 0;
    }
    return capture_jpeg(quality, strcmp(name, "dx") == 0 || strcmp(name, "jpeg") == 0);
}

int DX_Init(void) EXPORT(1);
int DX_Init(void)
{
    if (failing("init")) { set_error("No DXGI output available (stand-in)"); return 0; }
    initialized = 1;
    last_error[0] = 0;
    char text[96];
    snprintf(text, sizeof text, "DX_Init: %dx%d generated display", width, height);
    say(text);
    return 1;
}

void DX_Shutdown(void) EXPORT(2);
void DX_Shutdown(void) { initialized = 0; say("DX_Shutdown"); }

int DX_CaptureToMemory(void) EXPORT(4);
int DX_CaptureToMemory(void) { return capture_named("dx", 75); }

int DX_GetLastFrameSize(void) EXPORT(5);
int DX_GetLastFrameSize(void) { return (int)frame_size; }

static int copy_out(const unsigned char *source, unsigned long size, unsigned char *buffer, int buffer_size)
{
    if (!source || !buffer || buffer_size <= 0) return 0;
    int n = (int)(size < (unsigned long)buffer_size ? size : (unsigned long)buffer_size);
    memcpy(buffer, source, n);
    return n;
}

int DX_CopyLastFrameData(unsigned char *buffer, int buffer_size) EXPORT(6);
int DX_CopyLastFrameData(unsigned char *buffer, int buffer_size) { return copy_out(frame_data, frame_size, buffer, buffer_size); }

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* An EcoDX BGR24 packet (52-byte header, one 28-byte rectangle record) with the bar strip. */
int DX_CaptureEcoDxToMemory(void) EXPORT(7);
int DX_CaptureEcoDxToMemory(void)
{
    if (failing("eco") || !initialized) { set_error("EcoDX capture failed (stand-in)"); return 0; }
    frame_counter++;
    unsigned char *rgb = render_bgr();
    int top = height - 16, rows = 16, row_bytes = width * 3;
    eco_size = 52 + 28 + (unsigned long)row_bytes * rows;
    free(eco_data);
    eco_data = calloc(1, eco_size);
    put32(eco_data, 0x58444345u);
    eco_data[4] = 1; eco_data[6] = 2;
    put32(eco_data + 8, 52); put32(eco_data + 12, width); put32(eco_data + 16, height);
    put32(eco_data + 20, frame_counter); put32(eco_data + 32, 1); put32(eco_data + 36, 52);
    put32(eco_data + 40, 80); put32(eco_data + 44, eco_size);
    unsigned char *record = eco_data + 52;
    put32(record, 0); put32(record + 4, top); put32(record + 8, width); put32(record + 12, rows);
    put32(record + 16, 80); put32(record + 20, row_bytes * rows); put32(record + 24, row_bytes);
    memcpy(eco_data + 80, rgb + (size_t)top * row_bytes, (size_t)row_bytes * rows);
    free(rgb);
    return 1;
}

int DX_GetLastEcoDxSize(void) EXPORT(8);
int DX_GetLastEcoDxSize(void) { return (int)eco_size; }

int DX_CopyLastEcoDxData(unsigned char *buffer, int buffer_size) EXPORT(9);
int DX_CopyLastEcoDxData(unsigned char *buffer, int buffer_size) { return copy_out(eco_data, eco_size, buffer, buffer_size); }

int DX_CaptureToMemoryMagnification(void) EXPORT(13);
int DX_CaptureToMemoryMagnification(void) { return capture_named("mag", 75); }

int DX_CaptureToMemoryGdi(void) EXPORT(14);
int DX_CaptureToMemoryGdi(void) { return capture_named("gdi", 75); }

const char *DX_GetLastError(void) EXPORT(15);
const char *DX_GetLastError(void) { return last_error; }

int DX_IsSecureDesktop(void) EXPORT(16);
int DX_IsSecureDesktop(void) { return failing("securedesktop"); }

int DX_CaptureSecureDesktopToMemory(void) EXPORT(17);
int DX_CaptureSecureDesktopToMemory(void) { return capture_named("secure", 60); }

int DX_AttachToInputDesktop(void) EXPORT(18);
int DX_AttachToInputDesktop(void) { return 1; }

void DX_SetLogCallback(log_callback callback) EXPORT(19);
void DX_SetLogCallback(log_callback callback) { logger = callback; say("log bridge registered"); }

int DX_CaptureToMemoryJpeg(int quality) EXPORT(20);
int DX_CaptureToMemoryJpeg(int quality) { return capture_named("jpeg", quality); }

/* LPWStr arrives as UTF-16; names are "\\.\DISPLAY1" and "\\.\DISPLAY2". One-byte result. */
unsigned char DX_SelectOutputDevice(const uint16_t *name) EXPORT(21);
unsigned char DX_SelectOutputDevice(const uint16_t *name)
{
    char ascii[64] = {0};
    for (int i = 0; name && name[i] && i < 63; i++)
        ascii[i] = name[i] < 128 ? (char)name[i] : '?';
    if (strcmp(ascii, "\\\\.\\DISPLAY1") == 0) { width = 1280; height = 720; }
    else if (strcmp(ascii, "\\\\.\\DISPLAY2") == 0) { width = 1024; height = 768; }
    else {
        char text[128];
        snprintf(text, sizeof text, "Unknown output device: %s", ascii);
        set_error(text);
        return 0;
    }
    initialized = 0;
    say("output device selected");
    return 1;
}
