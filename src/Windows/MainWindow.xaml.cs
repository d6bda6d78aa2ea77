/*
 * Drives printer setup, read-only verification, removal, snapshot capture and comparison, and JSON
 * export for the selected driver version. Each action handler works in the same order: it hides
 * any revealed code and calls SetBusy(true). It then resolves settings from the admin
 * configuration and driver choice, awaits a service, and writes the outcome to DebugSummary and
 * the status card. SetBusy(false) in a finally block re-enables the controls and performs a close
 * that was requested meanwhile. Event-log callbacks are marshalled to the UI thread, appended to
 * bounded logs and, only while a journey is tracked, advance its steps. The snapshots and personal
 * checks are shared between actions, so Compare and Export show whatever the last actions left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Minetra.Collector;
using Minetra.Core;
using Microsoft.Win32;

namespace Minetra.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared log whose Appended and Reported events are subscribed in the constructor and removed
    /// on Closed, so the log stops holding references to a closed window.
    /// </summary>
    private readonly SafeEventLog events;
    private readonly InstallationJourney journey = new();
    /// <summary>
    /// Backs InstallationLog; AppendBounded caps it at 200 lines.
    /// </summary>
    private readonly Queue<string> liveLines = new();
    /// <summary>
    /// Backs DebugLog, capped the same way.
    /// </summary>
    private readonly Queue<string> debugLines = new();
    /// <summary>
    /// RevealClick starts this timer, and its Tick calls HideSecret, so a revealed code stays
    /// visible for at most five seconds.
    /// </summary>
    private readonly DispatcherTimer revealTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly WindowPlacement placement;
    /// <summary>
    /// Set by BeginJourney and cleared by SetBusy(false) or a driver change; OnStageReported moves
    /// journey steps only while it is true.
    /// </summary>
    private bool trackingJourney;
    private bool busy;
    /// <summary>
    /// Set when the user tries to close during an operation; SetBusy(false) then schedules Close.
    /// </summary>
    private bool closeWhenIdle;
    /// <summary>
    /// Each capture or removal moves currentSnapshot here. CompareClick needs both snapshots to be
    /// non-null.
    /// </summary>
    private ReadOnlyVerification? previousSnapshot;
    private ReadOnlyVerification? currentSnapshot;
    private Minetra.Core.PreferenceChecks? personalChecks;
    /// <summary>
    /// Uses the Tag string of the selected ComboBoxItem and falls back to the default version when
    /// nothing is selected or the Tag is not a string.
    /// </summary>
    internal string SelectedDriverVersion =>
        (DriverChoice.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string
        ?? "8.5.2405.0";

    /// <summary>
    /// Calls AdminConfiguration.Load on every use instead of caching, so each action resolves
    /// settings afresh for the current choice.
    /// </summary>
    private PrinterSettings SelectedSettings() => DriverProfiles.Select(AdminConfiguration.Load(), SelectedDriverVersion);

    private void DriverChoiceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateDriverChoice();

    /// <summary>
    /// Snapshots, checks and journey state belong to one driver version, so all of them are reset
    /// whenever the choice changes.
    /// </summary>
    private void UpdateDriverChoice()
    {
        // SelectionChanged can fire while the XAML is still loading, before these elements are
        // assigned; the constructor calls this method again once they exist.
        if (HeaderSubtitle is null || DebugSummary is null) return;
        // Any value other than the default version is labelled as the alternative driver.
        HeaderSubtitle.Text = "Kyocera TASKalfa 3554ci KX · " + (SelectedDriverVersion == "8.5.2405.0"
            ? "driver 8.5.2405"
            : "driver 8.7.0917");
        // Clearing both snapshots keeps Compare and Export from mixing results taken under
        // different driver versions.
        previousSnapshot = currentSnapshot = null;
        personalChecks = null;
        trackingJourney = false;
        foreach (var step in journey.Steps) step.State = JourneyStepState.Pending;
        LogState.Text = "PRONTO";
        SetStatus("Pronto per configurare la stampante", "Inserisci Nome e Account ID. Driver selezionato: " +
            (SelectedDriverVersion == "8.5.2405.0" ? "KX 8.5.2405 (predefinito)." : "KX 8.7.0917 (facoltativo)."), "ready");
        DebugSummary.Text = "Versione selezionata: " +
            (SelectedDriverVersion == "8.5.2405.0" ? "KX 8.5.2405 (predefinito)" : "KX 8.7.0917 (facoltativo)") +
            ".\nInserisci Nome e Account ID nella scheda Installazione. Per cambiare una versione già presente, usa prima Rimuovi completamente: le risorse condivise sono protette.";
    }

    /// <summary>
    /// Runs the normal install handler after switching pages, so its inputs, validation and
    /// progress all apply unchanged.
    /// </summary>
    private void InstallSelectedDriverClick(object sender, RoutedEventArgs e)
    {
        Pages.SelectedIndex = 0; // The installation and progress surface.
        InstallClick(sender, e);
    }

    public MainWindow() : this(new SafeEventLog())
    { }

    /// <summary>
    /// The event log is passed in, so one log can be shared with other parts of the program; the
    /// public constructor creates its own.
    /// </summary>
    internal MainWindow(SafeEventLog eventLog)
    {
        events = eventLog;
        InitializeComponent();
        // Called after InitializeComponent because the guard in UpdateDriverChoice skipped the
        // earlier call made during XAML loading.
        UpdateDriverChoice();
        JourneySteps.ItemsSource = journey.Steps;
        placement = new WindowPlacement(this, 920, 710, 300, 360, allowMaximize: true);
        placement.Attach();
        // Deferred through the dispatcher so the layout is recomputed after the current DPI change
        // has been processed, using the new scale factor.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(
            () => ApplyAdaptiveLayout(LayoutRoot.RenderSize, VisualTreeHelper.GetDpi(this).DpiScaleY));
        events.Appended += AppendDebugLine;
        events.Reported += OnStageReported;
        revealTimer.Tick += (_, _) => HideSecret();
        // Losing focus to another window also hides the code, not only the timer.
        Deactivated += (_, _) => HideSecret();
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            events.Appended -= AppendDebugLine;
            events.Reported -= OnStageReported;
        };
        // Accepts a paste only if it is Unicode text of one to four ASCII digits. For example,
        // "0123" passes, while "12345", "12a" or an empty string cancel the paste. Only the pasted
        // text is checked, not the box's resulting length.
        DataObject.AddPastingHandler(Account, (_, e) =>
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            var pasted = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";
            if (pasted.Length is < 1 or > 4 || pasted.Any(c => c is < '0' or > '9')) e.CancelCommand();
        });
    }

    /// <summary>
    /// Runs the action at once on the UI thread; from other threads it queues the action without
    /// waiting. After dispatcher shutdown starts, actions are dropped, so late log events during
    /// exit do nothing.
    /// </summary>
    private void OnUi(Action action)
    {
        if (!Dispatcher.HasShutdownStarted)
        {
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.InvokeAsync(action);
        }
    }

    private void AppendDebugLine(string line) => OnUi(() => AppendBounded(DebugLog, debugLines, line));
    /// <summary>
    /// Keeps only the newest 200 lines; the 201st line dequeues the oldest. The whole Text is
    /// rebuilt each time, and the caret and scroll move to the end so the latest line stays
    /// visible.
    /// </summary>
    private static void AppendBounded(System.Windows.Controls.TextBox box, Queue<string> lines, string line)
    {
        lines.Enqueue(line);
        while (lines.Count > 200) lines.Dequeue();
        box.Text = string.Join(Environment.NewLine, lines);
        box.CaretIndex = box.Text.Length;
        box.ScrollToEnd();
    }

    /// <summary>
    /// Starts a fresh tracked run: the journey steps restart, and the earlier personal checks and
    /// live log are discarded.
    /// </summary>
    internal void BeginJourney(bool verificationOnly)
    {
        trackingJourney = true;
        journey.Begin(verificationOnly);
        personalChecks = null;
        liveLines.Clear();
        InstallationLog.Clear();
        LogState.Text = "IN CORSO";
        FieldsScroll.ScrollToHome();
        SetStatus(verificationOnly ? "Verifica in corso" : "Installazione in corso",
            InstallationJourney.Message(journey.CurrentStage), "working");
    }

    /// <summary>
    /// Every report is logged with a timestamp, even when no journey is tracked. An error shows its
    /// message with the code in brackets.
    /// </summary>
    private void OnStageReported(Stage stage, ErrorCode? error)
    {
        OnUi(() =>
        {
            var message = error.HasValue
                ? $"{Messages.For(error.Value)} [{error.Value}]"
                : InstallationJourney.Message(stage);
            AppendBounded(InstallationLog, liveLines, $"{DateTime.Now:HH:mm:ss}  {message}");
            // Untracked reports stop here, so removal and capture events reach the log without
            // moving journey steps.
            if (!trackingJourney) return;
            journey.Observe(stage, error);
            // Errors only change the log label here; the status card for failures is set by
            // ShowFailure.
            if (error is not null) LogState.Text = "DA CONTROLLARE";
            else if (stage == Stage.Complete) LogState.Text = "COMPLETATO";
            else if (busy) SetStatus("Operazione in corso", message, "working");
        });
    }

    /// <summary>
    /// Only "error" and "working" have their own colours and icon; any other state string, such as
    /// "ready" or "success", gets the third set.
    /// </summary>
    private void SetStatus(string title, string text, string state)
    {
        var error = state == "error";
        var working = state == "working";
        StatusCard.Background = Brush(error ? "#FFF2F0" : working ? "#EDF5FC" : "#EDF8F2");
        StatusCard.BorderBrush = Brush(error ? "#E7BFBA" : working ? "#C4D9EB" : "#BCDCCB");
        StatusIconBackground.Background = Brush(error ? "#B83938" : working ? "#447CA1" : "#3A9666");
        StatusIcon.Text = error ? "\uE783" : working ? "\uE895" : "\uE73E";
        StatusTitle.Foreground = Brush(error ? "#9A302F" : working ? "#244F70" : "#195745");
        StatusTitle.Text = title;
        StatusText.Text = text;
    }
    /// <summary>
    /// Parses the colour string into a new brush on every call.
    /// </summary>
    internal static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromString(value)!;

    private void LayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (UiScale is null) return; // Early XAML initialisation.
        ApplyAdaptiveLayout(e.NewSize, VisualTreeHelper.GetDpi(this).DpiScaleY);
    }

    /// <summary>
    /// The same factor is applied to both axes, so the content keeps its proportions while it
    /// scales to the viewport.
    /// </summary>
    internal void ApplyAdaptiveLayout(Size viewport, double dpiScale)
    {
        var fitted = AdaptiveLayout.Fit(viewport, dpiScale);
        UiScale.ScaleX = UiScale.ScaleY = fitted.Scale;
    }

    /// <summary>
    /// Marks typed input as handled (rejected) if any character is outside '0'–'9'; length is
    /// limited elsewhere, not here.
    /// </summary>
    private void AccountTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = e.Text.Any(c => c is < '0' or > '9');

    /// <summary>
    /// Any edit to the code hides a revealed copy, so the shown text can never differ from the
    /// field.
    /// </summary>
    private void AccountChanged(object sender, RoutedEventArgs e) => HideSecret();

    /// <summary>
    /// Copies the SecureString into unmanaged memory, then into a char array of exactly its length.
    /// The finally block zeroes and frees the unmanaged copy even if the copy throws. Callers must
    /// clear the returned array.
    /// </summary>
    private static char[] ReadSecret(SecureString password)
    {
        var allocation = Marshal.SecureStringToGlobalAllocUnicode(password);
        try
        {
            var chars = new char[password.Length];
            Marshal.Copy(allocation, chars, 0, chars.Length);
            return chars;
        }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(allocation); }
    }

    private void RevealClick(object sender, RoutedEventArgs e)
    {
        // Hiding first restarts the timer, so every reveal gets a full five seconds.
        HideSecret();
        using var secure = Account.SecurePassword;
        var chars = ReadSecret(secure);
        // The char array is cleared at once; the displayed text survives only until HideSecret
        // empties it.
        try { Revealed.Text = new string(chars); }
        finally { Array.Clear(chars); }
        RevealedBorder.Visibility = Visibility.Visible;
        revealTimer.Start();
    }

    /// <summary>
    /// The timer is stopped before the null check, and the check covers calls from Deactivated or
    /// AccountChanged before the XAML elements exist.
    /// </summary>
    private void HideSecret()
    {
        revealTimer.Stop();
        if (Revealed is null) return;
        Revealed.Text = "";
        RevealedBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// While true, every input and action control is disabled, which prevents overlapping
    /// operations on the printer. Ending the operation also stops journey tracking, so later stage
    /// reports are only logged.
    /// </summary>
    internal void SetBusy(bool value)
    {
        busy = value;
        InstallButton.IsEnabled = VerifyButton.IsEnabled = RevealButton.IsEnabled =
            UserName.IsEnabled = Account.IsEnabled = !value;
        Progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        CaptureButton.IsEnabled = CompareButton.IsEnabled = ExportButton.IsEnabled =
            UninstallButton.IsEnabled = ForceUninstallButton.IsEnabled =
                InstallSelectedDriverButton.IsEnabled = DriverChoice.IsEnabled = !value;
        if (!value) trackingJourney = false;
        if (!value && closeWhenIdle)
            Dispatcher.BeginInvoke(Close);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (busy)
        {
            // A session may mutate one printer's state. Never start two close
            // requests or lose the final completion event.
            e.Cancel = true;
            closeWhenIdle = true;
            StatusTitle.Text = "Chiusura richiesta";
            StatusText.Text = "La finestra si chiuderà al termine dell'operazione corrente sulla stampante.";
            return;
        }
        // On a real close, the revealed text and the password box are emptied.
        HideSecret();
        Account.Clear();
    }

    /// <summary>
    /// Maps the exception to a code. An InstallerException keeps its own code, a Win32Exception
    /// maps to ServiceOperationFailed, and IO, access and print-system errors map to
    /// PrinterManagementFailed. Anything else becomes InternalError. The failure is recorded at the
    /// current journey stage when one is tracked, otherwise at Verifying.
    /// </summary>
    private void ShowFailure(Exception error)
    {
        var code = error is InstallerException installerError ? installerError.Code :
            error is System.ComponentModel.Win32Exception ? ErrorCode.ServiceOperationFailed :
            error is IOException or UnauthorizedAccessException or System.Printing.PrintSystemException
                ? ErrorCode.PrinterManagementFailed : ErrorCode.InternalError;
        events.Record(trackingJourney ? journey.CurrentStage : Stage.Verifying, code);
        // The admin step is appended only when MachineElevation.LastStep is nonzero.
        SetStatus("Operazione non completata", Messages.For(code) + "\nCodice: " + code +
            (MachineElevation.LastStep == 0 ? "" : " · Fase amministrativa: " + MachineElevation.LastStep),
            "error");
    }

    /// <summary>
    /// The name and code are validated before SetBusy(true), so bad input fails through ShowFailure
    /// without starting work. The finally block clears the code and ends busy on every path.
    /// </summary>
    private async void InstallClick(object sender, RoutedEventArgs e)
    {
        HideSecret();
        BeginJourney(false);
        var secret = Array.Empty<char>();
        try
        {
            // The normalised name is written back, so both the installer and the user see the
            // value actually used.
            UserName.Text = InputRules.Name(UserName.Text);
            using var secure = Account.SecurePassword;
            secret = ReadSecret(secure);
            InputRules.Account(secret);
            SetBusy(true);
            var settings = SelectedSettings();
            var preferencesClient = new Kx85Preferences(settings);
            // Both inputs are checked by the preferences client before the installer engine starts
            // any change.
            preferencesClient.ValidateInputs(UserName.Text, secret);
            var result = await new InstallerEngine(new WindowsMachine(settings), preferencesClient, events).InstallAsync(
                settings, UserName.Text, secret);
            // An install that returns without a verified configuration takes the failure path
            // rather than reporting success.
            if (!result.ConfigurationVerified)
                throw new InstallerException(ErrorCode.PostVerificationFailed);
            personalChecks = result.Checks;
            DebugSummary.Text = ChecksText(personalChecks);
            SetStatus(result.Kind == InstallKind.New ? "Installazione completata" : "Configurazione aggiornata",
                "Nome, Job Accounting, stampa privata e bianco e nero salvati e riletti. Il codice resta nel campo per ripetere la verifica. La prova fisica va effettuata sulla stampante.", "success");
        }
        catch (Exception error) { ShowFailure(error); }
        finally
        {
            Array.Clear(secret);
            SetBusy(false);
        }
    }

    /// <summary>
    /// Runs the read-only machine check first, then compares the entered name and code with the
    /// current user's saved preferences.
    /// </summary>
    private async void VerifyClick(object sender, RoutedEventArgs e)
    {
        HideSecret();
        BeginJourney(verificationOnly: true);
        SetBusy(true);
        events.Record(Stage.Verifying);
        try
        {
            var settings = SelectedSettings();
            var snapshot = await ReadOnlyVerification.RunAsync(settings);
            // Stored before the personal check, so Capture, Compare and Export keep the snapshot
            // even if the personal comparison throws.
            currentSnapshot = snapshot;
            var secret = Array.Empty<char>();
            try
            {
                using var secure = Account.SecurePassword;
                secret = ReadSecret(secure);
                var client = new Kx85Preferences(settings);
                client.ValidateInputs(InputRules.Name(UserName.Text), secret);
                // The name is checked through InputRules.Name, but only its trimmed form is passed
                // to the comparison.
                personalChecks = await client.VerifyForCurrentUserAsync(
                    settings.PrinterName, UserName.Text.Trim(), secret, CancellationToken.None);
            }
            finally { Array.Clear(secret); }

            // A full match is recorded as Complete; a partial one stays at Verifying with
            // PostVerificationFailed.
            events.Record(personalChecks.All ? Stage.Complete : Stage.Verifying,
                personalChecks.All ? null : ErrorCode.PostVerificationFailed);
            SetStatus(personalChecks.All ? "Configurazione locale verificata" : "Configurazione incompleta",
                personalChecks.All
                    ? "Tutti i controlli locali coincidono con i dati inseriti. Trovi il dettaglio nella scheda Debug e verifica. La prova fisica resta da effettuare."
                    : "Alcuni controlli non sono conformi. Consulta il dettaglio nella scheda Debug e verifica.",
                personalChecks.All ? "success" : "error");
            DebugSummary.Text = snapshot.ToItalian() + "\n\n" + ChecksText(personalChecks);
        }
        catch (Exception error) { ShowFailure(error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// A null value means the personal comparison has not run since the last reset.
    /// </summary>
    private static string ChecksText(Minetra.Core.PreferenceChecks? checks)
        => checks is null
            ? "Dati personali non confrontati: inserisci Nome e Account ID nella scheda Installazione, poi premi Verifica installazione."
            : $"Nome: {Yes(checks.UserNameMatches)}"
              + $"\nJob Accounting: {Yes(checks.JobAccountingEnabled)}"
              + $"\nAccount ID: {Yes(checks.AccountMatches)}"
              + $"\nID nelle Preferenze: {Yes(checks.JobAccountingInPreferences)}"
              + $"\nStampa privata: {Yes(checks.PrivatePrint)}"
              + $"\nRichiesta password disattivata: {Yes(checks.PasswordPromptDisabled)}"
              + $"\nCodice privato: {Yes(checks.PrivatePasswordMatches)}"
              + $"\nBianco e nero: {Yes(checks.Monochrome)}"
              + $"\nRilettura dopo riapertura: {Yes(checks.PersistedAfterReopen)}";

    /// <summary>
    /// Has two paths chosen by the sender: ForceUninstallButton opens per-queue selective removal,
    /// and any other sender previews and runs the standard removal plan.
    /// </summary>
    private async void UninstallClick(object sender, RoutedEventArgs e)
    {
        HideSecret();
        SetBusy(true);
        trackingJourney = false;
        // Removal does not follow the install journey, so its steps are marked NotRun and tracking
        // is switched off.
        foreach (var step in journey.Steps) step.State = JourneyStepState.NotRun;
        liveLines.Clear();
        InstallationLog.Clear();
        LogState.Text = "ANTEPRIMA";
        events.Record(Stage.CheckingUninstallConfirmation);
        try
        {
            var settings = SelectedSettings();
            if (ReferenceEquals(sender, ForceUninstallButton))
            {
                var selective = new SelectiveRemovalWindow(
                    () => SelectiveRemovalService.InventoryAsync(settings),
                    ids => SelectiveRemovalService.PreviewAsync(settings, ids)) { Owner = this };
                // The approved plan is used only when the dialog returns true; a null plan counts
                // as a cancellation.
                var approved = selective.ShowDialog() == true ? selective.ApprovedPlan : null;
                if (approved is null)
                {
                    events.Record(Stage.UninstallCancelled);
                    LogState.Text = "ANNULLATO";
                    SetStatus("Disinstallazione annullata", "Nessuna rimozione eseguita.", "success");
                    return;
                }

                events.Record(Stage.Uninstalling);
                LogState.Text = "IN CORSO";
                SetStatus("Rimozione selettiva in corso",
                    "Autorizza l'eventuale richiesta UAC per le code confermate.", "working");
                SelectiveQueueResult[] results;
                try
                {
                    results = await SelectiveRemovalService.RemoveAsync(settings, approved);
                }
                catch (Exception removalError)
                {
                    // If removal throws, every approved queue is reported as not removed with the
                    // failure message, so the summary still lists each queue.
                    var failure = Messages.For(removalError is InstallerException removalInstallerError
                        ? removalInstallerError.Code
                        : ErrorCode.UninstallFailed);
                    results = approved.Queues.Select(q => new SelectiveQueueResult(q.QueueId, q.Name, "Non rimossa",
                        new[] { "Assenza della coda e pulizia delle risorse non verificate" },
                        Array.Empty<string>(), failure)).ToArray();
                }
                var summary = string.Join("\n\n", results.Select(o => o.Description));
                // Verified only with one result per approved queue and every result complete. For
                // example, three approved queues with two results, or one incomplete result, are
                // not verified.
                var verified = results.Length == approved.Queues.Length && results.All(o => o.Complete);
                personalChecks = null;
                // The current snapshot no longer reflects the machine after removal, so it becomes
                // the "before" side and is cleared.
                previousSnapshot = currentSnapshot;
                currentSnapshot = null;
                DebugSummary.Text = summary;
                events.Record(Stage.UninstallComplete, verified ? null : ErrorCode.PostVerificationFailed);
                LogState.Text = verified ? "COMPLETATO" : "DA CONTROLLARE";
                SetStatus(verified ? "Rimozione selettiva verificata" : "Rimozione selettiva da controllare",
                    summary, verified ? "success" : "error");
                return;
            }

            var plan = await RemovalService.PreviewAsync(settings, false);
            DebugSummary.Text = plan.Description;
            // If a close was requested during the preview, no dialog is shown; the finally block
            // ends busy and the window then closes.
            if (closeWhenIdle) return;
            // Nothing to remove and nothing blocking it counts as success without running removal.
            if (!plan.HasWork && plan.BlockedCode is null)
            {
                events.Record(Stage.UninstallComplete);
                LogState.Text = "GIÀ ASSENTE";
                SetStatus("Nulla da rimuovere", "Driver, code, porte e impostazioni MINETRA risultano già assenti.", "success");
                return;
            }
            if (plan.RequiresConfirmation)
            {
                var dialog = new RemovalWindow(plan) { Owner = this };
                if (dialog.ShowDialog() != true)
                {
                    events.Record(Stage.UninstallCancelled);
                    LogState.Text = "ANNULLATO";
                    SetStatus("Disinstallazione annullata", "Nessuna rimozione eseguita.", "success");
                    return;
                }
                // The dialog's SelectedPlan replaces the previewed plan, so only the confirmed
                // items are removed.
                plan = dialog.SelectedPlan;
            }
            // A blocked plan ends here with its own code, or UninstallIncomplete, through the
            // catch block below.
            if (!plan.CanProceed)
                throw new InstallerException(plan.BlockedCode ?? ErrorCode.UninstallIncomplete);

            events.Record(Stage.Uninstalling);
            LogState.Text = "IN CORSO";
            SetStatus("Disinstallazione in corso",
                "Autorizza l'eventuale richiesta UAC. Verranno rimossi solo gli elementi confermati.", "working");
            var result = await RemovalService.RemoveAsync(settings, plan, true);
            personalChecks = null;
            previousSnapshot = currentSnapshot;
            currentSnapshot = null;
            // Name and code are cleared only once the queue is confirmed absent.
            if (result.QueueAbsent)
            {
                Account.Clear();
                UserName.Clear();
            }
            var text = "Coda e impostazioni globali: " + YesNo(result.QueueAbsent)
                + "\nPreferenze del tuo profilo: " + YesNo(result.UserPreferencesCleared)
                + "\nDriver registrati: " + YesNo(result.DriverRemoved)
                + "\nPacchetti Driver Store: " + YesNo(result.PackageRemoved)
                + "\nTutte le porte coinvolte: " + YesNo(result.PortRemoved)
                + "\nCache e configurazione del tool: " + YesNo(result.StorageRemoved)
                + (result.DriverFilesRemoved
                    ? "\nCopie locali dei file driver: eliminate."
                    : "\nCopie locali dei file driver ancora da verificare: " + result.DriverFilesRemaining)
                + (result.SpoolerRestarted ? "\nServizio di stampa riavviato con tutte le code vuote." : "")
                + (result.IsolatedHostsClosed > 0
                    ? "\nComponenti isolati Kyocera chiusi: " + result.IsolatedHostsClosed + "."
                    : "")
                + (result.RestartRequired ? "\nWindows richiede un riavvio: il ripristino non è ancora completo." : "");
            DebugSummary.Text = text;
            // An incomplete result is recorded as UninstallIncomplete, which keeps the log label
            // at "DA CONTROLLARE".
            events.Record(Stage.UninstallComplete, result.Complete ? null : ErrorCode.UninstallIncomplete);
            var incomplete = !result.Complete;
            LogState.Text = incomplete ? "DA CONTROLLARE" : "COMPLETATO";
            SetStatus(incomplete ? "Ripristino non ancora completo" : "Ripristino completo verificato",
                text, incomplete ? "error" : "success");
        }
        catch (Exception error)
        {
            ShowFailure(error);
            LogState.Text = "DA CONTROLLARE";
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Shifts current to previous before the new read, so two captures in a row give CompareClick a
    /// before and after pair.
    /// </summary>
    private async void CaptureClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            previousSnapshot = currentSnapshot;
            // Cleared so the summary reports that personal data was not compared with this
            // capture.
            personalChecks = null;
            currentSnapshot = await ReadOnlyVerification.RunAsync(SelectedSettings());
            DebugSummary.Text = currentSnapshot.ToItalian() + "\n\n" + ChecksText(personalChecks);
        }
        catch (Exception error) { ShowFailure(error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Equality uses ReadOnlyVerification's == operator, so that type decides what counts as a
    /// difference.
    /// </summary>
    private void CompareClick(object sender, RoutedEventArgs e)
    {
        DebugSummary.Text = previousSnapshot is null || currentSnapshot is null
            ? "Servono due acquisizioni nella stessa sessione."
            : previousSnapshot == currentSnapshot
                ? "Nessuna differenza nei controlli pubblici tra le due acquisizioni. I codici non sono inclusi nel confronto."
                : "Sono cambiate le verifiche pubbliche:\n\nPRIMA\n" + previousSnapshot.ToItalian()
                    + "\n\nDOPO\n" + currentSnapshot.ToItalian();
    }

    /// <summary>
    /// Writes both snapshots and the personal checks as indented JSON, with unset values written as
    /// null. Cancelling the dialog writes nothing, and write errors go to ShowFailure.
    /// </summary>
    private void ExportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Report JSON|*.json",
            FileName = "Verifica_MINETRA.json"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(
                new { Version = "0.2.7-rc1", Before = previousSnapshot, After = currentSnapshot,
                    Preferences = personalChecks, XpsWarningShown = false, WindowsPrint32Warning = false, RestartPerformed = false },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error) { ShowFailure(error); }
    }
    /// <summary>
    /// Label for a single check result in ChecksText.
    /// </summary>
    internal static string Yes(bool value) => value ? "OK" : "NON CONFORME";
    /// <summary>
    /// Label for each removal item in the uninstall summary.
    /// </summary>
    internal static string YesNo(bool done) => done ? "RIMOSSO / GIÀ ASSENTE" : "ANCORA PRESENTE / DA CONTROLLARE";
}
