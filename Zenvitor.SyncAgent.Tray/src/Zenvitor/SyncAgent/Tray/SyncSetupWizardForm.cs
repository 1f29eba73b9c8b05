/*
 * A five-page Windows Forms wizard that builds a sync configuration for one company in a catalog
 * and hands it to SyncSetupService.Apply. All pages are panels at the same position, and
 * ChangeStep shows exactly one of them. Next checks the current page before moving forward: the
 * company's database file, then a fiscal unit, then the module choices, then the service account,
 * and on the last page it applies. The catalog loads when the form is first shown. Fiscal units
 * load when leaving page 1, and the service account is preset from the database location when
 * leaving page 3. The wizard's choices live in the controls themselves, which Apply copies into a
 * SyncSetupPlan.
 */
using System.Data;

namespace Zenvitor.SyncAgent.Tray;

internal sealed class SyncSetupWizardForm : Form
{
    private readonly string _installDirectory;
    /// <summary>
    /// When this matches a catalog entry's Id, that entry is preselected after each catalog load;
    /// otherwise the first entry is selected.
    /// </summary>
    private readonly int? _initialCompanyId;
    /// <summary>
    /// Holds the last successful catalog load; only LoadCatalog assigns it.
    /// </summary>
    private CompanyCatalogSnapshot _catalog;
    /// <summary>
    /// Zero-based index of the visible page, 0 to 4; it changes only through ChangeStep, which
    /// clamps it.
    /// </summary>
    private int _step;
    /// <summary>
    /// One panel per page. Its length sets the clamp range, the visibility loop and which page
    /// shows Aplicar, so the title and description arrays in ChangeStep must have the same number
    /// of entries.
    /// </summary>
    private readonly Panel[] _steps = new Panel[5];
    private readonly Label _stepTitle = new();
    private readonly Label _stepDescription = new();
    private readonly Label _status = new();
    private readonly Button _back = new();
    private readonly Button _next = new();
    private readonly Button _cancel = new();
    private readonly ComboBox _companies = new();
    private readonly ComboBox _units = new();
    private readonly TextBox _companyId = new();
    private readonly Label _catalogPath = new();
    private readonly Label _databasePath = new();
    private readonly Label _unitHint = new();
    /// <summary>
    /// The initial ticks here are the wizard's defaults: every flow and module starts on except
    /// Hotel.
    /// </summary>
    private readonly CheckBox _erpToWeb = Check("ERP local → WEB", true);
    private readonly CheckBox _webToErp = Check("WEB → ERP local", true);
    private readonly CheckBox _masterData = Check("Dados principais, produtos e modificadores", true);
    private readonly CheckBox _kitchen = Check("Pedidos e KDS", true);
    private readonly CheckBox _reservations = Check("Reservas", true);
    private readonly CheckBox _images = Check("Imagens de produtos", true);
    private readonly CheckBox _hotel = Check("Hotel", false);
    private readonly RadioButton _safeMode = new();
    private readonly RadioButton _liveMode = new();
    private readonly TextBox _imageDirectory = new();
    private readonly CheckBox _configureService = Check("Instalar ou actualizar o serviço desta empresa", true);
    private readonly CheckBox _startService = Check("Iniciar o serviço depois de aplicar", true);
    private readonly RadioButton _localSystemAccount = new();
    private readonly RadioButton _windowsAccount = new();
    private readonly TextBox _serviceAccount = new();
    /// <summary>
    /// The form never stores this value; Apply passes it in the plan and then clears the box after
    /// every attempt.
    /// </summary>
    private readonly TextBox _servicePassword = new();
    private readonly Label _networkServiceHint = new();
    /// <summary>
    /// Read-only summary, rebuilt from the current control values each time page 4 is left forward.
    /// </summary>
    private readonly TextBox _review = new();

    public SyncSetupWizardForm(string installDirectory, int? initialCompanyId = null)
    {
        _installDirectory = installDirectory;
        _initialCompanyId = initialCompanyId;
        Text = "Assistente de configuração — Zenvitor ERP WEB Sync";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(820, 610);
        Font = new Font("Segoe UI", 9.5F);
        BackColor = Color.FromArgb(15, 18, 23);
        ForeColor = Color.White;
        BuildLayout();
        // The catalog load runs after the form is first displayed, so its status text and any
        // error box appear over a visible wizard.
        Shown += (_, _) => LoadCatalog();
    }

