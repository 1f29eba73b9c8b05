/*
 * Reads the company catalogue that the ZenvitorEmpresas DSN in the registry points at, then each
 * company's fiscal units. The attribute turns off test parallelism for the whole assembly, because
 * these tests share that one registry value and the service tests share the process's PATH and
 * SC_STUB_STATE_DIR.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvitor.SyncAgent.Tray.Tests;

public sealed class CompanyCatalogServiceTests
{
    [Fact]
    public void ReadsCompaniesAndFiscalUnitsThroughTheAccessStandIn()
    {
        var folder = TrayFixture.NewFolder();
        var catalog = Path.Combine(folder, "Empresas.mdb");
        // Company 2 points at a database file that is never created, and company 3 has a blank
        // name.
        TrayFixture.CreateDatabase(catalog, "catalog.sql",
            $"INSERT INTO Empresas VALUES (1, 'Restaurante Sol', '500123456', '{folder}', 'erp1');" +
            $"INSERT INTO Empresas VALUES (2, 'Bar Lua', '500999888', '{folder}', 'falta.mdb');" +
            "INSERT INTO Empresas VALUES (3, ' ', '1', '', 'x.mdb');");
        TrayFixture.CreateDatabase(Path.Combine(folder, "erp1.mdb"), "erp.sql",
            "INSERT INTO UNIDADES (ID, NOME, NIF) VALUES (1, 'Sede', '500123456');" +
            "INSERT INTO UNIDADES (ID, NOME, NIF) VALUES (2, 'Filial', ' 500123456 ');" +
            "INSERT INTO UNIDADES (ID, NOME, NIF) VALUES (3, 'Sem NIF', ' ');");
        TrayFixture.UseCatalog(catalog);

        var snapshot = CompanyCatalogService.LoadCompanies();

        Assert.Equal(catalog, snapshot.CatalogPath);
        // The blank-named company is left out, and the rest come back sorted by name.
        Assert.Equal(new[] { "Bar Lua", "Restaurante Sol" }, snapshot.Companies.Select(company => company.Name));
        var sol = snapshot.Companies.Single(company => company.Id == 1);
        // The database path joins the company folder with its file name, adding .mdb when the name
        // has none.
        Assert.Equal(Path.Combine(folder, "erp1.mdb"), sol.DatabasePath);
        Assert.False(CompanyCatalogService.IsNetworkPath(sol.DatabasePath));
        var units = CompanyCatalogService.LoadFiscalUnits(sol);
        // Each company id is the NIF plus the unit id; the padded NIF comes back trimmed, and the
        // unit with a blank NIF yields no entry.
        Assert.Equal(new[] { "500123456-1", "500123456-2" }, units.Select(unit => unit.CompanyId));
        Assert.Throws<FileNotFoundException>(() => CompanyCatalogService.LoadFiscalUnits(snapshot.Companies.Single(company => company.Id == 2)));
    }

    [Fact]
    public void MissingCatalogueIsReportedToTheUser()
    {
        TrayFixture.UseCatalog(Path.Combine(TrayFixture.NewFolder(), "Empresas.mdb"));

        var error = Assert.Throws<FileNotFoundException>(() => CompanyCatalogService.LoadCompanies());
        // The message names the DSN, so the user knows which setting to correct.
        Assert.Contains("ZenvitorEmpresas", error.Message);
    }
}
