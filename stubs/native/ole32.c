/*
 * Stand-in for the Windows ole32.dll, for running ULayer (005) off Windows under Mono, whose COM
 * activation (Activator.CreateInstance of a COM class, as the VDS service loader is made) calls
 * CoCreateInstance from ole32. Not part of the product. No COM server runs here, but Mono 6.8
 * aborts the process when an activation through Activator.CreateInstance fails, so every class
 * activates as one bare object with no interface beyond IUnknown: the caller's cast to the
 * interface it wants then fails (InvalidCastException), which it handles as a missing server.
 * Mono looks for this library on the library path (LD_LIBRARY_PATH), as the call is its own.
 */
#include <stdint.h>
#include <string.h>

#define S_OK 0
#define E_NOINTERFACE ((int32_t)0x80004002)

typedef struct unknown unknown;

struct unknown_vtbl {
    int32_t (*QueryInterface)(unknown *self, const uint8_t *iid, void **result);
    uint32_t (*AddRef)(unknown *self);
    uint32_t (*Release)(unknown *self);
};

struct unknown {
    const struct unknown_vtbl *vtbl;
};

/* {00000000-0000-0000-C000-000000000046} as it lies in memory */
static const uint8_t iid_unknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static int32_t query_interface(unknown *self, const uint8_t *iid, void **result)
{
    *result = memcmp(iid, iid_unknown, sizeof iid_unknown) == 0 ? self : 0;
    return *result ? S_OK : E_NOINTERFACE;
}

/* The one object is never freed, so its count stays at 1. */
static uint32_t add_ref(unknown *self)
{
    (void)self;
    return 1;
}

static const struct unknown_vtbl vtbl = { query_interface, add_ref, add_ref };

static unknown bare_object = { &vtbl };

int32_t CoCreateInstance(const void *clsid, void *outer, uint32_t context, const void *iid, void **result)
{
    (void)clsid; (void)outer; (void)context;
    return query_interface(&bare_object, iid, result);
}
