#!/usr/bin/env bash
# Builds the Access ODBC stand-in (dbq_shim.c) and registers it in /etc/odbcinst.ini under both
# Access driver names. Idempotent; needs gcc, unixodbc and libsqliteodbc (see .ci/run).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=/usr/lib/$(gcc -print-multiarch)/odbc
lib=/usr/local/lib/libaccess-dbq-shim.so
gcc -shared -fPIC -O2 -o "$lib" "$here/dbq_shim.c" \
    -DSQLITE_ODBC_DRIVER="\"$dir/libsqlite3odbc.so\"" \
    -Wl,--no-as-needed "$dir/libsqlite3odbc.so" -Wl,-rpath,"$dir" -ldl
for name in 'Microsoft Access Driver (*.mdb)' 'Microsoft Access Driver (*.mdb, *.accdb)'; do
    if ! grep -qF "[$name]" /etc/odbcinst.ini 2>/dev/null; then
        sed "s|@NAME@|$name|; s|@LIB@|$lib|" "$here/odbcinst.ini" >> /etc/odbcinst.ini
    fi
done
