/*
 * A stand-in for the Windows libmpv-2.dll on machines without Direct3D 11 (Linux under Mono). Every
 * call goes on to Debian's libmpv.so.2; this library defines only the six functions whose Windows
 * usage Debian's build or this machine lacks (mpv_get_property_string and mpv_wait_event: see the
 * card's decoding below); the rest are found in libmpv.so.2 through its link dependency:
 *  - mpv_create also sets gpu-sw, so that a player given a window (vo gpu, wid = X11 window id)
 *    may use Mesa's software OpenGL, the only OpenGL on a machine without a GPU.
 *  - mpv_set_option_string accepts the Direct3D options without effect and renames
 *    hwdec-software-fallback to vd-lavc-software-fallback.
 *  - mpv_render_context_create turns render API "d3d11" into libmpv's software renderer ("sw")
 *    and drops parameter 21, the Direct3D device.
 *  - mpv_render_context_render turns parameter 22, the target texture, into the software
 *    renderer's SW_SIZE, SW_FORMAT "bgr0", SW_STRIDE and SW_POINTER, and makes alpha opaque after
 *    rendering.
 * Parameter 22 points to a slot holding Texture2D.NativePointer of the SharpDX stand-in, which
 * points to struct texture below.
 * With the SharpDX stand-in this library stands for the NVIDIA card, and also does the card's
 * decoding on the CPU: Debian's libmpv takes hwdec d3d11va but cannot load it, so it decodes in
 * software, and while it does so for H.264 or HEVC, hwdec-current reads d3d11va
 * (mpv_get_property_string and the property-change events of mpv_wait_event).
 * XSetErrorHandler: libmpv sets its own X error handler while it draws into a window, and NULL,
 * Xlib's default that ends the process on any X error, when that output ends, losing the handler
 * of Mono's Windows Forms. Mono loads libX11 first and globally, so libmpv's calls bind to libX11
 * itself: mpv_create points libmpv's relocation slots for it at set_error_handler below, where
 * NULL puts back the handler that was in place before libmpv's first one.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <mpv/client.h>
#include <mpv/render.h>
#include <sys/mman.h>
#include <unistd.h>

/* Header of a SharpDX stand-in texture: B8G8R8A8 rows, stride a multiple of 64 bytes. */
struct texture { uint32_t magic; int32_t width, height, stride; uint8_t *pixels; };
#define TEXTURE_MAGIC 0x54584453u /* "SDXT" */
#define PARAM_D3D11_DEVICE 21 /* Windows build only: ID3D11Device*, not needed here */
#define PARAM_D3D11_TEXTURE 22 /* Windows build only: the target texture */
#define MAX_PARAMETERS 32

/* The same function in libmpv.so.2, which this library's own definition hides from callers. */
static void *real(const char *name)
{
    void *library = dlopen("libmpv.so.2", RTLD_LAZY | RTLD_NOLOAD);
    void *function = library ? dlsym(library, name) : NULL;
    if (library) dlclose(library);
    return function;
}

typedef int (*x_error_handler)(void *display, void *event);
static x_error_handler (*x_set_error_handler)(x_error_handler);

static x_error_handler set_error_handler(x_error_handler handler)
{
    static x_error_handler before;
    static int saved;
    x_error_handler previous = x_set_error_handler(handler || !saved ? handler : before);
    if (!saved) { before = previous; saved = 1; }
    return previous;
}

/* For dl_iterate_phdr: in libmpv.so.2, every relocation slot that holds libX11's XSetErrorHandler
 * gets set_error_handler instead. */
