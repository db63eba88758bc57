/*
 * Lets an authorised user view, add, update and remove the company registrations kept in the
 * reporting engine settings, checking each license key against the global database. When the page
 * appears, LoadSettingsAsync reads the settings, copies the registrations into _registrations,
 * fills the picker, and then resolves each key to a display name that is cached in _companyNames.
 * Saving and removing follow the same path: validate the form, confirm in a dialog, authorise the
 * credentials, reload the settings and refuse if they no longer match _registrations, then write a
 * copied list and rebuild the picker. _isBusy makes every entry point return while an operation
 * runs, and each operation wraps its work in SetBusy inside try/finally. The license key and
 * password entries are cleared after every operation and when the page disappears.
 */
using PelveRio.Data;
using PelveRio.Runtime;
using PelveRio.Tenancy;

namespace PelveRio.Maui;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// One CancellationTokenSource is created per operation from this value, so the 30 seconds
    /// cover the whole sequence of calls that share its token, not each call separately.
    /// </summary>
    private static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromSeconds(30);

    private readonly ReportingEngineSettingsStore _settingsStore;
    private readonly ConfigChangeAuthorizationService _authService;
    private readonly GlobalDb _globalDb;
    /// <summary>
    /// Maps a trimmed license key to its company display name, or to null when the key did not
    /// resolve. Keys are compared ordinally, so keys that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, string?> _companyNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Working copy of the registrations as last loaded or saved. Picker indexes map one-to-one
    /// onto this list, and LoadUnchangedSettingsAsync compares it with the stored settings before
    /// any write.
    /// </summary>
    private List<CompanyRegistration> _registrations = [];
    /// <summary>
    /// Set only through SetBusy. The async void handlers would otherwise be able to start
    /// overlapping operations.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// True while RefreshRegistrationPicker rebuilds the items and sets the selection. This keeps
    /// the change events raised during the rebuild from calling PopulateEditor against a half-built
    /// list; the refresh calls it once at the end.
    /// </summary>
    private bool _refreshingPicker;

    public SettingsPage(
        ReportingEngineSettingsStore settingsStore,
        ConfigChangeAuthorizationService authService,
        ReportingEngineOptions options)
    {
        InitializeComponent();
        _settingsStore = settingsStore;
        _authService = authService;
        // Used only to resolve license keys to companies, both when loading and when saving.
        _globalDb = new GlobalDb(options.GlobalConnectionString);
        // Load and Save are wired up here because the XAML gives these two buttons no Clicked
        // handler.
        LoadButton.Clicked += LoadButton_Clicked;
        SaveButton.Clicked += SaveButton_Clicked;
    }

    /// <summary>
    /// Reloads on every appearance, so any unsaved edits are discarded when the page is shown
    /// again. LoadSettingsAsync catches its own exceptions, which keeps this async void override
    /// from throwing.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadSettingsAsync();
    }

    protected override void OnDisappearing()
    {
        // Wipes the license key and password entries so that they are not left filled in on a page
        // that may be shown again.
        ClearSecrets();
        base.OnDisappearing();
    }

    private async void LoadButton_Clicked(object? sender, EventArgs e)
    {
        await LoadSettingsAsync();
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        await SaveSettingsAsync();
    }

    private async void PasswordEntry_Completed(object? sender, EventArgs e)
    {
        await SaveSettingsAsync();
    }

    private async void CloseButton_Clicked(object? sender, EventArgs e)
    {
        // The button is also disabled while busy; this check guards against a click that is
        // already queued.
        if (_isBusy)
            return;

        ClearSecrets();
        await Navigation.PopAsync();
    }

    private void NewRegistrationButton_Clicked(object? sender, EventArgs e)
    {
        if (_isBusy)
            return;

        // Deselecting switches the editor to new-registration mode, and SaveSettingsAsync treats
        // index -1 as an add. PopulateEditor is called explicitly to cover the case where the
        // index was already -1 and no change event fires.
        RegistrationPicker.SelectedIndex = -1;
        PopulateEditor();
        ShowStatus("Enter the next company's license key, branch and terminal, then authorise the registration.", StatusKind.Information);
        LicenseKeyEntry.Focus();
    }

    private void RegistrationPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Selecting a row fills in that registration's branch and terminal and clears the license
        // and password entries.
        if (!_refreshingPicker)
            PopulateEditor();
    }

    private async Task SaveSettingsAsync()
    {
        if (_isBusy)
            return;

        // Credentials are checked here too, so even a no-change save needs a username and
        // password. On any failure the password entry is cleared and must be typed again.
        FormValidationResult validation = ValidateForm();
        if (!validation.IsValid)
        {
            ShowStatus(validation.Message, StatusKind.Error);
            PasswordEntry.Text = string.Empty;
            FocusInvalidField(validation.Field);
            return;
        }

        int selectedIndex = RegistrationPicker.SelectedIndex;
        // An unchanged edit stops before any dialog or authorisation. For example, take a selected
        // registration with key ABC, branch 2 and terminal 1: a blank license entry falls back to
        // ABC, and with 2 and 1 retyped SameRegistration returns true.
        if (selectedIndex >= 0 && SameRegistration(_registrations[selectedIndex], validation.Registration!))
        {
            ShowStatus("No configuration changes were detected.", StatusKind.Information);
            ClearSecrets();
            return;
        }

        // Captured before the dialog, because the finally block clears the password entry whatever
        // the outcome.
        string username = UsernameEntry.Text?.Trim() ?? string.Empty;
        string password = PasswordEntry.Text ?? string.Empty;

        SetBusy(true, "Authorising and saving registration...");

        try
        {
            string changeTitle = selectedIndex < 0 ? "Register company" : "Update registration";
            // Confirmation comes before authorisation, so cancelling here sends no credentials to
            // the service.
            bool confirmed = await DisplayAlertAsync(
                changeTitle,
                $"{(selectedIndex < 0 ? "Register this company" : "Update the selected company")} with branch {validation.Registration!.BranchId}, " +
                $"terminal {validation.Registration.TerminalNo}?\n\n" +
                "Restart the engine to apply the change.",
                "Save changes",
                "Cancel");

            if (!confirmed)
            {
                ShowStatus("Registration change cancelled.", StatusKind.Information);
                return;
            }

            using CancellationTokenSource timeoutCts = new(AuthorizationTimeout);

            // The same token covers authorisation, the settings reload, every license lookup and
            // the final save. An expiry at any of these steps ends up in the timeout catch below.
            ConfigChangeAuthorizationResult authResult = await _authService.AuthorizeAsync(
                username,
                password,
                timeoutCts.Token);

            if (!authResult.Ok)
            {
                ShowStatus(authResult.Message, StatusKind.Error);
                return;
            }

            // Throws InvalidOperationException if the stored registrations differ from
            // _registrations, so changes saved since this page loaded are not overwritten. The
            // message reaches the user through GetFriendlyMessage.
            ReportingEngineSettings settings = await LoadUnchangedSettingsAsync(timeoutCts.Token);
            CompanyRegistration registration = validation.Registration!;
            // Nothing is written unless the entered key resolves to a company.
            CompanyInfo? company = await _globalDb.ResolveCompanyForLicenseAsync(registration.LicenseKey, timeoutCts.Token);
            if (company is null)
            {
                ShowStatus("The company license key could not be validated. Check the key with your administrator and try again.", StatusKind.Error);
                return;
            }

            // Checks every other registration and skips the one being edited. A match by identical
            // key or by the same resolved company Id is rejected, so two different keys for one
            // company can't both be registered. Each other key is looked up again here under the
            // same token, so the lookup time grows with the number of registrations.
            for (int i = 0; i < _registrations.Count; i++)
            {
                if (i == selectedIndex)
                    continue;

                CompanyRegistration other = _registrations[i];
                CompanyInfo? otherCompany = await _globalDb.ResolveCompanyForLicenseAsync(other.LicenseKey, timeoutCts.Token);
                if (string.Equals(other.LicenseKey, registration.LicenseKey, StringComparison.Ordinal) ||
                    otherCompany?.Id == company.Id)
                {
                    ShowStatus("This company is already registered. Select its existing registration to update it.", StatusKind.Error);
                    return;
                }
            }

            // The change is made on copies, so _registrations stays as it was if the save throws,
            // and it is replaced only after SaveAsync succeeds. A new entry is appended and its
            // index is kept for reselection: with three registrations it lands at index 3.
            List<CompanyRegistration> updated = _registrations.Select(CopyRegistration).ToList();
            if (selectedIndex < 0)
            {
                selectedIndex = updated.Count;
                updated.Add(registration);
            }
            else
            {
                updated[selectedIndex] = registration;
            }

            // Changes the settings object that was just reloaded and checked, then saves it.
            SetRegistrations(settings, updated);
            await _settingsStore.SaveAsync(settings, timeoutCts.Token);

            _registrations = updated;
            _companyNames[registration.LicenseKey] = company.DisplayName;
            RefreshRegistrationPicker(selectedIndex);
            // The username is cleared only on success. After a failure it stays, so only the
            // password has to be typed again.
            UsernameEntry.Text = string.Empty;
            ShowStatus($"Registration saved by {authResult.AuthorizedBy}. Restart the engine to check reports for all {_registrations.Count} registered companies.", StatusKind.Success);
            SemanticScreenReader.Default.Announce("Company registration saved successfully.");
        }
        catch (OperationCanceledException)
        {
            // Only the 30-second token is passed to the awaited calls, so a cancellation here
            // means the time ran out.
            ShowStatus("The registration request timed out. Check the network connection and try again.", StatusKind.Error);
        }
        catch (Exception ex)
        {
            // Also catches the changed-registrations error from LoadUnchangedSettingsAsync.
            ShowStatus($"The registration could not be saved: {GetFriendlyMessage(ex)}", StatusKind.Error);
        }
        finally
        {
            // Runs on every exit, including the early returns for a cancelled dialog, failed
            // authorisation, an unresolved key and a duplicate.
            ClearSecrets();
            SetBusy(false, "Ready");
        }
    }

    private async void RemoveRegistrationButton_Clicked(object? sender, EventArgs e)
    {
        // Only the credentials are validated, because the registration being removed comes from
        // _registrations and not from the editor fields.
        if (_isBusy || RegistrationPicker.SelectedIndex < 0)
            return;

        FormValidationResult validation = ValidateCredentials();
        if (!validation.IsValid)
        {
            ShowStatus(validation.Message, StatusKind.Error);
            PasswordEntry.Text = string.Empty;
            FocusInvalidField(validation.Field);
            return;
        }

        int selectedIndex = RegistrationPicker.SelectedIndex;
        // Captured before any await so its key can be dropped from the name cache once the list
        // has changed.
        CompanyRegistration selected = _registrations[selectedIndex];
        string username = UsernameEntry.Text?.Trim() ?? string.Empty;
        string password = PasswordEntry.Text ?? string.Empty;

        SetBusy(true, "Authorising and removing registration...");

        try
        {
            // An unresolved key shows as "Company N (license not validated)" in the prompt.
            bool confirmed = await DisplayAlertAsync(
                "Remove company registration",
                $"Remove {GetCompanyName(selectedIndex)} from this device?\n\nRestart the engine to stop checking this company's reports.",
                "Remove company",
                "Cancel");

            if (!confirmed)
            {
                ShowStatus("Company removal cancelled.", StatusKind.Information);
                return;
            }

            using CancellationTokenSource timeoutCts = new(AuthorizationTimeout);

            ConfigChangeAuthorizationResult authResult = await _authService.AuthorizeAsync(
                username,
                password,
                timeoutCts.Token);

            if (!authResult.Ok)
            {
                ShowStatus(authResult.Message, StatusKind.Error);
                return;
            }

            ReportingEngineSettings settings = await LoadUnchangedSettingsAsync(timeoutCts.Token);
            // The stored list has just been checked to match _registrations position by position,
            // so selectedIndex refers to the same registration in both.
            List<CompanyRegistration> updated = _registrations.Select(CopyRegistration).ToList();
            updated.RemoveAt(selectedIndex);
            SetRegistrations(settings, updated);
            await _settingsStore.SaveAsync(settings, timeoutCts.Token);

            _registrations = updated;
            _companyNames.Remove(selected.LicenseKey);
            // Selects the same position, clamped to the new last item. Removing index 2 of 3
            // leaves two items and selects min(2, 1) = 1. Removing the only registration gives -1,
            // which is new-registration mode.
            RefreshRegistrationPicker(updated.Count == 0 ? -1 : Math.Min(selectedIndex, updated.Count - 1));
            UsernameEntry.Text = string.Empty;
            ShowStatus(updated.Count == 0
                    ? "Company removed. Register a company before starting the engine again."
                    : "Company removed. Restart the engine to apply the change.",
                StatusKind.Success);
        }
        catch (OperationCanceledException)
        {
            ShowStatus("The removal request timed out. Check the network connection and try again.", StatusKind.Error);
        }
        catch (Exception ex)
        {
            ShowStatus($"The registration could not be removed: {GetFriendlyMessage(ex)}", StatusKind.Error);
        }
        finally
        {
            ClearSecrets();
            SetBusy(false, "Ready");
        }
    }

    private async Task LoadSettingsAsync()
    {
        if (_isBusy)
            return;

        SetBusy(true, "Loading registrations...");

        try
        {
            // Reading the settings has no timeout; only the license lookups below are
            // time-limited.
            ReportingEngineSettings settings = await _settingsStore.LoadAsync(default);
            // The copies hold trimmed keys, so later ordinal comparisons and name-cache lookups
            // all use trimmed keys.
            _registrations = settings.GetCompanyRegistrations().Select(CopyRegistration).ToList();
            _companyNames.Clear();
            UsernameEntry.Text = string.Empty;
            // The picker is filled before validation, so the registrations still appear, with
            // fallback names, if the lookups fail or time out.
            RefreshRegistrationPicker(_registrations.Count > 0 ? 0 : -1);

            if (_registrations.Count == 0)
            {
                ShowStatus("Register the first company with its license key, branch and terminal before starting the engine.", StatusKind.Information);
                return;
            }

            using CancellationTokenSource timeoutCts = new(AuthorizationTimeout);
            int invalidCount = 0;
            // Lookups run one after another under one 30-second token. An unresolved key is cached
            // as null and counted as invalid. An exception, including a timeout, skips the
            // remaining keys and goes to the catch, and names resolved before it stay cached.
            foreach (CompanyRegistration registration in _registrations)
            {
                CompanyInfo? company = await _globalDb.ResolveCompanyForLicenseAsync(registration.LicenseKey, timeoutCts.Token);
                _companyNames[registration.LicenseKey] = company?.DisplayName;
                if (company is null)
                    invalidCount++;
            }

            // Rebuilds the labels with the resolved names and selects the first registration
            // again; the list is not empty here.
            RefreshRegistrationPicker(0);
            ShowStatus(invalidCount > 0
                    ? $"{invalidCount} saved company license(s) could not be validated. Select each affected company to update its key or remove its registration."
                    : $"Configuration loaded. All {_registrations.Count} company license(s) validated.",
                invalidCount > 0 ? StatusKind.Error : StatusKind.Success);
        }
        catch (Exception ex)
        {
            ShowStatus($"The registrations could not be loaded or validated: {GetFriendlyMessage(ex)}", StatusKind.Error);
        }
        finally
        {
            ClearSecrets();
            SetBusy(false, "Ready");
        }
    }

    /// <summary>
    /// Compares the count first and then each pair in order with SameRegistration, so a reordered
    /// list also counts as changed. Returns the freshly loaded settings for the caller to modify
    /// and save.
    /// </summary>
    private async Task<ReportingEngineSettings> LoadUnchangedSettingsAsync(CancellationToken ct)
    {
        ReportingEngineSettings latest = await _settingsStore.LoadAsync(ct);
        IReadOnlyList<CompanyRegistration> latestRegistrations = latest.GetCompanyRegistrations();

        if (latestRegistrations.Count != _registrations.Count ||
            latestRegistrations.Where((registration, i) => !SameRegistration(registration, _registrations[i])).Any())
        {
            throw new InvalidOperationException("The saved registrations have changed. Reload them before trying again.");
        }

        return latest;
    }

    /// <summary>
    /// Besides setting the list, this resets the single LicenseKey, BranchId and TerminalNo fields
    /// to empty and zero before the settings are saved.
    /// </summary>
    private static void SetRegistrations(ReportingEngineSettings settings, List<CompanyRegistration> registrations)
    {
        settings.CompanyRegistrations = registrations;
        settings.LicenseKey = string.Empty;
        settings.BranchId = 0;
        settings.TerminalNo = 0;
    }

    /// <summary>
    /// Copies with the key trimmed, so edits to the working list never touch the objects held by
    /// the loaded settings.
    /// </summary>
    private static CompanyRegistration CopyRegistration(CompanyRegistration registration) => new()
    {
        LicenseKey = registration.LicenseKey.Trim(),
        BranchId = registration.BranchId,
        TerminalNo = registration.TerminalNo
    };

    /// <summary>
    /// Keys are compared after trimming and with case sensitivity: " abc" matches "abc", but "abc"
    /// does not match "ABC".
    /// </summary>
    private static bool SameRegistration(CompanyRegistration left, CompanyRegistration right) =>
        string.Equals(left.LicenseKey.Trim(), right.LicenseKey.Trim(), StringComparison.Ordinal) &&
        left.BranchId == right.BranchId &&
        left.TerminalNo == right.TerminalNo;

    /// <summary>
    /// The checks run in a fixed order (license, branch, terminal, then credentials), and the first
    /// failure returns with the field to focus.
    /// </summary>
    private FormValidationResult ValidateForm()
    {
        int selectedIndex = RegistrationPicker.SelectedIndex;
        string? typedLicenseKey = LicenseKeyEntry.Text?.Trim();
        // On a selected registration a blank license entry keeps the saved key. In
        // new-registration mode a blank entry falls through to the error below.
        string licenseKey = string.IsNullOrWhiteSpace(typedLicenseKey) && selectedIndex >= 0
            ? _registrations[selectedIndex].LicenseKey
            : typedLicenseKey ?? string.Empty;

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return FormValidationResult.Invalid(
                "Enter the license key for the company to register.",
                InvalidField.License);
        }

        // TryParse fails on non-numeric text and on values outside the int range. Zero and
        // negative values such as "0" or "-3" are rejected as well.
        if (!int.TryParse(BranchIdEntry.Text?.Trim(), out int branchId) || branchId <= 0)
        {
            return FormValidationResult.Invalid(
                "Enter a valid branch ID greater than zero.",
                InvalidField.Branch);
        }

        if (!int.TryParse(TerminalNoEntry.Text?.Trim(), out int terminalNo) || terminalNo <= 0)
        {
            return FormValidationResult.Invalid(
                "Enter a valid terminal number greater than zero.",
                InvalidField.Terminal);
        }

        FormValidationResult credentials = ValidateCredentials();
        if (!credentials.IsValid)
            return credentials;

        // The key here is either the trimmed typed key or the saved key, which was already trimmed
        // by CopyRegistration.
        return FormValidationResult.Valid(new CompanyRegistration
        {
            LicenseKey = licenseKey,
            BranchId = branchId,
            TerminalNo = terminalNo
        });
    }

    /// <summary>
    /// Checks only that both fields are non-blank; AuthorizeAsync decides whether the credentials
    /// are accepted. A success carries no registration.
    /// </summary>
    private FormValidationResult ValidateCredentials()
    {
        if (string.IsNullOrWhiteSpace(UsernameEntry.Text))
        {
            return FormValidationResult.Invalid(
                "Enter the authorised ERP username.",
                InvalidField.Username);
        }

        if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
        {
            return FormValidationResult.Invalid(
                "Enter the authorised ERP password.",
                InvalidField.Password);
        }

        return FormValidationResult.Valid(null);
    }

    /// <summary>
    /// InvalidField.None has no case, so nothing gets focus for it.
    /// </summary>
    private void FocusInvalidField(InvalidField field)
    {
        switch (field)
        {
            case InvalidField.License:
                LicenseKeyEntry.Focus();
                break;
            case InvalidField.Branch:
                BranchIdEntry.Focus();
                break;
            case InvalidField.Terminal:
                TerminalNoEntry.Focus();
                break;
            case InvalidField.Username:
                UsernameEntry.Focus();
                break;
            case InvalidField.Password:
                PasswordEntry.Focus();
                break;
        }
    }

    private string GetCompanyName(int index)
    {
        // GetValueOrDefault returns null both for a key that is missing and for one cached as
        // null, and both cases get the fallback: index 0 shows "Company 1 (license not
        // validated)".
        return _companyNames.GetValueOrDefault(_registrations[index].LicenseKey)
            ?? $"Company {index + 1} (license not validated)";
    }

    private void RefreshRegistrationPicker(int selectedIndex)
    {
        _refreshingPicker = true;
        RegistrationPicker.Items.Clear();
        for (int i = 0; i < _registrations.Count; i++)
        {
            CompanyRegistration registration = _registrations[i];
            // Each label combines the company name with the branch and terminal, so the same
            // company can be told apart across devices' settings lists. The count label below uses
            // "company" for exactly one item and "companies" otherwise.
            RegistrationPicker.Items.Add($"{GetCompanyName(i)} · Branch {registration.BranchId} · Terminal {registration.TerminalNo}");
        }

        RegistrationPicker.SelectedIndex = selectedIndex;
        _refreshingPicker = false;
        RegistrationCountLabel.Text = $"{_registrations.Count} registered {(_registrations.Count == 1 ? "company" : "companies")}";
        PopulateEditor();
    }

    private void PopulateEditor()
    {
        // The saved license key is never put into the entry. The entry is cleared, and the
        // placeholder says that leaving it blank keeps the key.
        int selectedIndex = RegistrationPicker.SelectedIndex;
        CompanyRegistration? selected = selectedIndex >= 0 ? _registrations[selectedIndex] : null;
        ClearSecrets();

        BranchIdEntry.Text = selected?.BranchId.ToString() ?? string.Empty;
        TerminalNoEntry.Text = selected?.TerminalNo.ToString() ?? string.Empty;
        LicenseKeyEntry.Placeholder = selected is null
            ? "Enter company license key"
            : "Leave blank to keep saved license key";
        EditorTitleLabel.Text = selected is null ? "Register a company" : "Update selected company";
        CurrentCompanyLabel.Text = selected is null ? "No company selected" : GetCompanyName(selectedIndex);
        CurrentBranchLabel.Text = selected?.BranchId.ToString() ?? "-";
        CurrentTerminalLabel.Text = selected?.TerminalNo.ToString() ?? "-";
        UpdateActionButtons();
    }

    private void ClearSecrets()
    {
        LicenseKeyEntry.Text = string.Empty;
        PasswordEntry.Text = string.Empty;
    }

    private void UpdateActionButtons()
    {
        // SetBusy does not set Remove directly; it relies on this method, which reads _isBusy
        // after SetBusy has assigned it. Save's caption shows whether saving will add or update.
        RemoveRegistrationButton.IsEnabled = !_isBusy && RegistrationPicker.SelectedIndex >= 0;
        SaveButton.Text = RegistrationPicker.SelectedIndex >= 0 ? "Save changes" : "Register company";
    }

    private void SetBusy(bool isBusy, string message)
    {
        // Assigned first, because UpdateActionButtons below reads it.
        _isBusy = isBusy;

        LicenseKeyEntry.IsEnabled = !isBusy;
        BranchIdEntry.IsEnabled = !isBusy;
        TerminalNoEntry.IsEnabled = !isBusy;
        UsernameEntry.IsEnabled = !isBusy;
        PasswordEntry.IsEnabled = !isBusy;
        RegistrationPicker.IsEnabled = !isBusy;
        NewRegistrationButton.IsEnabled = !isBusy;
        LoadButton.IsEnabled = !isBusy;
        SaveButton.IsEnabled = !isBusy;
        CloseButton.IsEnabled = !isBusy;
        UpdateActionButtons();

        BusyIndicator.IsVisible = isBusy;
        BusyIndicator.IsRunning = isBusy;
        BusyLabel.Text = message;
    }

    private void ShowStatus(string message, StatusKind kind)
    {
        // Any kind other than Success and Error uses the information colours.
        StatusPresentation presentation = kind switch
        {
            StatusKind.Success => new StatusPresentation("#E8F5EF", "#187A55"),
            StatusKind.Error => new StatusPresentation("#FDECEA", "#B42318"),
            _ => new StatusPresentation("#EAF2FF", "#175CD3")
        };

        StatusBanner.BackgroundColor = Color.FromArgb(presentation.Background);
        StatusIndicator.Color = Color.FromArgb(presentation.Foreground);
        StatusLabel.TextColor = Color.FromArgb(presentation.Foreground);
        StatusLabel.Text = message;
        StatusBanner.IsVisible = true;
    }

    private static string GetFriendlyMessage(Exception ex)
    {
        // The arms are tried in order, so subclasses of IOException such as FileNotFoundException
        // get the unavailable-file text. Any other exception shows its own message, or the generic
        // text if that message is blank.
        return ex switch
        {
            UnauthorizedAccessException => "Windows denied access to the settings file.",
            IOException => "The settings file is currently unavailable.",
            TimeoutException => "The operation timed out.",
            _ when !string.IsNullOrWhiteSpace(ex.Message) => ex.Message,
            _ => "An unexpected error occurred."
        };
    }

    private enum StatusKind
    {
        Information,
        Success,
        Error
    }

    private sealed record StatusPresentation(string Background, string Foreground);

    private enum InvalidField
    {
        None,
        License,
        Branch,
        Terminal,
        Username,
        Password
    }

    /// <summary>
    /// Registration is non-null only in ValidateForm's success result. Invalid results and the
    /// credentials-only success leave it null.
    /// </summary>
    private sealed record FormValidationResult(
        bool IsValid,
        string Message,
        InvalidField Field,
        CompanyRegistration? Registration)
    {
        public static FormValidationResult Invalid(string message, InvalidField field)
            => new(false, message, field, null);

        public static FormValidationResult Valid(CompanyRegistration? registration)
            => new(true, string.Empty, InvalidField.None, registration);
    }
}
