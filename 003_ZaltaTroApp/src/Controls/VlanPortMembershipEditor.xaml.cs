/*
 * Edits one port's VLAN membership. The host fills the grid through ShowPorts, and an edit button
 * copies a row's port, PVID and mode into the form. Save parses the form into a VlanPortUpdate
 * raised through SaveRequested. The control does no device I/O itself: LoadRequested and
 * SaveRequested hand that work to the host, which reports back through ShowResult.
 */
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Config;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Controls;

public partial class VlanPortMembershipEditor : UserControl
{
    public VlanPortMembershipEditor()
    {
        InitializeComponent();
    }

    public event EventHandler? LoadRequested;
    public event EventHandler<VlanPortUpdate>? SaveRequested;

    public void ShowPorts(IReadOnlyList<VlanMembershipPortResult> ports)
    {
        VlanMembershipGrid.ItemsSource = ports;
        VlanMembershipResultText.Text = string.Empty;
    }

    public void ShowResult(string message)
    {
        VlanMembershipResultText.Text = message;
    }

    public void ClearResult()
    {
        VlanMembershipResultText.Text = string.Empty;
    }

    private void LoadButton_Click(object sender, RoutedEventArgs e)
    {
        LoadRequested?.Invoke(this, EventArgs.Empty);
    }

    private void EditPortButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be an int port number, and anything else is ignored. The first row
        // in the current ItemsSource with that port is used.
        if (sender is not Button { Tag: int port }) return;
        var source = VlanMembershipGrid.ItemsSource as IEnumerable<VlanMembershipPortResult>;
        var membership = source?.FirstOrDefault(p => p.Port == port);
        if (membership is null) return;

        VlanMembershipPortNumberBox.Text = port.ToString();
        VlanMembershipPvidBox.Text = membership.Pvid?.ToString() ?? string.Empty;
        VlanMembershipModeBox.SelectedIndex = ModeToComboIndex(membership.Mode);
        VlanMembershipResultText.Text = string.Empty;
    }

    /// <summary>
    /// Modes 1, 2 and 3 map to combo indexes 0, 1 and 2; null or any other value gives -1, which
    /// clears the selection. For example, mode 2 selects the second item.
    /// </summary>
    internal static int ModeToComboIndex(int? mode) => mode switch
    {
        1 => 0,
        2 => 1,
        3 => 2,
        _ => -1
    };

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        VlanMembershipResultText.Text = string.Empty;

        if (!int.TryParse(VlanMembershipPortNumberBox.Text, out var port))
        {
            VlanMembershipResultText.Text = L("apConfigTab.security.fieldRequired", "This field is required.");
            return;
        }

        // A blank or non-numeric PVID becomes null rather than an error; only the port number is
        // required.
        int? pvid = int.TryParse(VlanMembershipPvidBox.Text, out var p) ? p : null;

        int? mode = null;
        // The mode comes from the selected item's string Tag, not its index, so the Tags must stay
        // in line with ModeToComboIndex.
        if (VlanMembershipModeBox.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var m))
            mode = m;

        var update = new VlanPortUpdate(Port: port, Pvid: pvid, Mode: mode);
        SaveRequested?.Invoke(this, update);
    }

    /// <summary>
    /// The English fallback is used only when no catalog is loaded; with a catalog,
    /// catalog.Get(key) is returned as is.
    /// </summary>
    internal static string L(string key, string englishFallback)
    {
        var catalog = LocKeyExtension.Catalog;
        return catalog is not null ? catalog.Get(key) : englishFallback;
    }
}