static int redirect_error_handler(struct dl_phdr_info *info, size_t size, void *unused)
{
    ElfW(Dyn) *dynamic = NULL;
    ElfW(Rela) *table[2] = {NULL, NULL};
    size_t bytes[2] = {0, 0}, k;
    uintptr_t page = (uintptr_t)sysconf(_SC_PAGESIZE);
    int i;
    (void)size; (void)unused;
    if (!info->dlpi_name || !strstr(info->dlpi_name, "libmpv.so.2")) return 0;
    for (i = 0; i < info->dlpi_phnum; i++)
        if (info->dlpi_phdr[i].p_type == PT_DYNAMIC) dynamic = (ElfW(Dyn) *)(info->dlpi_addr + info->dlpi_phdr[i].p_vaddr);
    for (; dynamic && dynamic->d_tag != DT_NULL; dynamic++) {
        /* The loader may already have made these addresses absolute. */
        ElfW(Addr) at = dynamic->d_un.d_ptr < info->dlpi_addr ? info->dlpi_addr + dynamic->d_un.d_ptr : dynamic->d_un.d_ptr;
        if (dynamic->d_tag == DT_JMPREL) table[0] = (ElfW(Rela) *)at;
        else if (dynamic->d_tag == DT_RELA) table[1] = (ElfW(Rela) *)at;
        else if (dynamic->d_tag == DT_PLTRELSZ) bytes[0] = dynamic->d_un.d_val;
        else if (dynamic->d_tag == DT_RELASZ) bytes[1] = dynamic->d_un.d_val;
    }
    for (i = 0; i < 2; i++)
        for (k = 0; table[i] && k < bytes[i] / sizeof(ElfW(Rela)); k++) {
            void **slot = (void **)(info->dlpi_addr + table[i][k].r_offset);
            if (*slot != (void *)x_set_error_handler) continue;
            if (mprotect((void *)((uintptr_t)slot & ~(page - 1)), page, PROT_READ | PROT_WRITE) == 0) *slot = (void *)set_error_handler;
        }
    return 1;
}

mpv_handle *mpv_create(void)
{
    static mpv_handle *(*next)(void);
    static int (*set)(mpv_handle *, const char *, const char *);
    mpv_handle *handle;
    if (!next) next = (mpv_handle * (*)(void)) real("mpv_create");
    if (!set) set = (int (*)(mpv_handle *, const char *, const char *))real("mpv_set_option_string");
    if (!next || !set) return NULL;
    if (!x_set_error_handler) {
        x_set_error_handler = (x_error_handler(*)(x_error_handler))dlsym(RTLD_DEFAULT, "XSetErrorHandler");
        if (x_set_error_handler) dl_iterate_phdr(redirect_error_handler, NULL);
    }
    handle = next();
    if (handle) set(handle, "gpu-sw", "yes");
    return handle;
}

int mpv_set_option_string(mpv_handle *handle, const char *name, const char *value)
{
    static int (*next)(mpv_handle *, const char *, const char *);
    if (!next) next = (int (*)(mpv_handle *, const char *, const char *))real("mpv_set_option_string");
    if (!next) return MPV_ERROR_GENERIC;
    if (name && (!strcmp(name, "d3d11-warp") || !strcmp(name, "d3d11-adapter"))) return 0;
    if (name && value && (!strcmp(name, "gpu-api") || !strcmp(name, "gpu-context")) && !strcmp(value, "d3d11"))
        return 0;
    if (name && !strcmp(name, "hwdec-software-fallback")) name = "vd-lavc-software-fallback";
    return next(handle, name, value);
}

int mpv_render_context_create(mpv_render_context **context, mpv_handle *handle, mpv_render_param *parameters)
{
    static int (*next)(mpv_render_context **, mpv_handle *, mpv_render_param *);
    mpv_render_param copy[MAX_PARAMETERS];
    int count = 0;
    if (!next) next = (int (*)(mpv_render_context **, mpv_handle *, mpv_render_param *))real("mpv_render_context_create");
    if (!next) return MPV_ERROR_GENERIC;
    for (; parameters && parameters->type != MPV_RENDER_PARAM_INVALID; parameters++) {
        if (count == MAX_PARAMETERS - 1) return MPV_ERROR_INVALID_PARAMETER;
        if (parameters->type == PARAM_D3D11_DEVICE) continue;
        copy[count] = *parameters;
        if (copy[count].type == MPV_RENDER_PARAM_API_TYPE && copy[count].data && !strcmp(copy[count].data, "d3d11"))
            copy[count].data = MPV_RENDER_API_TYPE_SW;
        count++;
    }
    copy[count].type = MPV_RENDER_PARAM_INVALID;
    copy[count].data = NULL;
    return next(context, handle, copy);
}

