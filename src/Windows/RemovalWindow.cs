/*
 * Builds the confirmation dialog for full printer removal in code. It shows the plan's description
 * and an acknowledgement checkbox. The remove button stays disabled until the plan can proceed,
 * allows full removal and the box is checked. Clicking it sets DialogResult to true, while the
 * cancel button closes the dialog through IsCancel. SelectedPlan returns the plan passed to the
 * constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Minetra.Collector;
using Minetra.Core;

namespace Minetra.Windows;

internal sealed class RemovalWindow : Window
{
    private readonly WindowPlacement placement;
    /// <summary>
    /// Its checked state is one of the three conditions that gate RemoveButton.
    /// </summary>
    internal CheckBox Acknowledgement { get; } = new CheckBox { Margin = new Thickness(0, 10, 0, 12) };
    /// <summary>
    /// Starts disabled; only UpdateState enables it.
    /// </summary>
    internal Button RemoveButton { get; } = new Button
    {
        Content = "Rimuovi completamente",
        Background = new SolidColorBrush(Color.FromRgb(181, 47, 47)),
        Foreground = Brushes.White,
        Padding = new Thickness(18, 8, 18, 8),
        MinHeight = 36,
        IsEnabled = false
    };
    internal RemovalPlan SelectedPlan { get; private set; }

    internal RemovalWindow(RemovalPlan plan)
    {
        SelectedPlan = plan;
        Title = "Rimuovi completamente la stampante MINETRA";
        Width = 660; Height = 620; MinWidth = 360; MinHeight = 300;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(247, 249, 251));
        // Borrows the main window's icon when an application and a main window exist; otherwise
        // the default icon remains.
        Icon = Application.Current?.MainWindow?.Icon;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(18) };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The actions panel is added first and docked to the bottom, so the scroll viewer added
        // last fills the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        var cancel = new Button
        {
            Content = "Annulla", IsCancel = true,
            Padding = new Thickness(18, 8, 18, 8),
            MinHeight = 36,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Reuses the main window's implicit Button style if one is found, so both buttons match
        // the app; otherwise they keep the default look.
        var buttonStyle = Application.Current?.MainWindow?.TryFindResource(typeof(Button)) as Style;
        if (buttonStyle != null)
        {
            RemoveButton.Style = buttonStyle;
            cancel.Style = buttonStyle;
        }
        actions.Children.Add(cancel);
        actions.Children.Add(RemoveButton);
        root.Children.Add(actions);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Controlla cosa verrà rimosso", FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        stack.Children.Add(new TextBlock { Text = SelectedPlan.Description, TextWrapping = TextWrapping.Wrap });
        Acknowledgement.Content = new TextBlock
        {
            Text = "Confermo la rimozione degli elementi elencati. Per liberare i file autorizzo anche il riavvio del servizio di stampa e la chiusura dei soli componenti dedicati del driver Kyocera, se necessari e solo quando tutte le code risultano vuote.",
            TextWrapping = TextWrapping.Wrap
        };
        // A plan that cannot proceed disables the checkbox, so the remove button can never become
        // enabled.
        Acknowledgement.IsEnabled = SelectedPlan.CanProceed;
        stack.Children.Add(Acknowledgement);
        root.Children.Add(new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;

        // Both events recompute the state, so unchecking after checking disables the button again.
        Acknowledgement.Checked += (_, _) => UpdateState();
        Acknowledgement.Unchecked += (_, _) => UpdateState();
        // Setting DialogResult closes a modally shown dialog and reports the confirmation to the
        // caller.
        RemoveButton.Click += (_, _) => DialogResult = true;
        // Receives the same dimensions set above and is attached only after the content is built.
        placement = new WindowPlacement(this, 660, 620, 300, 360, false);
        placement.Attach();
    }

    /// <summary>
    /// FullRemoval is checked here as well as in RemoveAsync, so a partial plan cannot be
    /// confirmed.
    /// </summary>
    private void UpdateState() => RemoveButton.IsEnabled =
        SelectedPlan.CanProceed && SelectedPlan.FullRemoval && Acknowledgement.IsChecked == true;
}
