-- Stand-in for a company's ERP database (Access .mdb), as a SQLite file opened through the Access
-- ODBC stand-in in stubs/access-odbc. Usage: sqlite3 erp.mdb < erp.sql
CREATE TABLE UNIDADES (
    ID INTEGER PRIMARY KEY,
    NOME TEXT,
    NIF TEXT
);
