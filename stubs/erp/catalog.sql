-- Stand-in for the company catalogue Empresas.mdb (Access), as a SQLite file opened through the
-- Access ODBC stand-in in stubs/access-odbc. Usage: sqlite3 Empresas.mdb < catalog.sql
CREATE TABLE Empresas (
    ID INTEGER PRIMARY KEY,
    Empresa TEXT NOT NULL,
    NIF TEXT,
    BaseDadosCaminho TEXT,
    BaseDadosNome TEXT
);
