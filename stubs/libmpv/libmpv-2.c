/*
 * A stand-in for the Windows libmpv-2.dll on machines without Direct3D 11 (Linux under Mono). Every
 * call goes on to Debian's libmpv.so.2; this library defines only the four functions whose Windows
 * usage Debian's build or this machine lacks; the rest are found in libmpv.so.2 through its link
 * dependency:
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
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <mpv/client.h>
#include <mpv/render.h>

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

mpv_handle *mpv_create(void)
{
    static mpv_handle *(*next)(void);
    static int (*set)(mpv_handle *, const char *, const char *);
    mpv_handle *handle;
    if (!next) next = (mpv_handle * (*)(void)) real("mpv_create");
    if (!set) set = (int (*)(mpv_handle *, const char *, const char *))real("mpv_set_option_string");
    if (!next || !set) return NULL;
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