    private void BuildLayout()
    {
        Label eyebrow = new()
        {
            Text = "ZENVITOR  •  SINCRONIZADOR",
            Left = 30,
            Top = 20,
            Width = 500,
            Height = 24,
            Font = new Font("Segoe UI Semibold", 10F),
            ForeColor = Color.FromArgb(220, 48, 105)
        };
        _stepTitle.Left = 30;
        _stepTitle.Top = 53;
        _stepTitle.Width = 750;
        _stepTitle.Height = 36;
        _stepTitle.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        _stepDescription.Left = 32;
        _stepDescription.Top = 92;
        _stepDescription.Width = 748;
        _stepDescription.Height = 42;
        _stepDescription.ForeColor = Color.FromArgb(180, 190, 204);

        // All five panels share the same bounds and start hidden, so only the one ChangeStep marks
        // visible can be seen.
        for (int index = 0; index < _steps.Length; index++)
        {
            _steps[index] = new Panel { Left = 30, Top = 140, Width = 750, Height = 365, BackColor = Color.FromArgb(20, 25, 32), Visible = false };
            Controls.Add(_steps[index]);
        }

        // The array index of each panel is its page number, and the titles in ChangeStep follow
        // this order, so the review panel must stay at index 4 even though its builder is declared
        // earlier.
        BuildCompanyStep(_steps[0]);
        BuildTenantStep(_steps[1]);
        BuildModulesStep(_steps[2]);
        BuildServiceStep(_steps[3]);
        BuildReviewStep(_steps[4]);

        _status.Left = 32;
        _status.Top = 516;
        _status.Width = 500;
        _status.Height = 44;
        _status.ForeColor = Color.FromArgb(170, 180, 192);
        _back.SetBounds(540, 550, 78, 36);
        _back.Text = "Voltar";
        StyleButton(_back, Color.FromArgb(42, 50, 62));
        // Back passes one less than the current page and relies on ChangeStep's clamp at 0; it
        // skips validation and keeps later choices as they are.
        _back.Click += (_, _) => ChangeStep(_step - 1);
        _next.SetBounds(626, 550, 78, 36);
        _next.Text = "Seguinte";
        StyleButton(_next, Color.FromArgb(183, 28, 80));
        _next.Click += (_, _) => Next();
        _cancel.SetBounds(712, 550, 78, 36);
        _cancel.Text = "Cancelar";
        StyleButton(_cancel, Color.FromArgb(42, 50, 62));
        _cancel.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { eyebrow, _stepTitle, _stepDescription, _status, _back, _next, _cancel });
        // Starting at page 0 sets the first title and disables Back.
        ChangeStep(0);
    }

    private void BuildCompanyStep(Panel page)
    {
        AddLabel(page, "Empresa registada no catálogo", 24, 24, 300);
        _companies.DropDownStyle = ComboBoxStyle.DropDownList;
        _companies.SetBounds(24, 54, 690, 34);
        // Changing the company only refreshes the path display. Its units load when Next leaves
        // this page.
        _companies.SelectedIndexChanged += (_, _) => UpdateCompanyDetails();
        Button reload = new() { Text = "Recarregar catálogo" };
        reload.SetBounds(24, 104, 150, 34);
        StyleButton(reload, Color.FromArgb(42, 50, 62));
        // Reloading replaces the list and selects the initial or first company again.
        reload.Click += (_, _) => LoadCatalog();
        AddLabel(page, "Catálogo", 24, 160, 120);
        _catalogPath.SetBounds(24, 187, 690, 42);
        _catalogPath.ForeColor = Color.FromArgb(170, 180, 192);
        AddLabel(page, "Base ERP encontrada", 24, 238, 220);
        _databasePath.SetBounds(24, 265, 690, 55);
        _databasePath.ForeColor = Color.FromArgb(205, 214, 226);
        page.Controls.AddRange(new Control[] { _companies, reload, _catalogPath, _databasePath });
    }

    private void BuildTenantStep(Panel page)
    {
        AddLabel(page, "Unidade fiscal / sede / filial", 24, 24, 320);
        _units.DropDownStyle = ComboBoxStyle.DropDownList;
        _units.SetBounds(24, 54, 690, 34);
        // Copies the selected unit's CompanyId into the read-only box, which is the value Apply
        // later sends as CompanyId.
        _units.SelectedIndexChanged += (_, _) => UpdateTenant();
        _unitHint.SetBounds(24, 104, 690, 56);
        _unitHint.ForeColor = Color.FromArgb(170, 180, 192);
        AddLabel(page, "CompanyId remoto calculado", 24, 180, 280);
        _companyId.SetBounds(24, 210, 420, 32);
        _companyId.ReadOnly = true;
        _companyId.BackColor = Color.FromArgb(29, 35, 44);
        _companyId.ForeColor = Color.White;
        // This label only shows the rule; the value itself comes from FiscalUnitEntry.CompanyId.
        AddLabel(page, "Regra: UNIDADES.NIF + '-' + UNIDADES.ID", 24, 252, 500).ForeColor = Color.FromArgb(220, 48, 105);
        Control note = AddLabel(page, "O assistente nunca reutiliza o tenant de outra empresa e não aceita um NIF sem o identificador da unidade.", 24, 292, 690);
        note.Height = 45;
        note.ForeColor = Color.FromArgb(220, 198, 125);
        page.Controls.AddRange(new Control[] { _units, _unitHint, _companyId });
    }

    private void BuildModulesStep(Panel page)
    {
        AddLabel(page, "Fluxos e módulos", 24, 20, 240);
        Place(_erpToWeb, 24, 52, 310);
        Place(_webToErp, 380, 52, 310);
        Place(_masterData, 24, 84, 310);
        Place(_kitchen, 380, 84, 310);
        Place(_reservations, 24, 116, 310);
        Place(_images, 380, 116, 310);
        Place(_hotel, 24, 148, 310);
        AddLabel(page, "Primeiro arranque", 24, 190, 240);
        // Both radio buttons sit in the same panel, so they form one group with exactly one
        // checked; the plan's DryRun is true when this one is checked.
        _safeMode.Text = "Teste seguro (dry-run, sem escrita)";
        _safeMode.Checked = true;
        _safeMode.SetBounds(24, 220, 310, 28);
        _liveMode.Text = "Produção (permite escrita real)";
        _liveMode.SetBounds(380, 220, 310, 28);
        AddLabel(page, "Pasta de imagens", 24, 262, 180);
        _imageDirectory.SetBounds(190, 258, 420, 32);
        // The default image folder is a sibling of the install folder; for example C:\Zenvitor\Sync
        // gives C:\Zenvitor\IMG. For a root folder, GetParent returns null and the folder goes under
        // the install folder itself.
        _imageDirectory.Text = Path.Combine(Directory.GetParent(_installDirectory)?.FullName ?? _installDirectory, "IMG");
        Button browse = new() { Text = "Pasta" };
        browse.SetBounds(620, 256, 75, 34);
        StyleButton(browse, Color.FromArgb(42, 50, 62));
        browse.Click += (_, _) => BrowseImages();
        page.Controls.AddRange(new Control[] { _erpToWeb, _webToErp, _masterData, _kitchen, _reservations, _images, _hotel, _safeMode, _liveMode, _imageDirectory, browse });
    }

    private void BuildReviewStep(Panel page)
    {
        _review.SetBounds(24, 20, 690, 320);
        _review.Multiline = true;
        _review.ReadOnly = true;
        _review.ScrollBars = ScrollBars.Vertical;
        _review.BackColor = Color.FromArgb(15, 18, 23);
        _review.ForeColor = Color.FromArgb(220, 226, 235);
        _review.BorderStyle = BorderStyle.FixedSingle;
        page.Controls.Add(_review);
    }

    private void BuildServiceStep(Panel page)
    {
        Place(_configureService, 24, 22, 350);
        Place(_startService, 390, 22, 310);
        // Each of these toggles runs UpdateServiceControls again, so the start option, account
        // choice and credential boxes follow the current state.
        _configureService.CheckedChanged += (_, _) => UpdateServiceControls();
        AddLabel(page, "Conta de execução do serviço", 24, 68, 300);
        _localSystemAccount.Text = "Sistema Local — apenas base neste computador";
        _localSystemAccount.Checked = true;
        _localSystemAccount.SetBounds(24, 100, 440, 28);
        _windowsAccount.Text = "Conta Windows com acesso à partilha de rede";
        _windowsAccount.SetBounds(24, 134, 440, 28);
        _localSystemAccount.CheckedChanged += (_, _) => UpdateServiceControls();
        _windowsAccount.CheckedChanged += (_, _) => UpdateServiceControls();
        AddLabel(page, "Conta", 48, 178, 100);
        _serviceAccount.SetBounds(150, 174, 440, 30);
        // Prefills the account with the current Windows user's name, in the form WindowsIdentity
        // reports it.
        _serviceAccount.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        AddLabel(page, "Palavra-passe", 48, 218, 100);
        _servicePassword.SetBounds(150, 214, 440, 30);
        _servicePassword.UseSystemPasswordChar = true;
        _networkServiceHint.SetBounds(24, 260, 690, 76);
        _networkServiceHint.ForeColor = Color.FromArgb(220, 198, 125);
        AddLabel(page, SyncSetupService.IsAdministrator
            ? "Execução elevada: o serviço pode ser configurado."
            : "Sem elevação: desmarque o serviço ou reabra como Administrador.", 24, 338, 690)
            .ForeColor = SyncSetupService.IsAdministrator ? Color.FromArgb(124, 205, 146) : Color.FromArgb(232, 178, 92);
        // Without elevation the service option starts unticked, and UpdateServiceControls below
        // then disables the account and start controls.
        if (!SyncSetupService.IsAdministrator)
        {
            _configureService.Checked = false;
        }

        page.Controls.AddRange(new Control[] { _configureService, _startService, _localSystemAccount, _windowsAccount, _serviceAccount, _servicePassword, _networkServiceHint });
        // Applies the enabled rules once for the initial tick states.
        UpdateServiceControls();
    }

    private void LoadCatalog()
    {
        try
        {
            SetStatus("A ler o catálogo ZenvitorEmpresas...", false);
            // The catalog is read before the list is cleared, so a failing reload leaves the
            // previous list and selection in place.
            _catalog = CompanyCatalogService.LoadCompanies();
            _companies.Items.Clear();
            foreach (CompanyCatalogEntry company in _catalog.Companies)
            {
                _companies.Items.Add(company);
            }

            _catalogPath.Text = _catalog.CatalogPath;
            // Selects the entry whose Id equals the constructor's id. Otherwise the first entry is
            // selected, and an empty catalog leaves nothing selected.
            CompanyCatalogEntry? selected = _catalog.Companies.FirstOrDefault(company => company.Id == _initialCompanyId);
            if (selected is not null)
            {
                _companies.SelectedItem = selected;
            }
            else if (_companies.Items.Count > 0)
            {
                _companies.SelectedIndex = 0;
            }

            // The count reported is the number of entries just added.
            SetStatus($"{_companies.Items.Count} empresas encontradas no catálogo.", false);
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, true);
            MessageBox.Show(this, exception.Message, "Catálogo de empresas", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void UpdateCompanyDetails()
    {
        if (_companies.SelectedItem is CompanyCatalogEntry company)
        {
            // The origin text and the existence check here are only shown to the user; Next on
            // page 1 is what refuses a missing file.
            string source = CompanyCatalogService.IsNetworkPath(company.DatabasePath) ? "rede UNC" : "disco local";
            _databasePath.Text = company.DatabasePath + "\r\nOrigem: " + source + (File.Exists(company.DatabasePath) ? "; base localizada." : "; ATENÇÃO: ficheiro não encontrado.");
        }
        else
        {
            _databasePath.Text = string.Empty;
        }
    }

    private void LoadUnits()
    {
        IReadOnlyList<FiscalUnitEntry> units = CompanyCatalogService.LoadFiscalUnits(SelectedCompany());
        _units.Items.Clear();
        foreach (FiscalUnitEntry unit in units)
        {
            _units.Items.Add(unit);
        }

        // A single unit is selected automatically, while several are left unselected so the user
        // has to choose one; Next on page 2 refuses to go on without a selection.
        if (_units.Items.Count == 1)
        {
            _units.SelectedIndex = 0;
        }
        else if (_units.Items.Count > 1)
        {
            _units.SelectedIndex = -1;
        }

        _unitHint.Text = _units.Items.Count == 0
            ? "A MDB não contém unidades com NIF. Corrija UNIDADES antes de configurar o sincronizador."
            : _units.Items.Count == 1
                ? "Foi encontrada uma unidade fiscal. Confirme os dados antes de continuar."
                : "Foram encontradas várias unidades fiscais nesta MDB. Escolha explicitamente a sede/filial que representa este sincronizador.";
        // Refreshes the CompanyId box from the selection now in place, leaving it empty when no
        // unit is selected.
        UpdateTenant();
    }

    private void UpdateTenant()
    {
        _companyId.Text = _units.SelectedItem is FiscalUnitEntry unit ? unit.CompanyId : string.Empty;
    }

    private void Next()
    {
        try
        {
            // Each branch validates the page being left. Any exception from it, from the helpers
            // or from Apply ends in the catch below, and the page does not change.
            if (_step == 0)
            {
                CompanyCatalogEntry company = SelectedCompany();
                // The fiscal units are read for this company, so its database file must exist
                // before they are loaded.
                if (!File.Exists(company.DatabasePath))
                {
                    throw new FileNotFoundException("A base ERP desta empresa não foi encontrada.", company.DatabasePath);
                }

                // Units reload on every forward pass from page 1, so an earlier unit choice is
                // discarded after going back.
                LoadUnits();
                ChangeStep(1);
            }
            else if (_step == 1)
            {
                if (_units.SelectedItem is not FiscalUnitEntry)
                {
                    throw new InvalidOperationException("Seleccione uma unidade fiscal com NIF.");
                }

                ChangeStep(2);
            }
            else if (_step == 2)
            {
                // The account choice is reset from the database location every time page 3 is left
                // forward, overriding a manual choice made on an earlier visit.
                PrepareServiceStep();
                ChangeStep(3);
            }
            else if (_step == 3)
            {
                // The review is built only after the service settings pass, so it never shows an
                // account setup that would fail validation.
                ValidateServiceStep();
                BuildReview();
                ChangeStep(4);
            }
            else
            {
                // On the last page Next means Aplicar.
                Apply();
            }
        }
        catch (Exception exception)
        {
            // Failures are shown both in the status line, in red, and in a warning box.
            SetStatus(exception.Message, true);
            MessageBox.Show(this, exception.Message, "Assistente de configuração", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BuildReview()
    {
        CompanyCatalogEntry company = SelectedCompany();
        FiscalUnitEntry unit = SelectedUnit();
        // The review shows where the settings file for this company's Id will be written.
        string target = SyncSetupService.BuildSettingsPath(company.Id);
        _review.Text = "Empresa do catálogo: " + company.Id + " — " + company.Name + Environment.NewLine
            + "Unidade fiscal: " + unit.Id + " — " + unit.Name + Environment.NewLine
            + "CompanyId remoto: " + unit.CompanyId + Environment.NewLine
            + "Base ERP (origem dos dados): " + company.DatabasePath + Environment.NewLine
            + "Configuração local desta máquina: " + target + Environment.NewLine
            + "Conta do serviço: " + (_windowsAccount.Checked ? _serviceAccount.Text.Trim() : "LocalSystem") + Environment.NewLine
            + "Modo inicial: " + (_safeMode.Checked ? "DRY-RUN, sem escrita" : "PRODUÇÃO, escrita real") + Environment.NewLine
            + "Módulos: " + string.Join(", ", new[] {
                _erpToWeb.Checked ? "ERP→WEB" : null,
                _webToErp.Checked ? "WEB→ERP" : null,
                _masterData.Checked ? "dados principais" : null,
                _kitchen.Checked ? "KDS" : null,
                _reservations.Checked ? "reservas" : null,
                _images.Checked ? "imagens" : null,
                _hotel.Checked ? "hotel" : null
            }.Where(value => value is not null)) + Environment.NewLine
            + Environment.NewLine
            + "Ao aplicar, a configuração anterior será preservada num backup. Nenhuma outra empresa será parada ou reconfigurada.";
    }

    private void Apply()
    {
        // Checked again here: a failed Apply clears the password, and a retry from this page must
        // not configure the service without one.
        ValidateServiceStep();
        // The plan copies the control values as they are at this moment; CompanyId is taken from
        // the read-only box that UpdateTenant filled.
        SyncSetupPlan plan = new()
        {
            Company = SelectedCompany(),
            FiscalUnit = SelectedUnit(),
            CompanyId = _companyId.Text,
            ProductImageDirectory = _imageDirectory.Text,
            DryRun = _safeMode.Checked,
            EnableErpToPos = _erpToWeb.Checked,
            EnablePosToErp = _webToErp.Checked,
            EnableMasterDataSync = _masterData.Checked,
            EnableKitchenTicketSync = _kitchen.Checked,
            EnableReservationSync = _reservations.Checked,
            EnableProductImages = _images.Checked,
            EnableHotelSync = _hotel.Checked,
            ConfigureService = _configureService.Checked,
            StartService = _startService.Checked,
            UseWindowsServiceAccount = _windowsAccount.Checked,
            ServiceAccountName = _serviceAccount.Text,
            ServiceAccountPassword = _servicePassword.Text
        };
        _next.Enabled = false;
        _back.Enabled = false;
        // Exceptions from SyncSetupService.Apply are not caught here. They pass through the
        // finally block to Next's handler, and the wizard stays on the review page.
        try
        {
            SetStatus("A aplicar a configuração...", false);
            SyncSetupResult result = SyncSetupService.Apply(plan, _installDirectory);
            // A non-blank ServiceWarning still counts as a completed setup: the status turns red
            // and the box shows the warning, but the form still closes with OK.
            bool warning = !string.IsNullOrWhiteSpace(result.ServiceWarning);
            SetStatus(warning ? "Configuração validada; o serviço requer atenção." : "Configuração concluída: " + result.SettingsPath, warning);
            // The backup line is added only when the result reports a backup path.
            string backup = string.IsNullOrWhiteSpace(result.BackupPath) ? "" : Environment.NewLine + "Backup: " + result.BackupPath;
            string serviceMessage = warning
                ? Environment.NewLine + Environment.NewLine + "A configuração foi guardada e carregada correctamente, mas o serviço não iniciou:" + Environment.NewLine + result.ServiceWarning
                : Environment.NewLine + "Serviço: " + result.ServiceName;
            MessageBox.Show(this,
                "Configuração guardada e validada com sucesso." + Environment.NewLine + Environment.NewLine
                + result.SettingsPath + serviceMessage + backup,
                warning ? "Configuração concluída — serviço requer atenção" : "Configuração concluída",
                MessageBoxButtons.OK,
                warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // For a modal dialog, closing through Cancelar or the title bar yields Cancel, so OK
            // marks only a completed Apply.
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            // The password is cleared after every attempt, successful or not. A retry therefore
            // needs the password typed again on page 3, and ValidateServiceStep enforces that.
            _servicePassword.Clear();
            _next.Enabled = true;
            _back.Enabled = true;
        }
    }

    private void ChangeStep(int step)
    {
        // Clamps the requested page to the valid range; for example, −1 becomes 0 and 5 becomes 4.
        _step = Math.Max(0, Math.Min(_steps.Length - 1, step));
        for (int index = 0; index < _steps.Length; index++)
        {
            _steps[index].Visible = index == _step;
        }

        // Indexed by _step after the clamp, so each array needs one entry per panel.
        string[] titles =
        {
            "1. Seleccionar a empresa",
            "2. Confirmar o tenant",
            "3. Escolher os módulos",
            "4. Execução local ou em rede",
            "5. Rever e aplicar"
        };
        string[] descriptions =
        {
            "Os dados são lidos do mesmo catálogo Empresas.mdb utilizado pelo Administrador Zenvitor.",
            "Escolha a unidade fiscal existente na MDB; o CompanyId é calculado sem valores temporários.",
            "Defina os fluxos necessários e escolha um primeiro arranque seguro ou em produção.",
            "Defina a identidade do serviço. Bases de rede precisam de UNC e de uma conta autorizada na partilha.",
            "Confirme o resumo. Apenas a instância da empresa seleccionada será alterada."
        };
        _stepTitle.Text = titles[_step];
        _stepDescription.Text = descriptions[_step];
        _back.Enabled = _step > 0;
        // Only the last page relabels Next, which then makes Next call Apply.
        _next.Text = _step == _steps.Length - 1 ? "Aplicar" : "Seguinte";
        // Every page change clears the status line, including any earlier error.
        SetStatus(string.Empty, false);
    }

    private void PrepareServiceStep()
    {
        CompanyCatalogEntry company = SelectedCompany();
        bool network = CompanyCatalogService.IsNetworkPath(company.DatabasePath);
        // A network database path selects the Windows account and a local one selects LocalSystem;
        // the explicit UpdateServiceControls call then refreshes which boxes are enabled.
        _windowsAccount.Checked = network;
        _localSystemAccount.Checked = !network;
        _networkServiceHint.Text = network
            ? "Base ERP em rede. O caminho UNC será gravado dentro da configuração local. Use uma conta Windows que consiga abrir a partilha; a palavra-passe é enviada ao Gestor de Serviços e não é gravada no appsettings.json."
            : "Base ERP local. A configuração fica em ProgramData e o serviço pode executar como Sistema Local.";
        UpdateServiceControls();
    }

    private void ValidateServiceStep()
    {
        // Nothing needs checking when the service is not being installed or updated.
        if (!_configureService.Checked)
        {
            return;
        }

        // A database on the network requires the Windows account option.
        if (CompanyCatalogService.IsNetworkPath(SelectedCompany().DatabasePath) && !_windowsAccount.Checked)
        {
            throw new InvalidOperationException("Para uma base ERP em rede, seleccione uma conta Windows com permissão na partilha.");
        }

        // The account must contain non-whitespace text, while the password only has to be
        // non-empty, so a password made only of spaces passes.
        if (_windowsAccount.Checked && (string.IsNullOrWhiteSpace(_serviceAccount.Text) || string.IsNullOrEmpty(_servicePassword.Text)))
        {
            throw new InvalidOperationException("Preencha a conta Windows e a palavra-passe usadas pelo serviço.");
        }
    }

    private void UpdateServiceControls()
    {
        bool enabled = _configureService.Checked;
        _startService.Enabled = enabled;
        _localSystemAccount.Enabled = enabled;
        _windowsAccount.Enabled = enabled;
        // The account and password are editable only when the service is being configured and the
        // Windows account is chosen.
        _serviceAccount.Enabled = enabled && _windowsAccount.Checked;
        _servicePassword.Enabled = enabled && _windowsAccount.Checked;
    }

    private CompanyCatalogEntry SelectedCompany()
    {
        // Throws when no company is selected; inside Next the message becomes the status and
        // warning text.
        return _companies.SelectedItem as CompanyCatalogEntry ?? throw new InvalidOperationException("Seleccione uma empresa do catálogo.");
    }

    private FiscalUnitEntry SelectedUnit()
    {
        // Same rule as SelectedCompany, for the fiscal unit list.
        return _units.SelectedItem as FiscalUnitEntry ?? throw new InvalidOperationException("Seleccione uma unidade fiscal.");
    }

    private void BrowseImages()
    {
        using FolderBrowserDialog dialog = new() { Description = "Seleccione a pasta das imagens dos artigos" };
        // Opens at the current image folder when it exists, otherwise at the install folder;
        // cancelling leaves the text unchanged.
        dialog.SelectedPath = Directory.Exists(_imageDirectory.Text) ? _imageDirectory.Text : _installDirectory;
        dialog.ShowNewFolderButton = true;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _imageDirectory.Text = dialog.SelectedPath;
        }
    }

    private void SetStatus(string message, bool error)
    {
        _status.Text = message;
        // Errors show in red, and normal messages in the same grey as the other hints.
        _status.ForeColor = error ? Color.FromArgb(242, 112, 112) : Color.FromArgb(170, 180, 192);
    }

    private static CheckBox Check(string text, bool value)
    {
        // Shared factory for the option check boxes, giving each its initial tick and the dark
        // theme's text colour.
        return new CheckBox { Text = text, Checked = value, ForeColor = Color.FromArgb(225, 232, 242), BackColor = Color.Transparent };
    }

    private static void Place(Control control, int left, int top, int width)
    {
        // Every placed option row gets a fixed height of 28.
        control.SetBounds(left, top, width, 28);
    }

    private static Label AddLabel(Control parent, string text, int left, int top, int width)
    {
        // Returns the label so callers can change its colour or height after adding it.
        Label label = new() { Text = text, Left = left, Top = top, Width = width, Height = 25, ForeColor = Color.FromArgb(215, 223, 234) };
        parent.Controls.Add(label);
        return label;
    }

    private static void StyleButton(Button button, Color color)
    {
        // A flat style with no border lets the given background colour fill the whole button.
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = color;
        button.ForeColor = Color.White;
    }
}
