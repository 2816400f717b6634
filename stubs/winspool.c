/*
 * Stand-in for Windows' winspool.drv, built as libwinspool.drv.so (the name Mono looks for).
 * It holds only the seven functions that Impresion.cs declares and hands each document to CUPS
 * as a raw job on the named queue; a printer handle is the queue's name. Strings arrive as UTF-16; a failure sets errno, which Mono
 * returns from Marshal.GetLastWin32Error.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct
{
  const uint16_t *pDocName;
  const uint16_t *pOutputFile;
  const uint16_t *pDataType;
} DOCINFO;

/* UTF-16 to a new UTF-8 string. */
static char *utf8(const uint16_t *s)
{
  size_t n = 0;
  while (s && s[n]) n++;
  char *r = malloc(n * 3 + 1), *p = r;
  for (size_t i = 0; i < n; i++)
  {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
      c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    if (c < 0x80) *p++ = c;
    else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
  }
  *p = 0;
  return r;
}

int OpenPrinter(const uint16_t *nombre, char **h, void *pd)
{
  char *cola = utf8(nombre);
  cups_dest_t *destino = cupsGetNamedDest(CUPS_HTTP_DEFAULT, cola, NULL);
  if (!destino)
  {
    free(cola);
    errno = 1801; /* ERROR_INVALID_PRINTER_NAME */
    return 0;
  }
  cupsFreeDests(1, destino);
  *h = cola;
  return 1;
}

int ClosePrinter(char *cola)
{
  free(cola);
  return 1;
}

int StartDocPrinter(char *cola, int nivel, const DOCINFO *di)
{
  char *documento = utf8(di->pDocName);
  int trabajo = cupsCreateJob(CUPS_HTTP_DEFAULT, cola, documento, 0, NULL);
  if (trabajo > 0 &&
      cupsStartDocument(CUPS_HTTP_DEFAULT, cola, trabajo, documento, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    trabajo = 0;
  free(documento);
  if (trabajo == 0) errno = cupsLastError();
  return trabajo;
}

int StartPagePrinter(char *cola) { return 1; }

int EndPagePrinter(char *cola) { return 1; }

int WritePrinter(char *cola, const void *datos, int largo, int *escritos)
{
  *escritos = 0;
  if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, datos, largo) != HTTP_STATUS_CONTINUE)
  {
    errno = cupsLastError();
    return 0;
  }
  *escritos = largo;
  return 1;
}

int EndDocPrinter(char *cola)
{
  return cupsFinishDocument(CUPS_HTTP_DEFAULT, cola) == IPP_STATUS_OK;
}