int mpv_render_context_render(mpv_render_context *context, mpv_render_param *parameters)
{
    static int (*next)(mpv_render_context *, mpv_render_param *);
    mpv_render_param copy[MAX_PARAMETERS];
    struct texture *target = NULL;
    int count = 0, size[2], result, x, y;
    size_t stride;
    if (!next) next = (int (*)(mpv_render_context *, mpv_render_param *))real("mpv_render_context_render");
    if (!next) return MPV_ERROR_GENERIC;
    for (; parameters && parameters->type != MPV_RENDER_PARAM_INVALID; parameters++) {
        if (count == MAX_PARAMETERS - 5) return MPV_ERROR_INVALID_PARAMETER;
        if (parameters->type == PARAM_D3D11_DEVICE) continue;
        if (parameters->type == PARAM_D3D11_TEXTURE) {
            target = parameters->data ? *(struct texture **)parameters->data : NULL;
            if (!target || target->magic != TEXTURE_MAGIC || !target->pixels || target->width < 1 || target->height < 1)
                return MPV_ERROR_INVALID_PARAMETER;
            continue;
        }
        copy[count++] = *parameters;
    }
    if (target) {
        size[0] = target->width;
        size[1] = target->height;
        stride = (size_t)target->stride;
        copy[count++] = (mpv_render_param){MPV_RENDER_PARAM_SW_SIZE, size};
        copy[count++] = (mpv_render_param){MPV_RENDER_PARAM_SW_FORMAT, "bgr0"};
        copy[count++] = (mpv_render_param){MPV_RENDER_PARAM_SW_STRIDE, &stride};
        copy[count++] = (mpv_render_param){MPV_RENDER_PARAM_SW_POINTER, target->pixels};
    }
    copy[count] = (mpv_render_param){MPV_RENDER_PARAM_INVALID, NULL};
    result = next(context, copy);
    if (result >= 0 && target)
        for (y = 0; y < target->height; y++)
            for (x = 0; x < target->width; x++) target->pixels[(size_t)y * stride + (size_t)x * 4 + 3] = 0xFF;
    return result;
}

/* 1 when the program asked for the card's decoder (the option hwdec still reads d3d11va) and the
 * stream is H.264 or HEVC, the codecs the card decodes. */
static int card_decodes(mpv_handle *handle)
{
    static char *(*get)(mpv_handle *, const char *);
    char *hwdec, *codec;
    int result;
    if (!get) get = (char *(*)(mpv_handle *, const char *))real("mpv_get_property_string");
    if (!get) return 0;
    hwdec = get(handle, "hwdec");
    codec = get(handle, "video-format");
    result = hwdec && codec && !strcmp(hwdec, "d3d11va") && (!strcmp(codec, "h264") || !strcmp(codec, "hevc"));
    mpv_free(hwdec);
    mpv_free(codec);
    return result;
}

char *mpv_get_property_string(mpv_handle *handle, const char *name)
{
    static char *(*next)(mpv_handle *, const char *);
    char *value;
    if (!next) next = (char *(*)(mpv_handle *, const char *))real("mpv_get_property_string");
    if (!next) return NULL;
    value = next(handle, name);
    if (!value || !name || strcmp(name, "hwdec-current") || strcmp(value, "no") || !card_decodes(handle)) return value;
    mpv_free(value);
    return next(handle, "hwdec"); /* "d3d11va", allocated by libmpv, so mpv_free frees it */
}

mpv_event *mpv_wait_event(mpv_handle *handle, double timeout)
{
    static mpv_event *(*next)(mpv_handle *, double);
    static char *card = "d3d11va";
    mpv_event *event;
    mpv_event_property *property;
    if (!next) next = (mpv_event * (*)(mpv_handle *, double)) real("mpv_wait_event");
    if (!next) return NULL;
    event = next(handle, timeout);
    property = event && event->event_id == MPV_EVENT_PROPERTY_CHANGE ? event->data : NULL;
    /* The property struct is the handle's own until its next event, so its value may point here. */
    if (property && property->format == MPV_FORMAT_STRING && property->data && !strcmp(property->name, "hwdec-current")
        && !strcmp(*(char **)property->data, "no") && card_decodes(handle))
        property->data = &card;
    return event;
}

