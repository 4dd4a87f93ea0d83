/* Stand-in for the Windows print spooler (winspool.drv) and its printers, for running the
   program off Windows. It is not the real spooler: a printer is the folder of that name inside
   WINSPOOL_DIR (the current folder when unset), and its port is the file `port` in that folder.
   The files `attributes` and `status` there hold the printer's attributes and status as hex.
   Built as libwinspool.drv.so, the name .NET loads for DllImport("winspool.drv"). */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* .NET marshals strings as UTF-16 in 2-byte units, where wchar_t here has 4 bytes, and BOOL
   as a 4-byte int. The last error that .NET reads on Linux is errno. */
typedef uint16_t WCHAR;
typedef int BOOL;

enum { ErrorInsufficientBuffer = 122, LevelDocInfo1 = 1, LevelPrinterInfo5 = 5, LevelPrinterInfo6 = 6 };

typedef struct { WCHAR *docName, *outputFile, *datatype; } DocInfo1;
typedef struct
{
    WCHAR *printerName, *portName;
    uint32_t attributes, deviceNotSelectedTimeout, transmissionRetryTimeout;
} PrinterInfo5;
typedef struct { uint32_t status; } PrinterInfo6;

/* An open printer: its name in UTF-8, its folder, and its port while a document is open (-1
   otherwise). */
typedef struct { char *name, *folder; int port; } Printer;

static int lastJobId;

/* Returns a new copy of the text in the other encoding, ended by two zero bytes, which end a
   string in either encoding; *bytes counts them too. NULL, with errno set, on invalid text. */
static char *convert(const char *to, const char *from, const void *text, size_t textBytes, size_t *bytes)
{
    /* Neither direction more than doubles the bytes of a text. */
    size_t room = 2 * textBytes;
    char *copy = malloc(room + sizeof(WCHAR)), *in = (char *)text, *out = copy;
    iconv_t converter = iconv_open(to, from);
    size_t result = iconv(converter, &in, &textBytes, &out, &room);
    iconv_close(converter);
    if (result == (size_t)-1)
    {
        free(copy);
        return NULL;
    }
    memset(out, 0, sizeof(WCHAR));
    if (bytes) *bytes = out - copy + sizeof(WCHAR);
    return copy;
}

static char *toUtf8(const WCHAR *text)
{
    size_t units = 0;
    while (text[units]) units++;
    return convert("UTF-8", "UTF-16LE", text, units * sizeof(WCHAR), NULL);
}

static char *toUtf16(const char *text, size_t *bytes)
{
    return convert("UTF-16LE", "UTF-8", text, strlen(text), bytes);
}

static char *pathIn(const Printer *printer, const char *file, char path[PATH_MAX])
{
    snprintf(path, PATH_MAX, "%s/%s", printer->folder, file);
    return path;
}

/* A missing or unreadable file reads as 0: no attribute or status bit set. */
static uint32_t readHex(const Printer *printer, const char *file)
{
    char path[PATH_MAX];
    unsigned int value = 0;
    FILE *input = fopen(pathIn(printer, file, path), "r");
    if (input)
    {
        if (fscanf(input, "%x", &value) != 1) value = 0;
        fclose(input);
    }
    return value;
}

BOOL OpenPrinterW(const WCHAR *printerName, Printer **handle, void *defaults)
{
    const char *spoolDir = getenv("WINSPOOL_DIR");
    char folder[PATH_MAX];
    struct stat info;
    char *name = toUtf8(printerName);
    *handle = NULL;
    if (!name) return 0;
    snprintf(folder, sizeof folder, "%s/%s", spoolDir ? spoolDir : ".", name);
    int found = stat(folder, &info) == 0;
    if (found && !S_ISDIR(info.st_mode))
    {
        found = 0;
        errno = ENOTDIR;
    }
    if (!found)
    {
        free(name);
        return 0;
    }
    *handle = malloc(sizeof(Printer));
    **handle = (Printer){ name, strdup(folder), -1 };
    return 1;
}

BOOL ClosePrinter(Printer *printer)
{
    free(printer->name);
    free(printer->folder);
    free(printer);
    return 1;
}

/* Fails with ERROR_INSUFFICIENT_BUFFER and the size in *needed while the buffer is too small, as
   the caller's first call, which passes none, expects. */
BOOL GetPrinterW(Printer *printer, int level, char *buffer, int size, int *needed)
{
    if (level == LevelPrinterInfo6)
    {
        *needed = sizeof(PrinterInfo6);
        if (size < *needed)
        {
            errno = ErrorInsufficientBuffer;
            return 0;
        }
        ((PrinterInfo6 *)buffer)->status = readHex(printer, "status");
        return 1;
    }
    if (level != LevelPrinterInfo5)
    {
        errno = EINVAL;
        return 0;
    }
    /* The strings follow the struct in the same buffer, as the caller frees only the buffer. */
    char path[PATH_MAX];
    size_t nameBytes, portBytes;
    char *name = toUtf16(printer->name, &nameBytes);
    char *port = toUtf16(pathIn(printer, "port", path), &portBytes);
    *needed = sizeof(PrinterInfo5) + nameBytes + portBytes;
    BOOL fits = size >= *needed;
    if (fits)
    {
        PrinterInfo5 *info = (PrinterInfo5 *)buffer;
        info->printerName = memcpy(buffer + sizeof(PrinterInfo5), name, nameBytes);
        info->portName = memcpy(buffer + sizeof(PrinterInfo5) + nameBytes, port, portBytes);
        info->attributes = readHex(printer, "attributes");
        info->deviceNotSelectedTimeout = info->transmissionRetryTimeout = 0;
    }
    else
        errno = ErrorInsufficientBuffer;
    free(name);
    free(port);
    return fits;
}

int StartDocPrinterW(Printer *printer, int level, const DocInfo1 *docInfo)
{
    char path[PATH_MAX];
    char *datatype = level == LevelDocInfo1 && docInfo->datatype ? toUtf8(docInfo->datatype) : NULL;
    int raw = datatype && strcmp(datatype, "RAW") == 0;
    free(datatype);
    if (!raw)
    {
        errno = EINVAL;
        return 0;
    }
    printer->port = open(pathIn(printer, "port", path), O_WRONLY | O_APPEND | O_CREAT, 0644);
    return printer->port < 0 ? 0 : ++lastJobId;
}

/* Pages mean nothing to a RAW port; they are only refused outside a document. */
static BOOL documentOpen(const Printer *printer)
{
    if (printer->port < 0) errno = EBADF;
    return printer->port >= 0;
}

BOOL StartPagePrinter(Printer *printer) { return documentOpen(printer); }

BOOL EndPagePrinter(Printer *printer) { return documentOpen(printer); }

/* One write(2), so a short write is reported as it happened. */
BOOL WritePrinter(Printer *printer, const void *buffer, int count, int *written)
{
    ssize_t result = write(printer->port, buffer, count);
    *written = result < 0 ? 0 : (int)result;
    return result >= 0;
}

BOOL EndDocPrinter(Printer *printer)
{
    int result = close(printer->port);
    printer->port = -1;
    return result == 0;
}
