/*
 * Stand-in for the Microsoft Access ODBC driver on Linux: the Access files are SQLite files here.
 * Only SQLDriverConnect is defined; it rewrites the Access "Dbq=" key to the SQLite driver's
 * "Database=", adds NoCreat=1 (Access does not create a missing file either) and forwards. Every
 * other ODBC call resolves to the SQLite driver this library is linked against. ODBC types are
 * declared by hand so unixodbc-dev is not needed.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef short SQLSMALLINT;
typedef unsigned short SQLUSMALLINT;
typedef SQLSMALLINT SQLRETURN;
typedef unsigned char SQLCHAR;
typedef void *SQLHDBC;
typedef void *SQLHWND;

#define SQL_NTS (-3)
#define SQL_ERROR (-1)

typedef SQLRETURN (*driver_connect_fn)(SQLHDBC, SQLHWND, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);

SQLRETURN SQLDriverConnect(SQLHDBC hdbc, SQLHWND hwnd, SQLCHAR *in, SQLSMALLINT in_len, SQLCHAR *out,
                           SQLSMALLINT out_max, SQLSMALLINT *out_len, SQLUSMALLINT completion)
{
    static driver_connect_fn forward;
    if (!forward) {
        void *driver = dlopen(SQLITE_ODBC_DRIVER, RTLD_NOW);
        forward = driver ? (driver_connect_fn)dlsym(driver, "SQLDriverConnect") : NULL;
        if (!forward)
            return SQL_ERROR;
    }

    size_t length = in == NULL ? 0 : in_len == SQL_NTS ? strlen((const char *)in) : (size_t)in_len;
    /* "Database=" is five characters longer than "Dbq=", so room for a few rewrites is kept. */
    char *text = malloc(length * 3 + 64);
    size_t written = 0;
    for (size_t i = 0; i < length; i++) {
        int at_key = i == 0 || in[i - 1] == ';';
        if (at_key && i + 4 <= length && strncasecmp((const char *)in + i, "dbq=", 4) == 0) {
            memcpy(text + written, "Database=", 9);
            written += 9;
            i += 3;
            continue;
        }
        text[written++] = (char)in[i];
    }
    if (written > 0 && text[written - 1] != ';')
        text[written++] = ';';
    memcpy(text + written, "NoCreat=1;", 11);

    SQLRETURN result = forward(hdbc, hwnd, (SQLCHAR *)text, SQL_NTS, out, out_max, out_len, completion);
    free(text);
    return result;
}
