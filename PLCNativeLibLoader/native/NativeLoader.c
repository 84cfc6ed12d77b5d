/*
 * NativeLoader: loads PLC control programs (shared libraries exporting initialize and execStep
 * over di, coil, ir, hr, genr) and calls their exports by the id that loadLibrary hands out.
 * Built into libNativeLoader.so, which NativeLibWrapper imports as "NativeLoader.dll".
 */
#include <dlfcn.h>
#include <stddef.h>
#include <stdint.h>

#define MAX_PROGRAMS 64

typedef void (*memory_function)(unsigned char*, unsigned char*, unsigned short*, unsigned short*, double*);
typedef void (*flags_function)(unsigned char*, unsigned char*, unsigned char*, unsigned char*, unsigned char*);

static void* programs[MAX_PROGRAMS + 1];

static int isLoaded(int32_t id)
{
    return id >= 1 && id <= MAX_PROGRAMS && NULL != programs[id];
}

static void* findExport(int32_t id, const char* name)
{
    if (!isLoaded(id))
        return NULL;
    return dlsym(programs[id], name);
}

static int32_t callMemoryFunction(int32_t id, const char* name, unsigned char* di, unsigned char* coil,
                                  unsigned short* ir, unsigned short* hr, double* genr)
{
    memory_function f = (memory_function)findExport(id, name);
    if (NULL == f)
        return 0;
    f(di, coil, ir, hr, genr);
    return 1;
}

static int32_t callFlagsFunction(int32_t id, const char* name, unsigned char* di, unsigned char* coil,
                                 unsigned char* ir, unsigned char* hr, unsigned char* genr)
{
    flags_function f = (flags_function)findExport(id, name);
    if (NULL == f)
        return 0;
    f(di, coil, ir, hr, genr);
    return 1;
}

int32_t loadLibrary(const char* name)
{
    int32_t id = 1;
    while (id <= MAX_PROGRAMS && NULL != programs[id])
        id++;
    if (id > MAX_PROGRAMS)
        return 0;
    programs[id] = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    return NULL == programs[id] ? 0 : id;
}

void cleanup(int32_t id)
{
    if (!isLoaded(id))
        return;
    dlclose(programs[id]);
    programs[id] = NULL;
}

int32_t initialize(int32_t id, unsigned char* di, unsigned char* coil, unsigned short* ir, unsigned short* hr, double* genr)
{
    return callMemoryFunction(id, "initialize", di, coil, ir, hr, genr);
}

int32_t execStep(int32_t id, unsigned char* di, unsigned char* coil, unsigned short* ir, unsigned short* hr, double* genr)
{
    return callMemoryFunction(id, "execStep", di, coil, ir, hr, genr);
}

int32_t getRequiredReadRegisters(int32_t id, unsigned char* di, unsigned char* coil, unsigned char* ir, unsigned char* hr, unsigned char* genr)
{
    return callFlagsFunction(id, "getRequiredReadRegisters", di, coil, ir, hr, genr);
}

int32_t getRequiredWriteRegisters(int32_t id, unsigned char* di, unsigned char* coil, unsigned char* ir, unsigned char* hr, unsigned char* genr)
{
    return callFlagsFunction(id, "getRequiredWriteRegisters", di, coil, ir, hr, genr);
}
