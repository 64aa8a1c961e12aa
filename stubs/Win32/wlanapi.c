/*
 * Stand-in for what Windows itself answers (wlanapi.dll), for non-Windows builds.
 * Built as wlanapi.dll.so: .NET on Linux probes "<name>.so" for [DllImport("wlanapi.dll")].
 *
 * Answers like a Windows machine without the WLAN AutoConfig service: WlanOpenHandle fails
 * with ERROR_SERVICE_NOT_ACTIVE, so callers see no wireless adapter.
 */
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_SERVICE_NOT_ACTIVE 1062

EXPORT uint32_t WlanOpenHandle(uint32_t client_version, void *reserved,
                               uint32_t *negotiated_version, void **client_handle)
{
    (void)client_version; (void)reserved;
    if (negotiated_version) *negotiated_version = 0;
    if (client_handle) *client_handle = NULL;
    return ERROR_SERVICE_NOT_ACTIVE;
}

/* No handle is ever handed out, so there is nothing to close or free. Returning 0
   (ERROR_SUCCESS) keeps callers that declare a return value happy. */
EXPORT uint32_t WlanCloseHandle(void *client_handle, void *reserved)
{
    (void)client_handle; (void)reserved;
    return 0;
}

EXPORT uint32_t WlanFreeMemory(void *memory)
{
    (void)memory;
    return 0;
}
