/*
 * A stand-in for Windows' d3dcompiler_47.dll on machines without Direct3D (Linux under Mono).
 * D3DCompile compiles nothing: it hands back a blob holding the shader text, whose COM-style method
 * table gives Release (slot 2), GetBufferPointer (slot 3) and GetBufferSize (slot 4). The SharpDX
 * stand-in ignores that bytecode and runs the program's one shader in C#.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)

struct blob;
struct blob_methods {
    int32_t (*query_interface)(struct blob *self, const void *id, void **result);
    uint32_t (*add_ref)(struct blob *self);
    uint32_t (*release)(struct blob *self);
    void *(*get_buffer_pointer)(struct blob *self);
    size_t (*get_buffer_size)(struct blob *self);
};
struct blob { const struct blob_methods *methods; uint32_t references; size_t size; unsigned char data[]; };

static int32_t query_interface(struct blob *self, const void *id, void **result)
{
    (void)self; (void)id;
    if (result) *result = NULL;
    return E_NOINTERFACE;
}
static uint32_t add_ref(struct blob *self) { return __atomic_add_fetch(&self->references, 1, __ATOMIC_SEQ_CST); }
static uint32_t release(struct blob *self)
{
    uint32_t left = __atomic_sub_fetch(&self->references, 1, __ATOMIC_SEQ_CST);
    if (!left) free(self);
    return left;
}
static void *get_buffer_pointer(struct blob *self) { return self->data; }
static size_t get_buffer_size(struct blob *self) { return self->size; }
static const struct blob_methods methods = {query_interface, add_ref, release, get_buffer_pointer, get_buffer_size};

int32_t D3DCompile(const void *source, size_t size, const char *name, const void *defines, void *include,
                   const char *entry, const char *target, uint32_t flags, uint32_t effect_flags,
                   struct blob **code, struct blob **errors)
{
    struct blob *result;
    (void)name; (void)defines; (void)include; (void)entry; (void)target; (void)flags; (void)effect_flags;
    if (errors) *errors = NULL;
    if (code) *code = NULL;
    if (!source || !code) return E_INVALIDARG;
    result = malloc(sizeof *result + size);
    if (!result) return E_OUTOFMEMORY;
    result->methods = &methods;
    result->references = 1;
    result->size = size;
    memcpy(result->data, source, size);
    *code = result;
    return 0;
}
