/*
 * Stand-in for the Windows sysntfy.dll, for running ULayer (005) off Windows under Mono. Not part
 * of the product: it holds only the Winlogon notification calls ULayer's start and stop reach.
 * Registration succeeds and no logon or logoff is ever notified.
 */
#include <stdint.h>

static int registration;

int32_t SysNotifyRegisterCallbacks(const uint16_t *service_name, int32_t size_of_callbacks, void *callbacks, void *context,
                                   void **cookie)
{
    (void)service_name; (void)size_of_callbacks; (void)callbacks; (void)context;
    *cookie = &registration; /* only handed back below */
    return 0;
}

int32_t SysNotifyUnRegisterCallbacks(void *cookie)
{
    (void)cookie;
    return 0;
}
