/*
 * Stand-in for what Windows itself answers (wintrust.dll), for non-Windows builds.
 * Built as wintrust.dll.so: .NET on Linux probes "<name>.so" for [DllImport("wintrust.dll")].
 *
 * There is no Authenticode trust store here, so nothing is trusted: every file answers
 * TRUST_E_NOSIGNATURE, and the install gate (Authenticode.IsOurs) refuses it.
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

EXPORT int32_t WinVerifyTrust(void *hwnd, const void *action, void *data)
{
    (void)hwnd; (void)action; (void)data;
    return TRUST_E_NOSIGNATURE;
}
