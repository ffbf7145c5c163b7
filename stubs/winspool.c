/*
 * Stand-in for the Windows print spooler (winspool.drv) on Linux: the seven functions that
 * RawPrinterHelper imports, with their Windows signatures, handing each job to CUPS as a raw job.
 * Built as libwinspool.drv.so, the name Mono looks for on LD_LIBRARY_PATH for "winspool.drv".
 * Strings are UTF-16 (2-byte units), BOOL is a 32-bit int. On failure a function returns FALSE
 * and leaves a Windows error code in errno, which Marshal.GetLastWin32Error reads under Mono.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_READY 21
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PRINTER_NAME 1801

typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct {
    const WCHAR *pDocName;
    const WCHAR *pOutputFile;
    const WCHAR *pDataType;
} DOCINFOW;

typedef struct {
    char name[256];
    int job;
} printer_t;

/* UTF-16 to UTF-8, surrogate pairs included; out always ends in NUL. */
static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    while (in && *in && n + 5 < size) {
        uint32_t c = *in++;
        if (c >= 0xD800 && c < 0xDC00 && *in >= 0xDC00 && *in < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*in++ - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    (void)defaults;
    *handle = NULL;
    printer_t *p = calloc(1, sizeof *p);
    if (!p)
        return fail(ENOMEM);
    to_utf8(name, p->name, sizeof p->name);
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, p->name, NULL);
    if (!dest) {
        free(p);
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    cupsFreeDests(1, dest);
    *handle = p;
    return 1;
}

BOOL ClosePrinter(void *handle)
{
    if (!handle)
        return fail(ERROR_INVALID_HANDLE);
    free(handle);
    return 1;
}

/* Creates the CUPS job and opens its one raw document; fails when the queue refuses jobs. */
int StartDocPrinterW(void *handle, int level, const DOCINFOW *info)
{
    (void)level;
    printer_t *p = handle;
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    char title[256];
    to_utf8(info ? info->pDocName : NULL, title, sizeof title);
    p->job = cupsCreateJob(CUPS_HTTP_DEFAULT, p->name, title, 0, NULL);
    if (p->job <= 0)
        return fail(cupsLastError() == IPP_STATUS_ERROR_NOT_FOUND ? ERROR_INVALID_PRINTER_NAME : ERROR_NOT_READY);
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, p->name, p->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, p->name, p->job, 0);
        p->job = 0;
        return fail(ERROR_NOT_READY);
    }
    return p->job;
}

BOOL StartPagePrinter(void *handle)
{
    return handle ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL EndPagePrinter(void *handle)
{
    return handle ? 1 : fail(ERROR_INVALID_HANDLE);
}

BOOL WritePrinter(void *handle, const void *bytes, uint32_t count, uint32_t *written)
{
    printer_t *p = handle;
    *written = 0;
    if (!p || p->job <= 0)
        return fail(ERROR_INVALID_HANDLE);
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE)
        return fail(ERROR_NOT_READY);
    *written = count;
    return 1;
}

/* Sends the end of the document; the job then goes to the printer. */
BOOL EndDocPrinter(void *handle)
{
    printer_t *p = handle;
    if (!p || p->job <= 0)
        return fail(ERROR_INVALID_HANDLE);
    ipp_status_t status = cupsFinishDocument(CUPS_HTTP_DEFAULT, p->name);
    p->job = 0;
    return status <= IPP_STATUS_OK_EVENTS_COMPLETE ? 1 : fail(ERROR_NOT_READY);
}
