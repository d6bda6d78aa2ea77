/*
 * Dialog that lists print queues from an injected loader and lets the user tick the selectable
 * ones. It asks an injected previewer for a removal plan and closes with DialogResult true only
 * after that plan is acknowledged. Any change to the ticks, the row filter or the inventory
 * discards the plan and clears every acknowledgement, so a confirmation always refers to the plan
 * currently shown. A busy flag set during loading or previewing disables refresh, filter, queue
 * choices and review through UpdateActions, which runs after each state change. The caller reads
 * ApprovedPlan once the dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Minetra.Collector;

namespace Minetra.Windows;

internal sealed class SelectiveRemovalWindow : Window
{
    /// <summary>
    /// inventory keeps the last loaded queues. rows and QueueChoices are rebuilt from it on every
    /// render.
    /// </summary>
    private SelectiveQueue[] inventory = Array.Empty<SelectiveQueue>(); private readonly StackPanel rows; private readonly TextBlock summary;
    /// <summary>
    /// Any exception from load or preview is caught and shown as a message in summary rather than
    /// rethrown.
    /// </summary>
    private readonly Func<Task<SelectiveQueue[]>> load; private readonly Func<string[], Task<SelectiveRemovalPlan>> preview;
    private bool busy; internal Button RefreshButton { get; } = new() { Content = "Aggiorna elenco", Padding = new Thickness(12,7,12,7) };
    internal Button ReviewButton { get; } = new() { Content = "Controlla selezione…", IsEnabled = false, Padding = new Thickness(12,7,12,7) };
    internal Button RemoveButton { get; } = new() { Content = "Rimuovi le code confermate", IsEnabled = false, Padding = new Thickness(12,7,12,7) };
    internal CheckBox ShowOthers { get; } = new() { Content = "Mostra anche le altre stampanti", Margin = new Thickness(0,10,0,10) };
    internal CheckBox Acknowledgement { get; } = new() { Content = new TextBlock { Text = "Confermo esplicitamente la rimozione delle sole code elencate nel riepilogo.", TextWrapping = TextWrapping.Wrap }, IsEnabled = false, Margin = new Thickness(0,10,0,10) };
    internal CheckBox DefaultAcknowledgement { get; } = new() { Content = new TextBlock { Text = "Confermo anche la rimozione della stampante predefinita indicata nel riepilogo. Windows potrà scegliere un’altra predefinita.", TextWrapping = TextWrapping.Wrap }, IsEnabled = false, Visibility = Visibility.Collapsed, Margin = new Thickness(0,0,0,10) };
    internal CheckBox UnverifiedQueuesAcknowledgement { get; } = new() { Content = new TextBlock { Text = "Confermo la rimozione delle code non riconosciute come MINETRA elencate nel riepilogo, dopo averne controllato i motivi.", TextWrapping = TextWrapping.Wrap }, IsEnabled = false, Visibility = Visibility.Collapsed, Margin = new Thickness(0,0,0,10) };
    internal List<CheckBox> QueueChoices { get; } = new();
    /// <summary>
    /// Assigned only by a successful preview and reset to null by InvalidatePlan.
    /// </summary>
    internal SelectiveRemovalPlan? ApprovedPlan { get; private set; }

    internal SelectiveRemovalWindow(Func<Task<SelectiveQueue[]>> load, Func<string[], Task<SelectiveRemovalPlan>> preview)
    {
        rows = new StackPanel(); summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        this.load = load; this.preview = preview;
        Title = "Rimozione forzata selettiva MINETRA"; Width = 920; Height = 740; MinWidth = 360; MinHeight = 320; FontFamily = new FontFamily("Segoe UI"); FontSize = 13; Background = new SolidColorBrush(Color.FromRgb(247, 249, 251)); Icon = Application.Current?.MainWindow?.Icon; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel dialog = new() { Margin = new Thickness(18) };
        WrapPanel actions = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; DockPanel.SetDock(actions, Dock.Bottom);
        Button cancel = new() { Content = "Annulla", IsCancel = true, Padding = new Thickness(12,7,12,7) };
        foreach (Button button in new[] { cancel, RefreshButton, ReviewButton, RemoveButton }) { button.Margin = new Thickness(4); actions.Children.Add(button); }
        dialog.Children.Add(actions);
        StackPanel content = new();
        content.Children.Add(new TextBlock { Text = "Seleziona le code da rimuovere", FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = "Seleziona una o più code. Sono selezionabili le code MINETRA/Kyocera, quelle con la stessa porta, IP/host o driver e quelle con configurazione incompleta. Ogni riga ne indica i motivi. Le altre restano in grigio. Nessuna selezione iniziale. Le code condivise, remote, di sistema e con identità non verificabile restano protette.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,0) });
        content.Children.Add(ShowOthers); content.Children.Add(rows); content.Children.Add(summary); content.Children.Add(Acknowledgement); content.Children.Add(DefaultAcknowledgement); content.Children.Add(UnverifiedQueuesAcknowledgement);
        dialog.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Content = dialog;
        RefreshButton.Click += async (_, _) => await RefreshAsync(); ReviewButton.Click += async (_,_) => await ReviewAsync(); ShowOthers.Checked += (_,_) => RenderRows(); ShowOthers.Unchecked += (_,_) => RenderRows();
        Acknowledgement.Checked += (_,_) => UpdateActions(); Acknowledgement.Unchecked += (_,_) => UpdateActions();
        DefaultAcknowledgement.Checked += (_,_) => UpdateActions(); DefaultAcknowledgement.Unchecked += (_,_) => UpdateActions();
        UnverifiedQueuesAcknowledgement.Checked += (_,_) => UpdateActions(); UnverifiedQueuesAcknowledgement.Unchecked += (_,_) => UpdateActions();
        // CanConfirmRemoval is checked again on click instead of relying on IsEnabled. Setting
        // DialogResult closes the window.
        RemoveButton.Click += (_, _) => { if (CanConfirmRemoval) DialogResult = true; };
        // The first inventory load runs when the window appears, not in the constructor.
        Loaded += async (_, _) => await RefreshAsync();
        placement = new(this, 920, 740, 320, 360, false);
        placement.Attach();
    }

    private readonly WindowPlacement placement;

    private void InvalidatePlan()
    {
        // Clears the plan and all three acknowledgements together, so a tick given for an earlier
        // plan cannot carry over to a new one.
        ApprovedPlan = null; Acknowledgement.IsChecked = DefaultAcknowledgement.IsChecked = UnverifiedQueuesAcknowledgement.IsChecked = false; summary.Text = ""; UpdateActions();
    }
    /// <summary>
    /// Each extra acknowledgement is needed only when the plan flags its case. For example, a plan
    /// that removes the default printer but no unverified queues needs Acknowledgement and
    /// DefaultAcknowledgement checked.
    /// </summary>
    private bool CanConfirmRemoval => !busy && ApprovedPlan is not null && Acknowledgement.IsChecked == true && (!ApprovedPlan.RemovesDefaultPrinter || DefaultAcknowledgement.IsChecked == true) && (!ApprovedPlan.RemovesUnverifiedQueues || UnverifiedQueuesAcknowledgement.IsChecked == true);

    private void UpdateActions()
    {
        // Queue boxes are re-enabled only when their queue's CanSelect holds, so unselectable rows
        // stay disabled after busy clears. Review needs at least one ticked row.
        RefreshButton.IsEnabled = !busy; ShowOthers.IsEnabled = !busy; foreach (CheckBox choice in QueueChoices) choice.IsEnabled = !busy && ((SelectiveQueue)choice.Tag).CanSelect; ReviewButton.IsEnabled = !busy && QueueChoices.Any(c => c.IsChecked == true);
        Acknowledgement.IsEnabled = !busy && ApprovedPlan is not null; DefaultAcknowledgement.Visibility = ApprovedPlan?.RemovesDefaultPrinter == true ? Visibility.Visible : Visibility.Collapsed; DefaultAcknowledgement.IsEnabled = !busy && ApprovedPlan?.RemovesDefaultPrinter == true;
        UnverifiedQueuesAcknowledgement.Visibility = ApprovedPlan?.RemovesUnverifiedQueues == true ? Visibility.Visible : Visibility.Collapsed; UnverifiedQueuesAcknowledgement.IsEnabled = !busy && ApprovedPlan?.RemovesUnverifiedQueues == true; RemoveButton.IsEnabled = CanConfirmRemoval;
    }

    internal void SetInventory(SelectiveQueue[] value) { inventory = value; RenderRows(); }
    private void RenderRows()
    {
        // Rebuilding the rows drops every tick, so no tick survives a refresh or a filter change.
        InvalidatePlan(); rows.Children.Clear(); QueueChoices.Clear();
        // Associated or selectable queues always appear, and the others appear only while
        // ShowOthers is checked.
        foreach (SelectiveQueue queue in inventory.Where(q => q.Associated || q.CanSelect || ShowOthers.IsChecked == true))
        {
            // An empty address or queue ID shows a placeholder. The default, reasons and
            // protection lines appear only when they apply.
            TextBlock label = new() { Text = $"{queue.Name}\nDriver: {queue.DriverName}   Porta: {queue.PortName}\nIP/host: {(queue.Address.Length > 0 ? queue.Address : "non disponibile")}   Stato: {queue.Status}\n{queue.Association}{(queue.IsDefault ? "\nPredefinita Windows" : "")}{(queue.SelectionReasons.Length > 0 ? "\nMotivi: " + queue.SelectionReasons : "")}{(queue.Protection.Length > 0 ? "\nProtetta: " + queue.Protection : "")}\nID Windows: {(queue.QueueId.Length > 0 ? queue.QueueId : "non disponibile")}", TextWrapping = TextWrapping.Wrap };
            CheckBox choice = new() { Content = label, Tag = queue, IsChecked = false, IsEnabled = queue.CanSelect, Margin = new Thickness(8) };
            // Tag keeps the queue so UpdateActions and ReviewAsync can read its CanSelect and
            // QueueId back.
            choice.Checked += (_, _) => InvalidatePlan(); choice.Unchecked += (_, _) => InvalidatePlan(); QueueChoices.Add(choice);
            rows.Children.Add(new Border { Child = choice, Background = queue.Associated ? new SolidColorBrush(Color.FromRgb(232,243,255)) : Brushes.White, Margin = new Thickness(0,0,0,8), CornerRadius = new CornerRadius(5) });
        }
        // Shown when the filter leaves no rows, including after a failed load.
        if (rows.Children.Count == 0) rows.Children.Add(new TextBlock { Text = "Nessuna coda MINETRA o Kyocera selezionabile rilevata. Puoi visualizzare le altre stampanti o aggiornare l’elenco.", TextWrapping = TextWrapping.Wrap });
        UpdateActions();
    }
    internal async Task RefreshAsync()
    {
        InvalidatePlan(); busy = true; UpdateActions();
        // On failure the inventory is emptied so stale rows cannot be ticked. The error text is
        // set after SetInventory because its InvalidatePlan clears summary.
        try { SetInventory(await load()); } catch { SetInventory(Array.Empty<SelectiveQueue>()); summary.Text = "Impossibile aggiornare l’inventario. Verifica il servizio di stampa e i permessi, poi riprova."; } finally { busy = false; UpdateActions(); }
    }
    internal async Task ReviewAsync()
    {
        // The selection is sent as queue IDs, so the plan is built from queue identities rather
        // than row positions.
        string[] selected = QueueChoices.Where(c => c.IsChecked == true).Select(c => ((SelectiveQueue)c.Tag).QueueId).ToArray();
        // With nothing ticked, the earlier plan is still discarded and no preview runs.
        InvalidatePlan(); if (selected.Length == 0) return; busy = true; UpdateActions();
        // If preview throws, ApprovedPlan stays null because it was cleared above and is assigned
        // only on success, so removal cannot be confirmed.
        try { ApprovedPlan = await preview(selected); summary.Text = ApprovedPlan.Description; } catch { summary.Text = "La selezione non è più valida o non è verificabile. Aggiorna l’elenco e controlla nuovamente le code."; } finally { busy = false; UpdateActions(); }
    }
}
