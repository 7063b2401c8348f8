/*
 * Stand-in for the Windows advapi32.dll, for running upl-support (017) off Windows under Mono.
 * Not part of the product: it holds only the entry points that upl-support's start, registry
 * monitor and stop reach, and does the plainest thing. Status reports succeed, the watched key
 * opens, and a change notification is armed but never fires (the policy values are still read
 * once at start through Mono's own registry). Built by build.sh into libadvapi32.so beside the exe.
 */
#include <stdint.h>

typedef int32_t LONG;
typedef int32_t BOOL;
typedef void *HANDLE;

struct service_status {
    int32_t service_type, current_state, controls_accepted, win32_exit_code,
        service_specific_exit_code, check_point, wait_hint;
};

BOOL SetServiceStatus(HANDLE service, struct service_status *status)
{
    (void)service; (void)status;
    return 1;
}

/* Any key opens; the handle is only handed back to the two calls below. */
LONG RegOpenKeyExW(HANDLE key, const uint16_t *sub_key, uint32_t options, uint32_t access, HANDLE *result)
{
    (void)sub_key; (void)options; (void)access;
    *result = key;
    return 0;
}

/* Arms nothing: the caller's event is never signalled, so no change is reported. */
LONG RegNotifyChangeKeyValue(HANDLE key, BOOL watch_subtree, uint32_t filter, HANDLE event, BOOL asynchronous)
{
    (void)key; (void)watch_subtree; (void)filter; (void)event; (void)asynchronous;
    return 0;
}

LONG RegCloseKey(HANDLE key)
{
    (void)key;
    return 0;
}
