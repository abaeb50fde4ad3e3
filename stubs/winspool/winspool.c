/*
 * Stand-in del spooler de Windows (winspool.drv) para correr PrintQUEUE en Linux bajo Mono.
 * No es el spooler: solo las siete funciones que usa RawPrinterHelper.
 *
 * Una impresora existe si hay una carpeta con su nombre dentro de $PRINTQUEUE_SPOOL_DIR.
 * Cada documento se escribe, byte por byte, en un archivo nuevo de esa carpeta llamado
 * "<número correlativo> <nombre del documento>". Una impresora desconocida hace fallar
 * OpenPrinterW con ERROR_INVALID_PRINTER_NAME (1801) como último error (Mono lee errno).
 *
 * Mono lo carga para DllImport("winspool.drv") como libwinspool.drv.so cuando su carpeta
 * está en LD_LIBRARY_PATH.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct
{
    const uint16_t *pDocName;
    const uint16_t *pOutputFile;
    const uint16_t *pDatatype;
} DOC_INFO_1;

typedef struct
{
    char dir[4096];
    FILE *doc;
} PRINTER;

/* UTF-16 (BMP) a UTF-8; '/' pasa a '_' para que el nombre no salga de la carpeta. */
static void to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++)
    {
        uint16_t c = *w == '/' ? '_' : *w;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *pPrinterName, void **phPrinter, void *pDefault)
{
    const char *root = getenv("PRINTQUEUE_SPOOL_DIR");
    char name[1024];
    struct stat st;
    PRINTER *printer = calloc(1, sizeof *printer);

    (void)pDefault;
    to_utf8(pPrinterName, name, sizeof name);
    snprintf(printer->dir, sizeof printer->dir, "%s/%s", root ? root : "", name);
    if (!root || !*name || stat(printer->dir, &st) != 0 || !S_ISDIR(st.st_mode))
    {
        free(printer);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *phPrinter = printer;
    return 1;
}

int StartDocPrinterW(PRINTER *printer, int level, const DOC_INFO_1 *pDocInfo)
{
    char doc[1024], path[8192];
    int number = -1, fd;        /* "." y ".." no cuentan: el primer documento es el 1 */
    DIR *dir = opendir(printer->dir);

    (void)level;
    if (!dir)
        return 0;
    while (readdir(dir))
        number++;
    closedir(dir);
    to_utf8(pDocInfo->pDocName, doc, sizeof doc);
    for (;; number++)
    {
        snprintf(path, sizeof path, "%s/%04d %s", printer->dir, number, doc);
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (fd >= 0)
            break;
        if (errno != EEXIST)
            return 0;
    }
    printer->doc = fdopen(fd, "wb");
    return number;
}

int StartPagePrinter(PRINTER *printer)
{
    return printer->doc != NULL;
}

int WritePrinter(PRINTER *printer, const void *pBuf, uint32_t cbBuf, uint32_t *pcWritten)
{
    *pcWritten = (uint32_t)fwrite(pBuf, 1, cbBuf, printer->doc);
    return *pcWritten == cbBuf;
}

int EndPagePrinter(PRINTER *printer)
{
    return fflush(printer->doc) == 0;
}

int EndDocPrinter(PRINTER *printer)
{
    int ok = fclose(printer->doc) == 0;
    printer->doc = NULL;
    return ok;
}

int ClosePrinter(PRINTER *printer)
{
    free(printer);
    return 1;
}
