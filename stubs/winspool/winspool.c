/*
 * Stand-in for the Windows print spooler API (winspool.drv) under Mono: a spooler that accepts
 * every call. It is mapped in by the dllmap in iPrntRenderer.dll.config and is not used on Windows.
 * Windows types as seen from x86_64 Linux: handles are pointers, BOOL is int32, DWORD is uint32,
 * W strings are UTF-16 (uint16_t*), A strings are char*.
 */
#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define DEVMODEW_SIZE 220
#define IDOK 1

static int dummy_printer;

EXPORT int OpenPrinterA(const char *name, void **phPrinter, void *pDefault)
{
    (void)name;
    (void)pDefault;
    if (phPrinter != NULL)
        *phPrinter = &dummy_printer;
    return 1;
}

EXPORT int ClosePrinter(void *h)
{
    (void)h;
    return 1;
}

EXPORT int XcvDataW(void *h, const uint16_t *dataName, void *in, uint32_t cbIn, void *out,
                    uint32_t cbOut, uint32_t *pcbNeeded, uint32_t *pdwStatus)
{
    (void)h;
    (void)dataName;
    (void)in;
    (void)cbIn;
    (void)out;
    (void)cbOut;
    if (pcbNeeded != NULL)
        *pcbNeeded = 0;
    if (pdwStatus != NULL)
        *pdwStatus = 0; /* ERROR_SUCCESS */
    return 1;
}

EXPORT int SetDefaultPrinterW(const uint16_t *name)
{
    (void)name;
    return 1;
}

EXPORT int DocumentPropertiesW(void *hwnd, void *h, const uint16_t *deviceName, void *pOut,
                               void *pIn, uint32_t fMode)
{
    (void)hwnd;
    (void)h;
    (void)deviceName;
    if (fMode == 0)
        return DEVMODEW_SIZE;
    if (pOut != NULL)
    {
        if (pIn != NULL)
        {
            memmove(pOut, pIn, DEVMODEW_SIZE);
        }
        else
        {
            uint16_t specVersion = 0x0401;
            uint16_t size = DEVMODEW_SIZE;
            memset(pOut, 0, DEVMODEW_SIZE);
            memcpy((char *)pOut + 64, &specVersion, sizeof specVersion); /* dmSpecVersion */
            memcpy((char *)pOut + 68, &size, sizeof size);               /* dmSize */
        }
    }
    return IDOK;
}

EXPORT int SetPrinterW(void *h, uint32_t level, void *pPrinter, uint32_t command)
{
    (void)h;
    (void)level;
    (void)pPrinter;
    (void)command;
    return 1;
}

/* This spooler never prints, so no job change can be waited on: INVALID_HANDLE_VALUE. */
EXPORT void *FindFirstPrinterChangeNotification(void *h, uint32_t filter, uint32_t options,
                                                void *pOptions)
{
    (void)h;
    (void)filter;
    (void)options;
    (void)pOptions;
    return (void *)(intptr_t)-1;
}

EXPORT int FindNextPrinterChangeNotification(void *hChange, uint32_t *pdwChange, void *pOptions,
                                             void **ppInfo)
{
    (void)hChange;
    (void)pdwChange;
    (void)pOptions;
    (void)ppInfo;
    return 0;
}

EXPORT int FindClosePrinterChangeNotification(void *hChange)
{
    (void)hChange;
    return 1;
}
