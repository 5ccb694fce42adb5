/*
 * Rule rows are string dictionaries keyed by each column's FieldName, held in an observable
 * collection bound to the DataGrid, so adds and deletes repaint the grid and the empty-state text.
 * Configure must run before loading, saving or adding: it stores the locale, type-selector flag
 * and column list, then rebuilds the grid columns and the add-rule inputs from that list.
 * LoadFromJson and ToJsonConfig hand those same columns and that flag to RuleListJsonSerializer,
 * so parsing and building share one schema. New rows come from the add form, and a delete button
 * finds its row through Tag.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Controls;

// Config form for rule-list settings. Each instance is configured by the host with an ordered
// RuleColumnDef list; it builds its own column headers + add-rule row from that list. The only
// per-type difference is the leading type selector, gated on _showTypeSelector.
public partial class RuleListEditor : UserControl
{
    private readonly ObservableCollection<Dictionary<string, string>> _rows = new();
    /// <summary>
    /// Maps each column's FieldName to its add-form input. AddRuleButton_Click looks inputs up by
    /// column, so this map must be rebuilt whenever _columns changes.
    /// </summary>
    private readonly Dictionary<string, Control> _addRuleControls = new();
    private bool _showTypeSelector;
    private IReadOnlyList<RuleColumnDef> _columns = Array.Empty<RuleColumnDef>();
    private LocaleCatalog? _locale;

    public RuleListEditor()
    {
        InitializeComponent();
        RulesGrid.ItemsSource = _rows;
        // Fires on Add, Remove and Clear, so the no-rules text follows every row change, including
        // the Clear in LoadFromJson.
        _rows.CollectionChanged += (_, __) => UpdateEmptyState();
    }

    public bool EnableChecked
    {
        get => EnableCheck.IsChecked == true;
        set => EnableCheck.IsChecked = value;
    }

    // Selected in-type index; 0 when nothing is selected.
    public int TypeValue
    {
        get => TypeCombo.SelectedIndex >= 0 ? TypeCombo.SelectedIndex : 0;
        set => TypeCombo.SelectedIndex = value;
    }

    public void Configure(LocaleCatalog locale, bool showTypeSelector, IReadOnlyList<RuleColumnDef> columns)
    {
        _locale = locale;
        _showTypeSelector = showTypeSelector;
        _columns = columns;

        TypeRow.Visibility = showTypeSelector ? Visibility.Visible : Visibility.Collapsed;
        // Forces a default only when nothing is selected, so a selection made before Configure
        // survives it.
        if (showTypeSelector && TypeCombo.SelectedIndex < 0)
        {
            TypeCombo.SelectedIndex = 0;
        }

        BuildGridColumns(locale);
        BuildAddRuleForm(locale);
        UpdateEmptyState();
    }

    // Seeds the editor from a plugin config.
    public void LoadFromJson(JsonElement config)
    {
        // Reads with the stored columns and flag, so Configure has to have run first for rows to
        // get the intended fields.
        var (enable, typeValue, rows) = RuleListJsonSerializer.ParseConfig(config, _columns, _showTypeSelector);
        EnableChecked = enable;
        // The parsed type is applied only when the selector is shown and the config supplied one;
        // otherwise the current combo index stays.
        if (_showTypeSelector && typeValue.HasValue)
        {
            TypeValue = typeValue.Value;
        }

        _rows.Clear();
        foreach (var row in rows)
        {
            _rows.Add(row);
        }
        UpdateEmptyState();
    }

    public JsonObject ToJsonConfig()
    {
        // Without the selector, null is passed instead of the combo index.
        var typeValue = _showTypeSelector ? TypeValue : (int?)null;
        return RuleListJsonSerializer.BuildConfig(EnableChecked, typeValue, _columns, _rows);
    }

    private void BuildGridColumns(LocaleCatalog locale)
    {
        RulesGrid.Columns.Clear();
        foreach (var col in _columns)
        {
            // A binding path of "[" + FieldName + "]" is an indexer path, so each cell shows
            // row[FieldName] from its dictionary. The cells are read-only; rows change only
            // through the add form and delete buttons.
            RulesGrid.Columns.Add(new DataGridTextColumn
            {
                Header = locale.Get(col.HeaderLocKey),
                Binding = new System.Windows.Data.Binding("[" + col.FieldName + "]"),
                IsReadOnly = true,
            });
        }
        // Delete-action template column — the template lives in this control's resources; the
        // button carries its row in Tag.
        RulesGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = locale.Get("apConfigTab.security.colActions"),
            CellTemplate = (DataTemplate)Resources["DeleteButtonCellTemplate"],
        });
    }

    // Add rule = one plain labeled control per column + an explicit Add button.
    private void BuildAddRuleForm(LocaleCatalog locale)
    {
        AddRuleFieldsPanel.Children.Clear();
        _addRuleControls.Clear();
        foreach (var col in _columns)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            cell.Children.Add(new TextBlock
            {
                Text = locale.Get(col.HeaderLocKey),
                Margin = new Thickness(0, 0, 0, 2),
            });
            // ProtocolEnum columns get a combo with three fixed choices, "tcp" preselected; every
            // other field type gets a free-text box.
            Control input = col.FieldType == RuleFieldType.ProtocolEnum ? BuildProtocolCombo() : new TextBox { Width = 140 };
            cell.Children.Add(input);
            AddRuleFieldsPanel.Children.Add(cell);
            _addRuleControls[col.FieldName] = input;
        }
    }

    private static ComboBox BuildProtocolCombo()
    {
        var combo = new ComboBox { Width = 140 };
        combo.Items.Add(new ComboBoxItem { Content = "tcp" });
        combo.Items.Add(new ComboBoxItem { Content = "udp" });
        combo.Items.Add(new ComboBoxItem { Content = "tcp+udp" });
        combo.SelectedIndex = 0;
        return combo;
    }

    // Reads an add-rule input's current entry.
    private static string ReadControlValue(Control control) => control switch
    {
        TextBox tb => tb.Text.Trim(),
        ComboBox cb when cb.SelectedItem is ComboBoxItem item => item.Content?.ToString() ?? string.Empty,
        _ => string.Empty,
    };

    private void AddRuleButton_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;
        var row = new Dictionary<string, string>();
        foreach (var col in _columns)
        {
            var value = ReadControlValue(_addRuleControls[col.FieldName]);
            // Text is trimmed first, so a value of "  " counts as empty. The method returns at the
            // first missing required field, before anything is added, so a partial row never
            // reaches the grid.
            if (col.IsRequired && string.IsNullOrEmpty(value))
            {
                ValidationText.Text = _locale!.Get("apConfigTab.security.fieldRequired");
                return;
            }
            row[col.FieldName] = value;
        }
        // Every new row also carries an "enable" key set to "True", beside the column fields.
        row["enable"] = "True";
        _rows.Add(row);

        // Clear the add form for the next rule.
        foreach (var control in _addRuleControls.Values)
        {
            switch (control)
            {
                case TextBox tb:
                    tb.Text = string.Empty;
                    break;
                case ComboBox cb:
                    // Combos return to index 0, which is "tcp" for protocol inputs.
                    cb.SelectedIndex = 0;
                    break;
            }
        }
    }

    private void DeleteRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's row dict travels in Tag.
        if (sender is FrameworkElement fe && fe.Tag is Dictionary<string, string> row)
        {
            // Dictionaries compare by reference here, so only the clicked instance is removed even
            // if another row holds identical values.
            _rows.Remove(row);
        }
    }

    private void UpdateEmptyState()
    {
        NoRulesText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
