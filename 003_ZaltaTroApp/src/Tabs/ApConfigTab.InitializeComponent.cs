/*
 * Builds the whole ApConfigTab interface in code. Every control is a readonly field created when
 * the tab is constructed, and InitializeComponent only arranges those instances, gives them
 * captions and subscribes their click, selection and check handlers. The header is stacked in a
 * scrolling root panel: fleet bar, device picker, device ID with its routing choice, status, mode
 * toggle, category and sub-tab bars, and the per-category device ID boxes. Each feature section is
 * a Grid wrapping a StackPanel that AddSection drops into the shared SubTabContentHost grid.
 * FillOptions then fills the fixed combo boxes with text/tag pairs, and BuildRowActions adds the
 * per-row delete buttons and the group member template.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Services;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// One instance of each service object is created per tab, by field initializers that run
    /// before the constructor body and so before any handler subscribed in InitializeComponent can
    /// fire.
    /// </summary>
    private readonly AcCloudService _cloudService = new();
    private readonly GlobalSettingsStore _globalSettings = new();
    /// <summary>
    /// This building code neither reads nor changes the category, mode or wildcard fields, so they
    /// keep these starting values until other members of the class assign them.
    /// </summary>
    private string _activeCategory = "network";
    private bool _isLiveConfigMode = false;
    private string _snWildcard = "";

    // Fleet and device selection
    internal readonly Button LoadFleetButton = new();
    /// <summary>
    /// Every control is created by its field initializer, so each one already exists from
    /// construction on, before InitializeComponent places it. Readonly fixes which instance the
    /// field holds, not that instance's state, and internal lets other code in the assembly reach
    /// the controls directly.
    /// </summary>
    internal readonly Button DiscoverDevicesButton = new();
    /// <summary>
    /// The three summary TextBlocks are placed in the fleet bar with no text set here; they stay
    /// blank until something assigns their Text.
    /// </summary>
    internal readonly TextBlock SummaryTotalText = new();
    internal readonly TextBlock SummaryOnlineText = new();
    internal readonly TextBlock SummaryOfflineText = new();
    /// <summary>
    /// The device picker gets its SelectionChanged handler in BuildHeader but no items or
    /// ItemsSource here, so it starts empty and no selection event fires during construction.
    /// </summary>
    internal readonly ListBox DevicePickerListBox = new();
    internal readonly TextBlock SelectedDeviceTitleText = new();
    internal readonly TextBlock SelectedDeviceMetaText = new();
    internal readonly TextBox DeviceIdBox = new();
    internal readonly Button LoadButton = new();
    internal readonly TextBlock RoutingText = new();
    /// <summary>
    /// Both routing radios join the group "Route", so checking one unchecks the other. Neither
    /// starts checked, which means no routing choice exists until the user or code sets IsChecked.
    /// </summary>
    internal readonly RadioButton DeviceIdRouteRadio = new();
    internal readonly RadioButton MacRouteRadio = new();
    internal readonly TextBlock StatusText = new();
    internal readonly ProgressBar BusyBar = new();
    /// <summary>
    /// Checked and Unchecked both go to ModeToggle_Changed, so the handler runs on every flip in
    /// either direction. Nothing here sets IsChecked, so it starts unchecked and raises neither
    /// event during construction.
    /// </summary>
    internal readonly ToggleButton ModeToggle = new();
    /// <summary>
    /// CategoryBar and SubTabBar are placed empty below the mode toggle; this code adds no buttons
    /// to either.
    /// </summary>
    internal readonly WrapPanel CategoryBar = new();
    internal readonly WrapPanel SubTabBar = new();
    /// <summary>
    /// The four category device selectors differ in shape. Network and Wireless are Borders whose
    /// single Child is the ID box, with no caption. Security and Services are StackPanels that get
    /// a "Device ID" caption above the box through AddField.
    /// </summary>
    internal readonly Border NetworkCategoryDeviceSelector = new();
    internal readonly TextBox NetworkDeviceIdBox = new();
    internal readonly StackPanel SecurityCategoryDeviceSelector = new();
    internal readonly TextBox SecurityDeviceIdBox = new();
    internal readonly Border WirelessCategoryDeviceSelector = new();
    internal readonly TextBox WirelessDeviceIdBox = new();
    internal readonly StackPanel ServicesCategoryDeviceSelector = new();
    internal readonly TextBox ServicesDeviceIdBox = new();
    /// <summary>
    /// SubTabContentHost is one Grid with no row or column definitions. Every section Grid added by
    /// AddSection, and finally the placeholder text, therefore share its single cell and overlap.
    /// Which one is seen depends on each element's Visibility, and at equal ZIndex later children
    /// draw above earlier ones.
    /// </summary>
    internal readonly Grid SubTabContentHost = new();

    // Device ID push
    internal readonly Grid DeviceIdTabPushPanel = new();
    /// <summary>
    /// The tab push panel takes a free-form tab name and a JSON string from plain TextBoxes; no
    /// parsing or validation happens while the layout is built.
    /// </summary>
    internal readonly TextBox TabNameBox = new();
    internal readonly TextBox ConfigJsonBox = new();
    internal readonly Button PushTabConfigButton = new();
    internal readonly Button ChangePasswordButton = new();
    /// <summary>
    /// PasswordBox keeps its text in Password, not Text, and Password cannot be data-bound, so
    /// handlers must read it from the control itself. The same holds for every PasswordBox field
    /// below.
    /// </summary>
    internal readonly PasswordBox NewDevicePasswordBox = new();

    // MAC section push
    internal readonly Grid MacSectionPushPanel = new();
    /// <summary>
    /// The MAC push fields come in 2g, 5g and 6g sets. The 6 GHz SSID, security and radio controls
    /// each sit inside their own card StackPanel together with an availability text, so a single
    /// Visibility change on a card hides or shows that whole band.
    /// </summary>
    internal readonly TextBox MacBox = new();
    internal readonly Button LoadMacConfigButton = new();
    internal readonly TextBlock MacConfigLoadedText = new();
    internal readonly TextBox Ssid2gBox = new();
    internal readonly CheckBox Ssid2gHiddenBox = new();
    internal readonly CheckBox Ssid2gClientIsolationBox = new();
    /// <summary>
    /// The per-band Enabled boxes are ComboBoxes with Off/On items tagged "0"/"1", not CheckBoxes,
    /// so their value is read from the selected item's Tag.
    /// </summary>
    internal readonly ComboBox Ssid2gEnabledBox = new();
    internal readonly TextBox Ssid2gVlanIdBox = new();
    internal readonly TextBox Ssid2gMaxClientsBox = new();
    internal readonly TextBox Ssid5gBox = new();
    internal readonly CheckBox Ssid5gHiddenBox = new();
    internal readonly CheckBox Ssid5gClientIsolationBox = new();
    internal readonly ComboBox Ssid5gEnabledBox = new();
    internal readonly TextBox Ssid5gVlanIdBox = new();
    internal readonly TextBox Ssid5gMaxClientsBox = new();
    internal readonly StackPanel MacSsid6gCard = new();
    internal readonly TextBlock Ssid6gAvailabilityText = new();
    internal readonly TextBox Ssid6gBox = new();
    internal readonly CheckBox Ssid6gHiddenBox = new();
    internal readonly CheckBox Ssid6gClientIsolationBox = new();
    internal readonly ComboBox Ssid6gEnabledBox = new();
    internal readonly TextBox Ssid6gVlanIdBox = new();
    internal readonly TextBox Ssid6gMaxClientsBox = new();
    internal readonly Button PushSsidButton = new();
    /// <summary>
    /// The security, radio, network and mesh panels are nested inside the MAC section content. They
    /// share MacSectionPushPanel's visibility as a whole, while each can still be hidden on its
    /// own.
    /// </summary>
    internal readonly StackPanel SecuritySectionPanel = new();
    internal readonly PasswordBox Ssid2gPasswordBox = new();
    /// <summary>
    /// Only the 2.4 GHz password has a strength bar and text. BuildDevicePushSections places them
    /// directly under that PasswordBox and wires its PasswordChanged event.
    /// </summary>
    internal readonly ProgressBar Ssid2gPasswordStrengthBar = new();
    internal readonly TextBlock Ssid2gPasswordStrengthText = new();
    internal readonly ComboBox Security2gEncryptionBox = new();
    internal readonly CheckBox Security2gIsolationBox = new();
    internal readonly PasswordBox Security5gPasswordBox = new();
    internal readonly ComboBox Security5gEncryptionBox = new();
    internal readonly CheckBox Security5gIsolationBox = new();
    internal readonly StackPanel MacSecurity6gCard = new();
    internal readonly TextBlock Security6gAvailabilityText = new();
    internal readonly PasswordBox Security6gPasswordBox = new();
    internal readonly ComboBox Security6gEncryptionBox = new();
    internal readonly CheckBox Security6gIsolationBox = new();
    internal readonly Button PushSecurityButton = new();
    internal readonly StackPanel RadioSectionPanel = new();
    internal readonly ComboBox MacRadio2gEnabledBox = new();
    internal readonly TextBox MacRadio2gChannelBox = new();
    internal readonly TextBox MacRadio2gBandwidthBox = new();
    internal readonly TextBox MacRadio2gTxPowerBox = new();
    internal readonly TextBox MacRadio2gMaxClientsBox = new();
    internal readonly TextBox MacRadio2gCountryBox = new();
    /// <summary>
    /// The PHY mode of each MAC radio band is shown in a read-only TextBlock placed without a
    /// caption. By contrast, RadioPhymodeBox in the sub-AP editor is a ComboBox that FillOptions
    /// leaves empty.
    /// </summary>
    internal readonly TextBlock MacRadio2gPhymodeText = new();
    internal readonly ComboBox MacRadio5gEnabledBox = new();
    internal readonly TextBox MacRadio5gChannelBox = new();
    internal readonly TextBox MacRadio5gBandwidthBox = new();
    internal readonly TextBox MacRadio5gTxPowerBox = new();
    internal readonly TextBox MacRadio5gMaxClientsBox = new();
    internal readonly TextBox MacRadio5gCountryBox = new();
    internal readonly TextBlock MacRadio5gPhymodeText = new();
    internal readonly StackPanel MacRadio6gCard = new();
    internal readonly TextBlock MacRadio6gAvailabilityText = new();
    internal readonly ComboBox MacRadio6gEnabledBox = new();
    internal readonly TextBox MacRadio6gChannelBox = new();
    internal readonly TextBox MacRadio6gBandwidthBox = new();
    internal readonly TextBox MacRadio6gTxPowerBox = new();
    internal readonly TextBox MacRadio6gMaxClientsBox = new();
    internal readonly TextBox MacRadio6gCountryBox = new();
    internal readonly TextBlock MacRadio6gPhymodeText = new();
    internal readonly Button PushRadioButton = new();
    internal readonly StackPanel NetworkSectionPanel = new();
    /// <summary>
    /// WAN type in the MAC network section is a free-text TextBox, not the tagged WanTypeCombo of
    /// the Network category, so whatever is typed is taken as it stands.
    /// </summary>
    internal readonly TextBox MacWanTypeBox = new();
    internal readonly TextBox MacWanStaticIpBox = new();
    internal readonly TextBox MacWanStaticNetmaskBox = new();
    internal readonly TextBox MacWanStaticGatewayBox = new();
    internal readonly TextBox MacWanDns1Box = new();
    internal readonly TextBox MacWanDns2Box = new();
    internal readonly TextBox MacWanMtuBox = new();
    internal readonly TextBox MacWanPppoeUserBox = new();
    internal readonly PasswordBox MacWanPppoePassBox = new();
    internal readonly TextBox MacLanIpBox = new();
    internal readonly TextBox MacLanNetmaskBox = new();
    internal readonly ComboBox MacLanDhcpEnableBox = new();
    internal readonly TextBox MacLanDhcpStartBox = new();
    internal readonly TextBox MacLanDhcpEndBox = new();
    internal readonly Button PushNetworkButton = new();
    internal readonly StackPanel MeshSectionPanel = new();
    internal readonly ComboBox MacMeshEnabledBox = new();
    internal readonly ComboBox MacMeshBandSteeringBox = new();
    internal readonly TextBox MacMeshRssiThresholdBox = new();
    internal readonly ComboBox MacMeshRoaming11rBox = new();
    internal readonly ComboBox MacMeshRoaming11kBox = new();
    internal readonly ComboBox MacMeshRoaming11vBox = new();
    internal readonly Button PushMeshButton = new();

    // Sub-AP management
    internal readonly Grid SubApTabPanel = new();
    /// <summary>
    /// The sub-AP controls all live in one StackPanel inside SubApTabPanel. They run from the AC
    /// serial box and AC commands, through the AP grid and per-AP commands, to the per-band VAP and
    /// radio editor.
    /// </summary>
    internal readonly TextBox AcSnBox = new();
    internal readonly Button LoadSubApsButton = new();
    internal readonly TextBlock SubApStatsText = new();
    internal readonly TextBox AcNewNameBox = new();
    internal readonly Button RenameAcButton = new();
    internal readonly Button BatchRebootButton = new();
    internal readonly TextBox RebootHourBox = new();
    internal readonly Button EnableRebootScheduleButton = new();
    internal readonly Button DisableRebootScheduleButton = new();
    internal readonly Button EnableRemoteLoginButton = new();
    internal readonly Button DisableRemoteLoginButton = new();
    internal readonly TextBlock SubApCommandStatusText = new();
    /// <summary>
    /// SubApsGrid gets a SelectionChanged handler but no columns or ItemsSource here, so it starts
    /// empty.
    /// </summary>
    internal readonly DataGrid SubApsGrid = new();
    internal readonly Button LoadApWifiButton = new();
    internal readonly Button RebootApButton = new();
    internal readonly TextBox ApNewNameBox = new();
    internal readonly Button RenameApButton = new();
    /// <summary>
    /// Radio24Button and Radio5Button share the group "Band". Distinct group names keep them from
    /// unchecking the routing radios or the template band radios, because RadioButtons with the
    /// same GroupName exclude each other anywhere under the same root.
    /// </summary>
    internal readonly RadioButton Radio24Button = new();
    internal readonly RadioButton Radio5Button = new();
    /// <summary>
    /// VapSelectBox holds four slots tagged "0" to "3", filled by FillOptions after its
    /// SelectionChanged handler is attached. Adding items selects nothing, so that handler is not
    /// raised while the tab is built.
    /// </summary>
    internal readonly ComboBox VapSelectBox = new();
    internal readonly TextBox ApSsidBox = new();
    internal readonly PasswordBox ApSsidPasswordBox = new();
    internal readonly ComboBox VapEncodeBox = new();
    internal readonly ComboBox VapEnableBox = new();
    internal readonly ComboBox VapSsidHideBox = new();
    internal readonly TextBox VapVlanIdBox = new();
    internal readonly TextBox ApChannelBox = new();
    internal readonly TextBox RadioPowerBox = new();
    /// <summary>
    /// RadioPhymodeBox is not filled by FillOptions; its items come from whatever loads AP data.
    /// </summary>
    internal readonly ComboBox RadioPhymodeBox = new();
    internal readonly ComboBox RadioBandwidthBox = new();
    internal readonly ComboBox RadioTxPowerPercentBox = new();
    internal readonly TextBox RadioCountryCodeBox = new();
    internal readonly TextBox RadioMaxStaBox = new();
    internal readonly ComboBox RadioUserIsolateBox = new();
    internal readonly ComboBox RadioShortGiBox = new();
    internal readonly TextBox RadioBeaconIntervalBox = new();
    internal readonly TextBox RadioCoverageThresholdBox = new();
    internal readonly TextBox RadioFragmentThresholdBox = new();
    internal readonly TextBox RadioRtsThresholdBox = new();
    internal readonly Button PushApWifiButton = new();
    internal readonly Button RevertApWifiButton = new();
    internal readonly TextBlock ApWifiDetailText = new();

    // Wi-Fi templates
    internal readonly Grid WifiTemplateTabPanel = new();
    /// <summary>
    /// The Wi-Fi template section pairs a template list and editor with an apply target: an AC
    /// serial box, a list of that AC's APs and the apply button.
    /// </summary>
    internal readonly Button LoadTemplatesButton = new();
    internal readonly Button NewTemplateButton = new();
    internal readonly Button SaveTemplateButton = new();
    internal readonly Button DeleteTemplateButton = new();
    internal readonly TextBlock TemplateApplyResultText = new();
    internal readonly DataGrid TemplatesGrid = new();
    internal readonly TextBox TemplateNameBox = new();
    internal readonly TextBox TemplateDescriptionBox = new();
    /// <summary>
    /// The template band radios use their own group "TplBand", separate from the sub-AP "Band"
    /// group.
    /// </summary>
    internal readonly RadioButton TplRadio24Button = new();
    internal readonly RadioButton TplRadio5Button = new();
    internal readonly ComboBox TplVapSelectBox = new();
    internal readonly TextBox TplSsidBox = new();
    internal readonly PasswordBox TplSsidPasswordBox = new();
    internal readonly ComboBox TplVapEncodeBox = new();
    internal readonly ComboBox TplVapEnableBox = new();
    internal readonly ComboBox TplVapSsidHideBox = new();
    internal readonly TextBox TplVapVlanIdBox = new();
    internal readonly TextBox TplChannelBox = new();
    internal readonly TextBox TplPowerBox = new();
    internal readonly TextBox ApplyAcSnBox = new();
    internal readonly Button LoadApplyApsButton = new();
    internal readonly ListBox ApplyApsListBox = new();
    internal readonly Button ApplyTemplateButton = new();

    // Config templates
    internal readonly Grid ConfigTemplatesPanel = new();
    /// <summary>
    /// The config template section covers device login defaults, capability flags, two Wi-Fi bands
    /// (2.4 and 5 GHz only, no 6 GHz), a timed reboot, a device password and an apply target list.
    /// </summary>
    internal readonly Button LoadConfigTemplatesButton = new();
    internal readonly Button NewConfigTemplateButton = new();
    internal readonly Button SaveConfigTemplateButton = new();
    internal readonly Button DeleteConfigTemplateButton = new();
    internal readonly TextBlock ConfigTemplateApplyResultText = new();
    internal readonly DataGrid ConfigTemplatesGrid = new();
    internal readonly TextBlock ConfigTemplateOwnershipText = new();
    internal readonly TextBox CtModelBox = new();
    internal readonly TextBox CtDeviceTypeBox = new();
    /// <summary>
    /// Vendor is a TextBlock, so it is shown but never edited in this form.
    /// </summary>
    internal readonly TextBlock CtVendorText = new();
    internal readonly TextBox CtDefaultPortBox = new();
    internal readonly ComboBox CtLoginProtocolBox = new();
    internal readonly TextBox CtDefaultUsernameBox = new();
    internal readonly PasswordBox CtDefaultPasswordBox = new();
    internal readonly CheckBox CtAutoApplyCheck = new();
    internal readonly CheckBox CtCapVlanCheck = new();
    internal readonly CheckBox CtCapPoeCheck = new();
    internal readonly CheckBox CtCapLldpCheck = new();
    internal readonly TextBox CtNotesBox = new();
    internal readonly TextBox Ct2gSsidBox = new();
    internal readonly PasswordBox Ct2gPasswordBox = new();
    internal readonly TextBox Ct2gChannelBox = new();
    internal readonly ComboBox Ct2gEncryptionBox = new();
    /// <summary>
    /// Hidden in the config template bands is an Off/On ComboBox tagged "0"/"1", unlike the Hidden
    /// CheckBoxes used in the MAC push and Wireless sections.
    /// </summary>
    internal readonly ComboBox Ct2gHiddenBox = new();
    internal readonly TextBox Ct2gBandwidthBox = new();
    internal readonly TextBox Ct2gRadioBox = new();
    internal readonly TextBox Ct2gTxPowerBox = new();
    internal readonly TextBox Ct2gBeaconBox = new();
    internal readonly TextBox Ct2gMaxClientsBox = new();
    internal readonly TextBox Ct5gSsidBox = new();
    internal readonly PasswordBox Ct5gPasswordBox = new();
    internal readonly TextBox Ct5gChannelBox = new();
    internal readonly ComboBox Ct5gEncryptionBox = new();
    internal readonly ComboBox Ct5gHiddenBox = new();
    internal readonly TextBox Ct5gBandwidthBox = new();
    internal readonly TextBox Ct5gRadioBox = new();
    internal readonly TextBox Ct5gTxPowerBox = new();
    internal readonly TextBox Ct5gBeaconBox = new();
    internal readonly TextBox Ct5gMaxClientsBox = new();
    internal readonly CheckBox CtTimeRebootEnabledCheck = new();
    internal readonly TextBox CtTimeRebootCronBox = new();
    internal readonly PasswordBox CtDevicePasswordBox = new();
    internal readonly ListBox ConfigTemplateApplyDevicesListBox = new();
    internal readonly Button ApplyConfigTemplateButton = new();

    // Device groups
    internal readonly Grid DeviceGroupsPanel = new();
    /// <summary>
    /// The device group section edits the group name, description, template and auto apply, plus a
    /// member list. Members are added either from a device combo or by typing a MAC.
    /// </summary>
    internal readonly Button LoadDeviceGroupsButton = new();
    internal readonly Button NewDeviceGroupButton = new();
    internal readonly Button SaveDeviceGroupButton = new();
    internal readonly Button DeleteDeviceGroupButton = new();
    internal readonly TextBlock DeviceGroupResultText = new();
    internal readonly DataGrid DeviceGroupsGrid = new();
    internal readonly TextBox DgNameBox = new();
    internal readonly TextBox DgDescriptionBox = new();
    /// <summary>
    /// DgTemplateCombo shows DisplayName and yields Id through SelectedValue, as set at the end of
    /// FillOptions.
    /// </summary>
    internal readonly ComboBox DgTemplateCombo = new();
    /// <summary>
    /// DgAutoApplyCombo holds plain strings rather than ComboBoxItems, so it has no tags.
    /// </summary>
    internal readonly ComboBox DgAutoApplyCombo = new();
    /// <summary>
    /// DeviceGroupMembersList is an ItemsControl whose item template, a MAC text plus a Remove
    /// button, is built in BuildRowActions.
    /// </summary>
    internal readonly ItemsControl DeviceGroupMembersList = new();
    internal readonly ComboBox DgAddMemberDeviceCombo = new();
    internal readonly Button AddDeviceGroupMemberFromListButton = new();
    internal readonly TextBox DgManualMacBox = new();
    internal readonly Button AddDeviceGroupMemberManualButton = new();

    // Network
    internal readonly Grid NetworkWanPanel = new();
    /// <summary>
    /// Each Network sub-section is its own Grid with Load and Save buttons placed first, followed
    /// by its fields.
    /// </summary>
    internal readonly Button LoadWanButton = new();
    internal readonly Button SaveWanButton = new();
    internal readonly ComboBox WanTypeCombo = new();
    /// <summary>
    /// The PPPoE and static fields sit in separate StackPanels so each group can be hidden as one
    /// element; WanTypeCombo's SelectionChanged handler is subscribed in BuildNetworkSections.
    /// </summary>
    internal readonly StackPanel WanPppoeFieldsPanel = new();
    internal readonly TextBox WanPppoeUserBox = new();
    internal readonly PasswordBox WanPppoePassBox = new();
    internal readonly StackPanel WanStaticFieldsPanel = new();
    internal readonly TextBox WanStaticIpBox = new();
    internal readonly TextBox WanStaticNetmaskBox = new();
    internal readonly TextBox WanStaticGatewayBox = new();
    internal readonly TextBox WanMtuBox = new();
    internal readonly TextBox WanDns1Box = new();
    internal readonly TextBox WanDns2Box = new();
    internal readonly Grid NetworkLanPanel = new();
    internal readonly Button LoadLanButton = new();
    internal readonly Button SaveLanButton = new();
    internal readonly TextBox LanIpBox = new();
    internal readonly TextBox LanNetmaskBox = new();
    internal readonly CheckBox LanDhcpEnableCheck = new();
    /// <summary>
    /// LanDhcpRangePanel wraps the start and end boxes so the whole range can be shown or hidden
    /// together as LanDhcpEnableCheck changes.
    /// </summary>
    internal readonly StackPanel LanDhcpRangePanel = new();
    internal readonly TextBox LanDhcpStartBox = new();
    internal readonly TextBox LanDhcpEndBox = new();
    internal readonly TextBox LanDns1Box = new();
    internal readonly TextBox LanDns2Box = new();
    internal readonly Grid NetworkDmzPanel = new();
    internal readonly Button LoadDmzButton = new();
    internal readonly Button SaveDmzButton = new();
    internal readonly CheckBox DmzEnabledCheck = new();
    internal readonly TextBox DmzHostIpBox = new();
    internal readonly Grid NetworkMacClonePanel = new();
    internal readonly Button LoadMacCloneButton = new();
    internal readonly Button SaveMacCloneButton = new();
    internal readonly ComboBox MacCloneTypeCombo = new();
    /// <summary>
    /// MacCloneCustomFieldPanel wraps the custom MAC box, whose relevance depends on
    /// MacCloneTypeCombo (tag "0" default, "1" custom).
    /// </summary>
    internal readonly StackPanel MacCloneCustomFieldPanel = new();
    internal readonly TextBox MacCloneCustomMacBox = new();
    internal readonly Grid NetworkNatPanel = new();
    internal readonly Button LoadNatButton = new();
    /// <summary>
    /// NatRulesGrid and DhcpBindGrid receive a Delete button column in BuildRowActions; each
    /// button's Tag is bound to its row item.
    /// </summary>
    internal readonly DataGrid NatRulesGrid = new();
    internal readonly TextBox NatNameBox = new();
    internal readonly ComboBox NatProtoCombo = new();
    internal readonly TextBox NatSportBox = new();
    internal readonly TextBox NatIpBox = new();
    internal readonly TextBox NatDportBox = new();
    internal readonly Button AddNatRuleButton = new();
    internal readonly Grid NetworkDhcpBindPanel = new();
    internal readonly Button LoadDhcpBindButton = new();
    internal readonly DataGrid DhcpBindGrid = new();
    internal readonly TextBox DhcpBindNameBox = new();
    internal readonly TextBox DhcpBindMacBox = new();
    internal readonly TextBox DhcpBindIpBox = new();
    internal readonly Button AddDhcpBindButton = new();
    internal readonly Grid NetworkIgmpPanel = new();
    internal readonly Button LoadIgmpButton = new();
    internal readonly Button SaveIgmpButton = new();
    internal readonly CheckBox IgmpSnoopingCheck = new();
    internal readonly TextBox IgmpSnoopingTimeoutBox = new();
    internal readonly CheckBox IgmpProxyCheck = new();
    internal readonly TextBox IgmpProxyWanBox = new();
    internal readonly CheckBox MldMonitorCheck = new();
    internal readonly CheckBox MldProxyCheck = new();
    internal readonly TextBox MldProxyWanBox = new();
    internal readonly Grid NetworkUpnpPanel = new();
    internal readonly Button LoadUpnpButton = new();
    internal readonly Button SaveUpnpButton = new();
    internal readonly CheckBox UpnpEnabledCheck = new();
    /// <summary>
    /// The UPnP port table grid is placed with no columns or handlers set here.
    /// </summary>
    internal readonly DataGrid UpnpPortTableGrid = new();

    // Security
    internal readonly Grid SecurityIpFilterPanel = new();
    /// <summary>
    /// Each RuleListEditor comes from ZaltaTro.App.Controls and is placed by AddFilterSection above
    /// its own Load and Save buttons.
    /// </summary>
    internal readonly RuleListEditor IpFilterEditor = new();
    internal readonly Button LoadIpFilterButton = new();
    internal readonly Button SaveIpFilterButton = new();
    internal readonly Grid SecurityMacFilterPanel = new();
    internal readonly RuleListEditor MacFilterEditor = new();
    internal readonly Button LoadMacFilterButton = new();
    internal readonly Button SaveMacFilterButton = new();
    internal readonly Grid SecurityUrlFilterPanel = new();
    internal readonly RuleListEditor UrlFilterEditor = new();
    internal readonly Button LoadUrlFilterButton = new();
    internal readonly Button SaveUrlFilterButton = new();
    internal readonly Grid SecurityRateLimitPanel = new();
    internal readonly RuleListEditor RateLimitEditor = new();
    internal readonly Button LoadRateLimitButton = new();
    internal readonly Button SaveRateLimitButton = new();

    // Wireless
    internal readonly Grid WirelessWifiPanel = new();
    /// <summary>
    /// In the Wireless sections the fields come first and the Load and Save buttons last, the
    /// reverse of the Network sections.
    /// </summary>
    internal readonly CheckBox WifiBandSteeringCheck = new();
    internal readonly TextBox Wifi2gSsidBox = new();
    internal readonly PasswordBox Wifi2gPasswordBox = new();
    internal readonly ComboBox Wifi2gEncryptionCombo = new();
    internal readonly TextBox Wifi2gChannelBox = new();
    internal readonly ComboBox Wifi2gBandwidthCombo = new();
    internal readonly TextBox Wifi2gTxPowerBox = new();
    internal readonly TextBox Wifi2gMaxClientsBox = new();
    internal readonly CheckBox Wifi2gHiddenCheck = new();
    internal readonly CheckBox Wifi2gDisabledCheck = new();
    internal readonly CheckBox Wifi2gIsolationCheck = new();
    internal readonly TextBox Wifi5gSsidBox = new();
    internal readonly PasswordBox Wifi5gPasswordBox = new();
    internal readonly ComboBox Wifi5gEncryptionCombo = new();
    internal readonly TextBox Wifi5gChannelBox = new();
    internal readonly ComboBox Wifi5gBandwidthCombo = new();
    internal readonly TextBox Wifi5gTxPowerBox = new();
    internal readonly TextBox Wifi5gMaxClientsBox = new();
    internal readonly CheckBox Wifi5gHiddenCheck = new();
    internal readonly CheckBox Wifi5gDisabledCheck = new();
    internal readonly CheckBox Wifi5gIsolationCheck = new();
    internal readonly Button LoadWifiButton = new();
    internal readonly Button SaveWifiButton = new();
    /// <summary>
    /// The guest Wi-Fi bands have only SSID, password, encryption, hidden and disabled, with no
    /// channel, bandwidth or power fields.
    /// </summary>
    internal readonly Grid WirelessGuestWifiPanel = new();
    internal readonly TextBox Guest2gSsidBox = new();
    internal readonly PasswordBox Guest2gPasswordBox = new();
    internal readonly ComboBox Guest2gEncryptionCombo = new();
    internal readonly CheckBox Guest2gHiddenCheck = new();
    internal readonly CheckBox Guest2gDisabledCheck = new();
    internal readonly TextBox Guest5gSsidBox = new();
    internal readonly PasswordBox Guest5gPasswordBox = new();
    internal readonly ComboBox Guest5gEncryptionCombo = new();
    internal readonly CheckBox Guest5gHiddenCheck = new();
    internal readonly CheckBox Guest5gDisabledCheck = new();
    internal readonly Button LoadGuestWifiButton = new();
    internal readonly Button SaveGuestWifiButton = new();
    internal readonly Grid WirelessWifiAdvPanel = new();
    /// <summary>
    /// The advanced Wi-Fi, WPS and roaming combos are all Off/On ComboBoxes tagged "0"/"1" by
    /// FillOptions.
    /// </summary>
    internal readonly ComboBox WifiAdvIsolateCombo = new();
    internal readonly ComboBox WifiAdvStbcCombo = new();
    internal readonly ComboBox WifiAdv80211hCombo = new();
    internal readonly ComboBox WifiAdvWmmCombo = new();
    internal readonly Button LoadWifiAdvButton = new();
    internal readonly Button SaveWifiAdvButton = new();
    internal readonly Grid WirelessWpsPanel = new();
    internal readonly ComboBox WpsEnableCombo = new();
    internal readonly Button LoadWpsButton = new();
    internal readonly Button SaveWpsButton = new();
    internal readonly Grid WirelessCountryCodePanel = new();
    internal readonly TextBox CountryCodeBox = new();
    internal readonly Button LoadCountryCodeButton = new();
    internal readonly Button SaveCountryCodeButton = new();
    internal readonly Grid WirelessRoamingPanel = new();
    internal readonly ComboBox RoamingFtEnableCombo = new();
    internal readonly ComboBox RoamingFtOverDsCombo = new();
    internal readonly TextBox RoamingMobilityDomainBox = new();
    internal readonly ComboBox Roaming80211kCombo = new();
    internal readonly ComboBox Roaming80211vCombo = new();
    internal readonly TextBox RoamingRssiThresholdBox = new();
    internal readonly Button LoadRoamingButton = new();
    internal readonly Button SaveRoamingButton = new();

    // Services
    internal readonly Grid ServicesMeshPanel = new();
    /// <summary>
    /// The Services sections cover mesh, QoS, a VPN entry list with an add form, and captive portal
    /// settings.
    /// </summary>
    internal readonly CheckBox MeshEnableCheck = new();
    internal readonly ComboBox MeshRoleCombo = new();
    internal readonly CheckBox MeshSteeringCheck = new();
    internal readonly TextBox MeshIdBox = new();
    internal readonly PasswordBox MeshPasswordBox = new();
    internal readonly Button LoadMeshButton = new();
    internal readonly Button SaveMeshButton = new();
    internal readonly Grid ServicesQosPanel = new();
    internal readonly CheckBox QosEnableCheck = new();
    internal readonly TextBox QosDownSpeedBox = new();
    internal readonly TextBox QosUpSpeedBox = new();
    internal readonly CheckBox QosGameEnableCheck = new();
    internal readonly Button LoadQosButton = new();
    internal readonly Button SaveQosButton = new();
    internal readonly Grid ServicesVpnPanel = new();
    internal readonly Button LoadVpnButton = new();
    internal readonly DataGrid VpnEntriesGrid = new();
    internal readonly TextBox VpnNameBox = new();
    internal readonly ComboBox VpnProtoCombo = new();
    internal readonly TextBox VpnServerBox = new();
    internal readonly TextBox VpnUsernameBox = new();
    internal readonly PasswordBox VpnPasswordBox = new();
    internal readonly Button AddVpnButton = new();
    internal readonly Grid ServicesPortalConfigPanel = new();
    internal readonly CheckBox PortalConfigEnableCheck = new();
    /// <summary>
    /// PortalSelectCombo is not filled by FillOptions; its choices come from data.
    /// </summary>
    internal readonly ComboBox PortalSelectCombo = new();
    internal readonly TextBox PortalRedirectUrlBox = new();
    internal readonly TextBox PortalSessionTimeoutBox = new();
    internal readonly TextBox PortalIdleTimeoutBox = new();
    internal readonly TextBox PortalBandwidthUpBox = new();
    internal readonly TextBox PortalBandwidthDownBox = new();
    internal readonly Button LoadPortalConfigButton = new();
    internal readonly Button SavePortalConfigButton = new();
    /// <summary>
    /// The placeholder is the last child added to SubTabContentHost, so it draws above the section
    /// grids in that shared cell. No text is set on it here.
    /// </summary>
    internal readonly TextBlock EmptyCategoryPlaceholderText = new();

    /// <summary>
    /// The constructor only builds the layout. The field initializers have already created every
    /// control by then.
    /// </summary>
    public ApConfigTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Replaces Content with a ScrollViewer over one vertical StackPanel, then builds the header,
    /// which puts SubTabContentHost last in the root, and then the sections in a fixed order.
    /// AddSection appends to SubTabContentHost, so that order becomes the children order and
    /// stacking order in the shared cell, with the placeholder on top. FillOptions runs after all
    /// handlers are subscribed, which is harmless because adding items selects nothing.
    /// BuildRowActions comes last and only appends columns and a template.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new StackPanel();
        Content = new ScrollViewer { Content = root };

        BuildHeader(root);
        BuildDevicePushSections();
        BuildSubApSection();
        BuildWifiTemplateSection();
        BuildConfigTemplateSection();
        BuildDeviceGroupSection();
        BuildNetworkSections();
        BuildSecuritySections();
        BuildWirelessSections();
        BuildServicesSections();
        Add(SubTabContentHost, EmptyCategoryPlaceholderText);
        FillOptions();
        BuildRowActions();
    }

    /// <summary>
    /// The choices of every fixed combo. Each item's Tag is the value the load and save handlers
    /// select by and send (SelectByTag / SetComboByTag and the SelectedItem Tag reads), so the tags
    /// here are the device's own values; the combos filled from data (portals, templates, devices,
    /// PHY modes) are left to their loaders.
    /// </summary>
    private void FillOptions()
    {
        // Each array alternates display text and tag, so "Off" is tagged "0" and "On" is tagged
        // "1". Off comes first, but no item is selected, so every combo starts at SelectedIndex -1
        // until something picks a value.
        string[] onOff = { "Off", "0", "On", "1" };
        // These 29 boxes all get the same two choices. The loop calls Options once per box so that
        // each box gets its own ComboBoxItem objects, because one item element can belong to only
        // one ComboBox.
        foreach (var box in new[] { Ssid2gEnabledBox, Ssid5gEnabledBox, Ssid6gEnabledBox, MacRadio2gEnabledBox, MacRadio5gEnabledBox,
                     MacRadio6gEnabledBox, MacLanDhcpEnableBox, MacMeshEnabledBox, MacMeshBandSteeringBox, MacMeshRoaming11rBox,
                     MacMeshRoaming11kBox, MacMeshRoaming11vBox, VapEnableBox, VapSsidHideBox, RadioUserIsolateBox, RadioShortGiBox,
                     TplVapEnableBox, TplVapSsidHideBox, Ct2gHiddenBox, Ct5gHiddenBox, WifiAdvIsolateCombo, WifiAdvStbcCombo,
                     WifiAdv80211hCombo, WifiAdvWmmCombo, WpsEnableCombo, RoamingFtEnableCombo, RoamingFtOverDsCombo,
                     Roaming80211kCombo, Roaming80211vCombo })
        {
            // With the four-string onOff array, the pair loop in Options produces exactly two
            // items per box: Off/"0" and On/"1".
            Options(box, onOff);
        }

        // Six pairs, from Open tagged "none" up to WPA2/WPA3 tagged "sae-mixed", give six items in
        // each of the five boxes below.
        string[] encryption = { "Open", "none", "WPA-PSK", "psk", "WPA2-PSK", "psk2", "WPA/WPA2-PSK", "psk-mixed", "WPA3-SAE", "sae", "WPA2/WPA3", "sae-mixed" };
        // The security boxes of the MAC push and the two config template bands use this list. Only
        // the MAC push has a 6 GHz box, because config templates have just the 2.4 and 5 GHz
        // bands.
        foreach (var box in new[] { Security2gEncryptionBox, Security5gEncryptionBox, Security6gEncryptionBox, Ct2gEncryptionBox, Ct5gEncryptionBox })
        {
            Options(box, encryption);
        }

        // The Wi-Fi basic save takes no password for open and WEP modes.
        string[] wifiEncryption = { "Open", "none", "WEP open", "wep-open", "WEP shared", "wep-shared", "WPA-PSK", "psk", "WPA2-PSK", "psk2", "WPA/WPA2-PSK", "psk-mixed" };
        // The Wireless and guest combos use this list instead, which adds two WEP modes and leaves
        // out the SAE modes of the list above.
        foreach (var box in new[] { Wifi2gEncryptionCombo, Wifi5gEncryptionCombo, Guest2gEncryptionCombo, Guest5gEncryptionCombo })
        {
            Options(box, wifiEncryption);
        }

        // The sub-AP and template VAP editors use their own tag spelling, in capitals without
        // hyphens, such as "WPA2PSK" for WPA2-PSK. These tags are not interchangeable with the
        // encryption lists above.
        string[] vapEncode = { "Open", "OPEN", "WPA-PSK", "WPAPSK", "WPA2-PSK", "WPA2PSK", "WPA/WPA2-PSK", "WPAPSKWPA2PSK" };
        Options(VapEncodeBox, vapEncode);
        Options(TplVapEncodeBox, vapEncode);
        // VAP slots are vap0..vap3; the tag is the slot index.
        string[] vapSlots = { "VAP 0", "0", "VAP 1", "1", "VAP 2", "2", "VAP 3", "3" };
        Options(VapSelectBox, vapSlots);
        Options(TplVapSelectBox, vapSlots);

        // Bandwidth tags are the MHz figure as a string, so "80 MHz" is stored and selected as
        // "80". The sub-AP radio offers 20 to 160.
        Options(RadioBandwidthBox, "20 MHz", "20", "40 MHz", "40", "80 MHz", "80", "160 MHz", "160");
        // The transmit power choices are tagged with the bare percentage, so "75%" carries the tag
        // "75".
        Options(RadioTxPowerPercentBox, "100%", "100", "75%", "75", "50%", "50", "25%", "25");
        // The 2.4 GHz Wi-Fi band offers only 20 and 40 MHz, while the 5 GHz band below goes up to
        // 160.
        Options(Wifi2gBandwidthCombo, "20 MHz", "20", "40 MHz", "40");
        Options(Wifi5gBandwidthCombo, "20 MHz", "20", "40 MHz", "40", "80 MHz", "80", "160 MHz", "160");
        Options(CtLoginProtocolBox, "HTTP", "http", "HTTPS", "https", "SSH", "ssh", "Telnet", "telnet");
        // WAN types are tagged "pppoe", "static" and "dhcp", the values the WAN handlers select
        // by.
        Options(WanTypeCombo, "PPPoE", "pppoe", "Static IP", "static", "DHCP", "dhcp");
        // MAC clone type is tagged "0" for the default MAC and "1" for a custom MAC.
        Options(MacCloneTypeCombo, "Default MAC", "0", "Custom MAC", "1");
        Options(NatProtoCombo, "TCP", "tcp", "UDP", "udp", "TCP+UDP", "tcp+udp");
        Options(MeshRoleCombo, "Master", "master", "Slave", "slave");
        Options(VpnProtoCombo, "PPTP", "pptp", "L2TP", "l2tp");

        // Auto apply is stored as the item index (0 off, 1 on).
        DgAutoApplyCombo.Items.Add("Off");
        // These items are plain strings, not ComboBoxItems, so there is no Tag to read and
        // SelectedItem is the string itself; SelectedIndex is the value, as the comment above
        // states.
        DgAutoApplyCombo.Items.Add("On");
        // nameof keeps these paths in step with any rename of the TemplatePickerOption properties.
        // The combo displays DisplayName, and its SelectedValue returns the chosen option's Id.
        DgTemplateCombo.DisplayMemberPath = nameof(TemplatePickerOption.DisplayName);
        DgTemplateCombo.SelectedValuePath = nameof(TemplatePickerOption.Id);
        // No SelectedValuePath is set for the device combo, so its SelectedValue is the whole
        // DevicePickerOption, the same as SelectedItem.
        DgAddMemberDeviceCombo.DisplayMemberPath = nameof(DevicePickerOption.DisplayName);
    }

    /// <summary>
    /// Adds one item per text/tag pair, e.g. Options(box, "On", "1", "Off", "0").
    /// </summary>
    private static void Options(ComboBox box, params string[] textAndTag)
    {
        // The condition requires both halves of a pair. Eight strings give four items, five
        // strings give two items with the last string ignored, and an empty call adds nothing.
        for (var i = 0; i + 1 < textAndTag.Length; i += 2)
        {
            // Each call makes a new ComboBoxItem. Content is what the user sees, and Tag is the
            // value the handlers match and send.
            box.Items.Add(new ComboBoxItem { Content = textAndTag[i], Tag = textAndTag[i + 1] });
        }
    }

    /// <summary>
    /// The per-row delete buttons of the NAT and DHCP binding grids, and the member chips of the
    /// device group editor. Each button carries its row (or the member MAC) in Tag, which is what
    /// the delete and remove handlers read.
    /// </summary>
    private void BuildRowActions()
    {
        // The Delete columns are appended after the grids are already placed in their sections;
        // placing them afterwards still works because columns can be added at any time.
        NatRulesGrid.Columns.Add(RowButtonColumn("Delete", DeleteNatRuleButton_Click));
        DhcpBindGrid.Columns.Add(RowButtonColumn("Delete", DeleteDhcpBindButton_Click));

        // The member chip is a template, not a control, so the ItemsControl builds a fresh
        // horizontal StackPanel with its own TextBlock and Button for each member item.
        var chip = new FrameworkElementFactory(typeof(StackPanel));
        chip.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var mac = new FrameworkElementFactory(typeof(TextBlock));
        // The binding path is resolved against each generated chip's DataContext, which is that
        // chip's DeviceGroupMemberRow item.
        mac.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(DeviceGroupMemberRow.DeviceMac)));
        chip.AppendChild(mac);
        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(ContentControl.ContentProperty, "Remove");
        // Unlike the grid row buttons, the Remove button's Tag holds the member's DeviceMac
        // string, not the whole row, so its handler reads the MAC directly.
        remove.SetBinding(TagProperty, new System.Windows.Data.Binding(nameof(DeviceGroupMemberRow.DeviceMac)));
        // Only operators allowed to change membership see the remove button.
        remove.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(DeviceGroupMemberRow.CanRemove))
        {
            Converter = new BooleanToVisibilityConverter(),
        });
        // AddHandler on the factory attaches the click handler to every button the template
        // generates. A handler added to a single Button instance would reach only that one.
        remove.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RemoveDeviceGroupMemberButton_Click));
        chip.AppendChild(remove);
        // Assigning ItemTemplate only defines how members look; the member rows themselves are
        // supplied to DeviceGroupMembersList separately.
        DeviceGroupMembersList.ItemTemplate = new DataTemplate { VisualTree = chip };
    }

    /// <summary>
    /// Builds a template column whose cells each hold one Button with the given caption and click
    /// handler. The column has no Header set, so its header is blank.
    /// </summary>
    private static DataGridTemplateColumn RowButtonColumn(string text, RoutedEventHandler click)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, text);
        // A Binding with no path binds to the DataContext itself, which in a DataGrid cell is that
        // row's item, so a handler can take the row object from the sender's Tag.
        button.SetBinding(TagProperty, new System.Windows.Data.Binding());
        // The handler is registered on the factory, so every generated row button shares it and
        // tells rows apart only by Tag.
        button.AddHandler(ButtonBase.ClickEvent, click);
        return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = button } };
    }

    /// <summary>
    /// Builds the header rows directly in the root StackPanel, top to bottom in call order, ending
    /// with SubTabContentHost so that all section content appears below the header.
    /// </summary>
    private void BuildHeader(StackPanel root)
    {
        // Add returns the element with its own type, so the new WrapPanel can be kept and filled
        // right away.
        var fleetBar = Add(root, new WrapPanel());
        AddButton(fleetBar, LoadFleetButton, "Load fleet", LoadFleetButton_Click);
        AddButton(fleetBar, DiscoverDevicesButton, "Discover devices", DiscoverDevicesButton_Click);
        Add(fleetBar, SummaryTotalText);
        Add(fleetBar, SummaryOnlineText);
        Add(fleetBar, SummaryOfflineText);

        // The handler is subscribed before the list has any items, so nothing is raised here.
        DevicePickerListBox.SelectionChanged += DevicePickerListBox_SelectionChanged;
        Add(root, DevicePickerListBox);
        Add(root, SelectedDeviceTitleText);
        Add(root, SelectedDeviceMetaText);

        var deviceBar = Add(root, new WrapPanel());
        // In a WrapPanel the caption from AddField sits beside the box rather than above it, as it
        // does in the section StackPanels.
        AddField(deviceBar, "Device ID", DeviceIdBox);
        AddButton(deviceBar, LoadButton, "Load", LoadButton_Click);
        Add(deviceBar, RoutingText);
        // Both route radios go through AddRadio with the same group name, and the Checked handler
        // fires only for the radio that becomes checked, not for the one that is unchecked.
        AddRadio(deviceBar, DeviceIdRouteRadio, "Device ID", "Route", RouteRadio_Checked);
        AddRadio(deviceBar, MacRouteRadio, "MAC", "Route", RouteRadio_Checked);
        Add(root, StatusText);
        Add(root, BusyBar);

        ModeToggle.Content = "Live config";
        ModeToggle.Checked += ModeToggle_Changed;
        ModeToggle.Unchecked += ModeToggle_Changed;
        Add(root, ModeToggle);
        Add(root, CategoryBar);
        Add(root, SubTabBar);

        // Border.Child takes exactly one element, so the Network and Wireless selectors can hold
        // only the ID box, without a caption.
        NetworkCategoryDeviceSelector.Child = NetworkDeviceIdBox;
        Add(root, NetworkCategoryDeviceSelector);
        AddField(SecurityCategoryDeviceSelector, "Device ID", SecurityDeviceIdBox);
        Add(root, SecurityCategoryDeviceSelector);
        WirelessCategoryDeviceSelector.Child = WirelessDeviceIdBox;
        Add(root, WirelessCategoryDeviceSelector);
        AddField(ServicesCategoryDeviceSelector, "Device ID", ServicesDeviceIdBox);
        Add(root, ServicesCategoryDeviceSelector);

        // SubTabContentHost is added last so that the overlapping section grids are placed after
        // every header control.
        Add(root, SubTabContentHost);
    }

    /// <summary>
    /// Lays out the two device push panels. The tab push panel takes a tab name, config JSON and a
    /// new password. The MAC panel holds a MAC and load button, three SSID bands, then the nested
    /// security, radio, network and mesh panels, each ending in its own push button.
    /// </summary>
    private void BuildDevicePushSections()
    {
        var tabPush = AddSection(DeviceIdTabPushPanel);
        AddField(tabPush, "Tab name", TabNameBox);
        AddField(tabPush, "Config JSON", ConfigJsonBox);
        AddButton(tabPush, PushTabConfigButton, "Push tab config", PushTabConfigButton_Click);
        AddButton(tabPush, ChangePasswordButton, "Change password", ChangePasswordButton_Click);
        AddField(tabPush, "New device password", NewDevicePasswordBox);

        // Everything for the MAC push goes into this one StackPanel, so the nested panels follow
        // the SSID bands in the order they are added below.
        var macPush = AddSection(MacSectionPushPanel);
        AddField(macPush, "MAC", MacBox);
        AddButton(macPush, LoadMacConfigButton, "Load config", LoadMacConfigButton_Click);
        Add(macPush, MacConfigLoadedText);
        AddSsidBand(macPush, "2.4 GHz", Ssid2gBox, Ssid2gHiddenBox, Ssid2gClientIsolationBox, Ssid2gEnabledBox, Ssid2gVlanIdBox, Ssid2gMaxClientsBox);
        AddSsidBand(macPush, "5 GHz", Ssid5gBox, Ssid5gHiddenBox, Ssid5gClientIsolationBox, Ssid5gEnabledBox, Ssid5gVlanIdBox, Ssid5gMaxClientsBox);
        // The 6 GHz card is placed in the MAC panel before it is filled. Order does not matter
        // here, because later Add calls go into the card itself, and the availability text comes
        // first so it sits above the 6 GHz fields.
        Add(macPush, MacSsid6gCard);
        Add(MacSsid6gCard, Ssid6gAvailabilityText);
        AddSsidBand(MacSsid6gCard, "6 GHz", Ssid6gBox, Ssid6gHiddenBox, Ssid6gClientIsolationBox, Ssid6gEnabledBox, Ssid6gVlanIdBox, Ssid6gMaxClientsBox);
        // The push button is added to the MAC panel after the 6 GHz card, so it sits below all
        // three SSID bands and stays visible when the card is hidden.
        AddButton(macPush, PushSsidButton, "Push SSID", PushSsidButton_Click);

        Add(macPush, SecuritySectionPanel);
        // PasswordChanged fires on every change to the password, which keeps the strength bar and
        // text placed just below in step with each keystroke.
        Ssid2gPasswordBox.PasswordChanged += Ssid2gPasswordBox_PasswordChanged;
        AddField(SecuritySectionPanel, "2.4 GHz password", Ssid2gPasswordBox);
        Add(SecuritySectionPanel, Ssid2gPasswordStrengthBar);
        Add(SecuritySectionPanel, Ssid2gPasswordStrengthText);
        AddField(SecuritySectionPanel, "2.4 GHz encryption", Security2gEncryptionBox);
        AddCheck(SecuritySectionPanel, Security2gIsolationBox, "2.4 GHz client isolation");
        AddField(SecuritySectionPanel, "5 GHz password", Security5gPasswordBox);
        AddField(SecuritySectionPanel, "5 GHz encryption", Security5gEncryptionBox);
        AddCheck(SecuritySectionPanel, Security5gIsolationBox, "5 GHz client isolation");
        // The 6 GHz security card follows the 5 GHz fields inside SecuritySectionPanel. The
        // security push button comes after it, so the button stays visible when the card is
        // hidden.
        Add(SecuritySectionPanel, MacSecurity6gCard);
        Add(MacSecurity6gCard, Security6gAvailabilityText);
        AddField(MacSecurity6gCard, "6 GHz password", Security6gPasswordBox);
        AddField(MacSecurity6gCard, "6 GHz encryption", Security6gEncryptionBox);
        AddCheck(MacSecurity6gCard, Security6gIsolationBox, "6 GHz client isolation");
        AddButton(SecuritySectionPanel, PushSecurityButton, "Push security", PushSecurityButton_Click);

        Add(macPush, RadioSectionPanel);
        // Each radio band gets a caption plus an Enabled combo, channel, bandwidth, transmit
        // power, max clients and country boxes, then the uncaptioned PHY mode text.
        AddRadioBand(RadioSectionPanel, "2.4 GHz", MacRadio2gEnabledBox, MacRadio2gChannelBox, MacRadio2gBandwidthBox, MacRadio2gTxPowerBox, MacRadio2gMaxClientsBox, MacRadio2gCountryBox, MacRadio2gPhymodeText);
        AddRadioBand(RadioSectionPanel, "5 GHz", MacRadio5gEnabledBox, MacRadio5gChannelBox, MacRadio5gBandwidthBox, MacRadio5gTxPowerBox, MacRadio5gMaxClientsBox, MacRadio5gCountryBox, MacRadio5gPhymodeText);
        Add(RadioSectionPanel, MacRadio6gCard);
        Add(MacRadio6gCard, MacRadio6gAvailabilityText);
        AddRadioBand(MacRadio6gCard, "6 GHz", MacRadio6gEnabledBox, MacRadio6gChannelBox, MacRadio6gBandwidthBox, MacRadio6gTxPowerBox, MacRadio6gMaxClientsBox, MacRadio6gCountryBox, MacRadio6gPhymodeText);
        AddButton(RadioSectionPanel, PushRadioButton, "Push radio", PushRadioButton_Click);

        Add(macPush, NetworkSectionPanel);
        // The MAC network fields are all plain TextBoxes except the PPPoE password and the DHCP
        // Off/On combo, so no value is checked as an address or number while the layout is built.
        AddField(NetworkSectionPanel, "WAN type", MacWanTypeBox);
        AddField(NetworkSectionPanel, "Static IP", MacWanStaticIpBox);
        AddField(NetworkSectionPanel, "Static netmask", MacWanStaticNetmaskBox);
        AddField(NetworkSectionPanel, "Static gateway", MacWanStaticGatewayBox);
        AddField(NetworkSectionPanel, "DNS 1", MacWanDns1Box);
        AddField(NetworkSectionPanel, "DNS 2", MacWanDns2Box);
        AddField(NetworkSectionPanel, "MTU", MacWanMtuBox);
        AddField(NetworkSectionPanel, "PPPoE user", MacWanPppoeUserBox);
        AddField(NetworkSectionPanel, "PPPoE password", MacWanPppoePassBox);
        AddField(NetworkSectionPanel, "LAN IP", MacLanIpBox);
        AddField(NetworkSectionPanel, "LAN netmask", MacLanNetmaskBox);
        AddField(NetworkSectionPanel, "DHCP", MacLanDhcpEnableBox);
        AddField(NetworkSectionPanel, "DHCP start", MacLanDhcpStartBox);
        AddField(NetworkSectionPanel, "DHCP end", MacLanDhcpEndBox);
        AddButton(NetworkSectionPanel, PushNetworkButton, "Push network", PushNetworkButton_Click);

        Add(macPush, MeshSectionPanel);
        // The mesh and roaming choices here are Off/On combos tagged "0"/"1", the same as the
        // other enable boxes.
        AddField(MeshSectionPanel, "Mesh", MacMeshEnabledBox);
        AddField(MeshSectionPanel, "Band steering", MacMeshBandSteeringBox);
        AddField(MeshSectionPanel, "RSSI threshold", MacMeshRssiThresholdBox);
        AddField(MeshSectionPanel, "802.11r", MacMeshRoaming11rBox);
        AddField(MeshSectionPanel, "802.11k", MacMeshRoaming11kBox);
        AddField(MeshSectionPanel, "802.11v", MacMeshRoaming11vBox);
        AddButton(MeshSectionPanel, PushMeshButton, "Push mesh", PushMeshButton_Click);
    }

    /// <summary>
    /// Builds the sub-AP panel as one long StackPanel. It holds AC-level commands (load, rename,
    /// batch reboot, reboot schedule, remote login), the AP grid, per-AP commands, and a band and
    /// VAP editor whose Push and Revert buttons sit at the end.
    /// </summary>
    private void BuildSubApSection()
    {
        var subAp = AddSection(SubApTabPanel);
        AddField(subAp, "AC serial number", AcSnBox);
        AddButton(subAp, LoadSubApsButton, "Load APs", LoadSubApsButton_Click);
        Add(subAp, SubApStatsText);
        AddField(subAp, "New AC name", AcNewNameBox);
        AddButton(subAp, RenameAcButton, "Rename AC", RenameAcButton_Click);
        AddButton(subAp, BatchRebootButton, "Reboot all", BatchRebootButton_Click);
        // The reboot hour is a free-text box; no range is enforced while the layout is built.
        AddField(subAp, "Reboot hour", RebootHourBox);
        AddButton(subAp, EnableRebootScheduleButton, "Enable reboot schedule", EnableRebootScheduleButton_Click);
        AddButton(subAp, DisableRebootScheduleButton, "Disable reboot schedule", DisableRebootScheduleButton_Click);
        AddButton(subAp, EnableRemoteLoginButton, "Enable remote login", EnableRemoteLoginButton_Click);
        AddButton(subAp, DisableRemoteLoginButton, "Disable remote login", DisableRemoteLoginButton_Click);
        Add(subAp, SubApCommandStatusText);
        // Selecting an AP row raises SubApsGrid_SelectionChanged. The grid starts empty, so
        // nothing fires here.
        SubApsGrid.SelectionChanged += SubApsGrid_SelectionChanged;
        Add(subAp, SubApsGrid);

        AddButton(subAp, LoadApWifiButton, "Load AP Wi-Fi", LoadApWifiButton_Click);
        AddButton(subAp, RebootApButton, "Reboot AP", RebootApButton_Click);
        AddField(subAp, "New AP name", ApNewNameBox);
        AddButton(subAp, RenameApButton, "Rename AP", RenameApButton_Click);
        // The band radios start unchecked, so RadioBand_Checked first runs when one is chosen.
        AddRadio(subAp, Radio24Button, "2.4 GHz", "Band", RadioBand_Checked);
        AddRadio(subAp, Radio5Button, "5 GHz", "Band", RadioBand_Checked);
        // VAP slot changes raise VapSelect_SelectionChanged with the slot index as the selected
        // item's Tag ("0" to "3").
        VapSelectBox.SelectionChanged += VapSelect_SelectionChanged;
        AddField(subAp, "VAP", VapSelectBox);
        AddField(subAp, "SSID", ApSsidBox);
        AddField(subAp, "Password", ApSsidPasswordBox);
        AddField(subAp, "Encryption", VapEncodeBox);
        AddField(subAp, "Enabled", VapEnableBox);
        AddField(subAp, "Hide SSID", VapSsidHideBox);
        AddField(subAp, "VLAN ID", VapVlanIdBox);
        AddField(subAp, "Channel", ApChannelBox);
        AddField(subAp, "Power", RadioPowerBox);
        // The PHY mode combo is placed empty, with no items from FillOptions.
        AddField(subAp, "PHY mode", RadioPhymodeBox);
        AddField(subAp, "Bandwidth", RadioBandwidthBox);
        AddField(subAp, "TX power %", RadioTxPowerPercentBox);
        AddField(subAp, "Country code", RadioCountryCodeBox);
        AddField(subAp, "Max stations", RadioMaxStaBox);
        AddField(subAp, "User isolation", RadioUserIsolateBox);
        AddField(subAp, "Short GI", RadioShortGiBox);
        AddField(subAp, "Beacon interval", RadioBeaconIntervalBox);
        AddField(subAp, "Coverage threshold", RadioCoverageThresholdBox);
        AddField(subAp, "Fragment threshold", RadioFragmentThresholdBox);
        AddField(subAp, "RTS threshold", RadioRtsThresholdBox);
        AddButton(subAp, PushApWifiButton, "Push", PushApWifiButton_Click);
        AddButton(subAp, RevertApWifiButton, "Revert", RevertApWifiButton_Click);
        Add(subAp, ApWifiDetailText);
    }

    /// <summary>
    /// Builds the Wi-Fi template panel with template list buttons, the grid and the editor fields
    /// in the same band and VAP shape as the sub-AP editor. It ends with the apply target: an AC
    /// serial, its AP list and the apply button.
    /// </summary>
    private void BuildWifiTemplateSection()
    {
        var templates = AddSection(WifiTemplateTabPanel);
        AddButton(templates, LoadTemplatesButton, "Load", LoadTemplatesButton_Click);
        AddButton(templates, NewTemplateButton, "New", NewTemplateButton_Click);
        AddButton(templates, SaveTemplateButton, "Save", SaveTemplateButton_Click);
        AddButton(templates, DeleteTemplateButton, "Delete", DeleteTemplateButton_Click);
        Add(templates, TemplateApplyResultText);
        TemplatesGrid.SelectionChanged += TemplatesGrid_SelectionChanged;
        Add(templates, TemplatesGrid);
        AddField(templates, "Name", TemplateNameBox);
        AddField(templates, "Description", TemplateDescriptionBox);
        // The template band radios use the group "TplBand", so they work independently of the
        // sub-AP "Band" radios.
        AddRadio(templates, TplRadio24Button, "2.4 GHz", "TplBand", TplRadioBand_Checked);
        AddRadio(templates, TplRadio5Button, "5 GHz", "TplBand", TplRadioBand_Checked);
        TplVapSelectBox.SelectionChanged += TplVapSelect_SelectionChanged;
        AddField(templates, "VAP", TplVapSelectBox);
        AddField(templates, "SSID", TplSsidBox);
        AddField(templates, "Password", TplSsidPasswordBox);
        AddField(templates, "Encryption", TplVapEncodeBox);
        AddField(templates, "Enabled", TplVapEnableBox);
        AddField(templates, "Hide SSID", TplVapSsidHideBox);
        AddField(templates, "VLAN ID", TplVapVlanIdBox);
        AddField(templates, "Channel", TplChannelBox);
        AddField(templates, "Power", TplPowerBox);
        AddField(templates, "AC serial number", ApplyAcSnBox);
        AddButton(templates, LoadApplyApsButton, "Load APs", LoadApplyApsButton_Click);
        // ApplyApsListBox reports selection changes to its handler; it starts with no items.
        ApplyApsListBox.SelectionChanged += ApplyApsListBox_SelectionChanged;
        Add(templates, ApplyApsListBox);
        AddButton(templates, ApplyTemplateButton, "Apply template", ApplyTemplateButton_Click);
    }

    /// <summary>
    /// Builds the config template panel. A list with an ownership note comes first, then device
    /// defaults and capability checks, two Wi-Fi bands through AddTemplateBand, the timed reboot,
    /// the device password, and the apply target list with its button.
    /// </summary>
    private void BuildConfigTemplateSection()
    {
        var configTemplates = AddSection(ConfigTemplatesPanel);
        AddButton(configTemplates, LoadConfigTemplatesButton, "Load", LoadConfigTemplatesButton_Click);
        AddButton(configTemplates, NewConfigTemplateButton, "New", NewConfigTemplateButton_Click);
        AddButton(configTemplates, SaveConfigTemplateButton, "Save", SaveConfigTemplateButton_Click);
        AddButton(configTemplates, DeleteConfigTemplateButton, "Delete", DeleteConfigTemplateButton_Click);
        Add(configTemplates, ConfigTemplateApplyResultText);
        ConfigTemplatesGrid.SelectionChanged += ConfigTemplatesGrid_SelectionChanged;
        Add(configTemplates, ConfigTemplatesGrid);
        // The ownership text is placed right under the template grid, with no text set here.
        Add(configTemplates, ConfigTemplateOwnershipText);
        AddField(configTemplates, "Model", CtModelBox);
        AddField(configTemplates, "Device type", CtDeviceTypeBox);
        Add(configTemplates, CtVendorText);
        AddField(configTemplates, "Default port", CtDefaultPortBox);
        AddField(configTemplates, "Login protocol", CtLoginProtocolBox);
        AddField(configTemplates, "Default username", CtDefaultUsernameBox);
        AddField(configTemplates, "Default password", CtDefaultPasswordBox);
        AddCheck(configTemplates, CtAutoApplyCheck, "Auto apply");
        AddCheck(configTemplates, CtCapVlanCheck, "VLAN");
        AddCheck(configTemplates, CtCapPoeCheck, "PoE");
        AddCheck(configTemplates, CtCapLldpCheck, "LLDP");
        AddField(configTemplates, "Notes", CtNotesBox);
        // Both bands are laid out in the same ten-field shape. Only hidden and encryption are
        // combos; channel, bandwidth, radio, power, beacon and max clients are free text.
        AddTemplateBand(configTemplates, "2.4 GHz", Ct2gSsidBox, Ct2gPasswordBox, Ct2gChannelBox, Ct2gEncryptionBox, Ct2gHiddenBox, Ct2gBandwidthBox, Ct2gRadioBox, Ct2gTxPowerBox, Ct2gBeaconBox, Ct2gMaxClientsBox);
        AddTemplateBand(configTemplates, "5 GHz", Ct5gSsidBox, Ct5gPasswordBox, Ct5gChannelBox, Ct5gEncryptionBox, Ct5gHiddenBox, Ct5gBandwidthBox, Ct5gRadioBox, Ct5gTxPowerBox, Ct5gBeaconBox, Ct5gMaxClientsBox);
        AddCheck(configTemplates, CtTimeRebootEnabledCheck, "Timed reboot");
        // The reboot schedule is a free-text cron string; no format is checked while the layout is
        // built.
        AddField(configTemplates, "Reboot schedule (cron)", CtTimeRebootCronBox);
        AddField(configTemplates, "Device password", CtDevicePasswordBox);
        // The apply device list sits just above the apply button and receives no handler here.
        Add(configTemplates, ConfigTemplateApplyDevicesListBox);
        AddButton(configTemplates, ApplyConfigTemplateButton, "Apply template", ApplyConfigTemplateButton_Click);
    }

    /// <summary>
    /// Builds the device group panel: list buttons, the groups grid, and the name, description,
    /// template and auto apply fields. The member list follows, with two ways to add a member.
    /// </summary>
    private void BuildDeviceGroupSection()
    {
        var groups = AddSection(DeviceGroupsPanel);
        AddButton(groups, LoadDeviceGroupsButton, "Load", LoadDeviceGroupsButton_Click);
        AddButton(groups, NewDeviceGroupButton, "New", NewDeviceGroupButton_Click);
        AddButton(groups, SaveDeviceGroupButton, "Save", SaveDeviceGroupButton_Click);
        AddButton(groups, DeleteDeviceGroupButton, "Delete", DeleteDeviceGroupButton_Click);
        Add(groups, DeviceGroupResultText);
        DeviceGroupsGrid.SelectionChanged += DeviceGroupsGrid_SelectionChanged;
        Add(groups, DeviceGroupsGrid);
        AddField(groups, "Name", DgNameBox);
        AddField(groups, "Description", DgDescriptionBox);
        AddField(groups, "Template", DgTemplateCombo);
        AddField(groups, "Auto apply", DgAutoApplyCombo);
        // The member list is placed here, but its chip template is assigned later in
        // BuildRowActions.
        Add(groups, DeviceGroupMembersList);
        AddField(groups, "Device", DgAddMemberDeviceCombo);
        // Both add buttons read "Add". This one takes the device chosen in the combo above, and
        // the next one takes the MAC typed into DgManualMacBox.
        AddButton(groups, AddDeviceGroupMemberFromListButton, "Add", AddDeviceGroupMemberFromListButton_Click);
        AddField(groups, "MAC", DgManualMacBox);
        AddButton(groups, AddDeviceGroupMemberManualButton, "Add", AddDeviceGroupMemberManualButton_Click);
    }

    /// <summary>
    /// Builds seven Network sub-sections (WAN, LAN, DMZ, MAC clone, NAT, DHCP binding, IGMP/MLD and
    /// UPnP grouped as listed), each with its own section Grid. Load and Save buttons come first in
    /// each.
    /// </summary>
    private void BuildNetworkSections()
    {
        var wan = AddSection(NetworkWanPanel);
        AddButton(wan, LoadWanButton, "Load", LoadWanButton_Click);
        AddButton(wan, SaveWanButton, "Save", SaveWanButton_Click);
        // WanTypeCombo's handler is subscribed before FillOptions adds its items. No type is
        // selected, so neither the PPPoE nor the static field panel is affected during
        // construction.
        WanTypeCombo.SelectionChanged += WanTypeCombo_SelectionChanged;
        AddField(wan, "WAN type", WanTypeCombo);
        // The PPPoE and static field groups are placed as whole panels, then filled, so each group
        // sits under the type combo as one block.
        Add(wan, WanPppoeFieldsPanel);
        AddField(WanPppoeFieldsPanel, "PPPoE user", WanPppoeUserBox);
        AddField(WanPppoeFieldsPanel, "PPPoE password", WanPppoePassBox);
        Add(wan, WanStaticFieldsPanel);
        AddField(WanStaticFieldsPanel, "IP", WanStaticIpBox);
        AddField(WanStaticFieldsPanel, "Netmask", WanStaticNetmaskBox);
        AddField(WanStaticFieldsPanel, "Gateway", WanStaticGatewayBox);
        AddField(wan, "MTU", WanMtuBox);
        AddField(wan, "DNS 1", WanDns1Box);
        AddField(wan, "DNS 2", WanDns2Box);

        var lan = AddSection(NetworkLanPanel);
        AddButton(lan, LoadLanButton, "Load", LoadLanButton_Click);
        AddButton(lan, SaveLanButton, "Save", SaveLanButton_Click);
        AddField(lan, "IP", LanIpBox);
        AddField(lan, "Netmask", LanNetmaskBox);
        // Both events go to the same handler, so it runs whenever DHCP is turned on or off. The
        // check starts unchecked and raises neither event here.
        LanDhcpEnableCheck.Checked += LanDhcpEnableCheck_Changed;
        LanDhcpEnableCheck.Unchecked += LanDhcpEnableCheck_Changed;
        AddCheck(lan, LanDhcpEnableCheck, "DHCP server");
        Add(lan, LanDhcpRangePanel);
        AddField(LanDhcpRangePanel, "DHCP start", LanDhcpStartBox);
        AddField(LanDhcpRangePanel, "DHCP end", LanDhcpEndBox);
        AddField(lan, "DNS 1", LanDns1Box);
        AddField(lan, "DNS 2", LanDns2Box);

        var dmz = AddSection(NetworkDmzPanel);
        AddButton(dmz, LoadDmzButton, "Load", LoadDmzButton_Click);
        AddButton(dmz, SaveDmzButton, "Save", SaveDmzButton_Click);
        AddCheck(dmz, DmzEnabledCheck, "DMZ");
        AddField(dmz, "Host IP", DmzHostIpBox);

        var macClone = AddSection(NetworkMacClonePanel);
        AddButton(macClone, LoadMacCloneButton, "Load", LoadMacCloneButton_Click);
        AddButton(macClone, SaveMacCloneButton, "Save", SaveMacCloneButton_Click);
        // The clone type handler is subscribed before the combo has items, so it first runs when a
        // type is chosen.
        MacCloneTypeCombo.SelectionChanged += MacCloneTypeCombo_SelectionChanged;
        AddField(macClone, "Clone type", MacCloneTypeCombo);
        Add(macClone, MacCloneCustomFieldPanel);
        AddField(MacCloneCustomFieldPanel, "Custom MAC", MacCloneCustomMacBox);

        // The NAT and DHCP binding sections have no Save button: their forms add one entry each,
        // and removal goes through the per-row Delete buttons added in BuildRowActions.
        var nat = AddSection(NetworkNatPanel);
        AddButton(nat, LoadNatButton, "Load", LoadNatButton_Click);
        Add(nat, NatRulesGrid);
        AddField(nat, "Name", NatNameBox);
        AddField(nat, "Protocol", NatProtoCombo);
        AddField(nat, "External port", NatSportBox);
        AddField(nat, "Internal IP", NatIpBox);
        AddField(nat, "Internal port", NatDportBox);
        AddButton(nat, AddNatRuleButton, "Add rule", AddNatRuleButton_Click);

        var dhcpBind = AddSection(NetworkDhcpBindPanel);
        AddButton(dhcpBind, LoadDhcpBindButton, "Load", LoadDhcpBindButton_Click);
        Add(dhcpBind, DhcpBindGrid);
        AddField(dhcpBind, "Name", DhcpBindNameBox);
        AddField(dhcpBind, "MAC", DhcpBindMacBox);
        AddField(dhcpBind, "IP", DhcpBindIpBox);
        AddButton(dhcpBind, AddDhcpBindButton, "Add binding", AddDhcpBindButton_Click);

        // The IGMP and MLD sections pair each proxy check with a free-text WAN box, plus a timeout
        // box for snooping.
        var igmp = AddSection(NetworkIgmpPanel);
        AddButton(igmp, LoadIgmpButton, "Load", LoadIgmpButton_Click);
        AddButton(igmp, SaveIgmpButton, "Save", SaveIgmpButton_Click);
        AddCheck(igmp, IgmpSnoopingCheck, "IGMP snooping");
        AddField(igmp, "Snooping timeout", IgmpSnoopingTimeoutBox);
        AddCheck(igmp, IgmpProxyCheck, "IGMP proxy");
        AddField(igmp, "Proxy WAN", IgmpProxyWanBox);
        AddCheck(igmp, MldMonitorCheck, "MLD monitor");
        AddCheck(igmp, MldProxyCheck, "MLD proxy");
        AddField(igmp, "MLD proxy WAN", MldProxyWanBox);

        var upnp = AddSection(NetworkUpnpPanel);
        AddButton(upnp, LoadUpnpButton, "Load", LoadUpnpButton_Click);
        AddButton(upnp, SaveUpnpButton, "Save", SaveUpnpButton_Click);
        AddCheck(upnp, UpnpEnabledCheck, "UPnP");
        Add(upnp, UpnpPortTableGrid);
    }

    /// <summary>
    /// The four filter sections share one shape, built by AddFilterSection: a RuleListEditor above
    /// Load and Save buttons, each section with its own handlers.
    /// </summary>
    private void BuildSecuritySections()
    {
        AddFilterSection(SecurityIpFilterPanel, IpFilterEditor, LoadIpFilterButton, LoadIpFilterButton_Click, SaveIpFilterButton, SaveIpFilterButton_Click);
        AddFilterSection(SecurityMacFilterPanel, MacFilterEditor, LoadMacFilterButton, LoadMacFilterButton_Click, SaveMacFilterButton, SaveMacFilterButton_Click);
        AddFilterSection(SecurityUrlFilterPanel, UrlFilterEditor, LoadUrlFilterButton, LoadUrlFilterButton_Click, SaveUrlFilterButton, SaveUrlFilterButton_Click);
        AddFilterSection(SecurityRateLimitPanel, RateLimitEditor, LoadRateLimitButton, LoadRateLimitButton_Click, SaveRateLimitButton, SaveRateLimitButton_Click);
    }

    /// <summary>
    /// Builds six Wireless sub-sections. Unlike the Network ones, each lists its fields first and
    /// puts Load and Save at the bottom.
    /// </summary>
    private void BuildWirelessSections()
    {
        var wifi = AddSection(WirelessWifiPanel);
        // Band steering is one check above both bands, not a per-band setting.
        AddCheck(wifi, WifiBandSteeringCheck, "Band steering");
        AddWifiBand(wifi, "2.4 GHz", Wifi2gSsidBox, Wifi2gPasswordBox, Wifi2gEncryptionCombo, Wifi2gChannelBox, Wifi2gBandwidthCombo, Wifi2gTxPowerBox, Wifi2gMaxClientsBox, Wifi2gHiddenCheck, Wifi2gDisabledCheck, Wifi2gIsolationCheck);
        AddWifiBand(wifi, "5 GHz", Wifi5gSsidBox, Wifi5gPasswordBox, Wifi5gEncryptionCombo, Wifi5gChannelBox, Wifi5gBandwidthCombo, Wifi5gTxPowerBox, Wifi5gMaxClientsBox, Wifi5gHiddenCheck, Wifi5gDisabledCheck, Wifi5gIsolationCheck);
        AddButton(wifi, LoadWifiButton, "Load", LoadWifiButton_Click);
        AddButton(wifi, SaveWifiButton, "Save", SaveWifiButton_Click);

        // The guest bands use AddGuestBand, which lays out only SSID, password, encryption, hidden
        // and disabled.
        var guest = AddSection(WirelessGuestWifiPanel);
        AddGuestBand(guest, "2.4 GHz", Guest2gSsidBox, Guest2gPasswordBox, Guest2gEncryptionCombo, Guest2gHiddenCheck, Guest2gDisabledCheck);
        AddGuestBand(guest, "5 GHz", Guest5gSsidBox, Guest5gPasswordBox, Guest5gEncryptionCombo, Guest5gHiddenCheck, Guest5gDisabledCheck);
        AddButton(guest, LoadGuestWifiButton, "Load", LoadGuestWifiButton_Click);
        AddButton(guest, SaveGuestWifiButton, "Save", SaveGuestWifiButton_Click);

        var advanced = AddSection(WirelessWifiAdvPanel);
        AddField(advanced, "Isolation", WifiAdvIsolateCombo);
        AddField(advanced, "STBC", WifiAdvStbcCombo);
        AddField(advanced, "802.11h", WifiAdv80211hCombo);
        AddField(advanced, "WMM", WifiAdvWmmCombo);
        AddButton(advanced, LoadWifiAdvButton, "Load", LoadWifiAdvButton_Click);
        AddButton(advanced, SaveWifiAdvButton, "Save", SaveWifiAdvButton_Click);

        var wps = AddSection(WirelessWpsPanel);
        AddField(wps, "WPS", WpsEnableCombo);
        AddButton(wps, LoadWpsButton, "Load", LoadWpsButton_Click);
        AddButton(wps, SaveWpsButton, "Save", SaveWpsButton_Click);

        var country = AddSection(WirelessCountryCodePanel);
        AddField(country, "Country code", CountryCodeBox);
        AddButton(country, LoadCountryCodeButton, "Load", LoadCountryCodeButton_Click);
        AddButton(country, SaveCountryCodeButton, "Save", SaveCountryCodeButton_Click);

        var roaming = AddSection(WirelessRoamingPanel);
        AddField(roaming, "Fast transition", RoamingFtEnableCombo);
        AddField(roaming, "FT over DS", RoamingFtOverDsCombo);
        AddField(roaming, "Mobility domain", RoamingMobilityDomainBox);
        AddField(roaming, "802.11k", Roaming80211kCombo);
        AddField(roaming, "802.11v", Roaming80211vCombo);
        AddField(roaming, "RSSI threshold", RoamingRssiThresholdBox);
        AddButton(roaming, LoadRoamingButton, "Load", LoadRoamingButton_Click);
        AddButton(roaming, SaveRoamingButton, "Save", SaveRoamingButton_Click);
    }

    /// <summary>
    /// Builds the four Services sections in the same fields-then-buttons order as Wireless, except
    /// VPN, which puts Load before its entry grid and add form.
    /// </summary>
    private void BuildServicesSections()
    {
        var mesh = AddSection(ServicesMeshPanel);
        AddCheck(mesh, MeshEnableCheck, "Mesh");
        AddField(mesh, "Role", MeshRoleCombo);
        AddCheck(mesh, MeshSteeringCheck, "Steering");
        AddField(mesh, "Mesh ID", MeshIdBox);
        AddField(mesh, "Mesh password", MeshPasswordBox);
        AddButton(mesh, LoadMeshButton, "Load", LoadMeshButton_Click);
        AddButton(mesh, SaveMeshButton, "Save", SaveMeshButton_Click);

        var qos = AddSection(ServicesQosPanel);
        AddCheck(qos, QosEnableCheck, "QoS");
        AddField(qos, "Download speed", QosDownSpeedBox);
        AddField(qos, "Upload speed", QosUpSpeedBox);
        AddCheck(qos, QosGameEnableCheck, "Game acceleration");
        AddButton(qos, LoadQosButton, "Load", LoadQosButton_Click);
        AddButton(qos, SaveQosButton, "Save", SaveQosButton_Click);

        // The VPN section lists entries in a grid and adds one through the form. It has no Save or
        // per-row delete.
        var vpn = AddSection(ServicesVpnPanel);
        AddButton(vpn, LoadVpnButton, "Load", LoadVpnButton_Click);
        Add(vpn, VpnEntriesGrid);
        AddField(vpn, "Name", VpnNameBox);
        AddField(vpn, "Protocol", VpnProtoCombo);
        AddField(vpn, "Server", VpnServerBox);
        AddField(vpn, "Username", VpnUsernameBox);
        AddField(vpn, "Password", VpnPasswordBox);
        AddButton(vpn, AddVpnButton, "Add VPN", AddVpnButton_Click);

        var portal = AddSection(ServicesPortalConfigPanel);
        AddCheck(portal, PortalConfigEnableCheck, "Portal");
        AddField(portal, "Portal", PortalSelectCombo);
        AddField(portal, "Redirect URL", PortalRedirectUrlBox);
        AddField(portal, "Session timeout", PortalSessionTimeoutBox);
        AddField(portal, "Idle timeout", PortalIdleTimeoutBox);
        AddField(portal, "Bandwidth up", PortalBandwidthUpBox);
        AddField(portal, "Bandwidth down", PortalBandwidthDownBox);
        AddButton(portal, LoadPortalConfigButton, "Load", LoadPortalConfigButton_Click);
        AddButton(portal, SavePortalConfigButton, "Save", SavePortalConfigButton_Click);
    }

    /// <summary>
    /// Wraps the given section Grid's content in a new StackPanel, appends the Grid to
    /// SubTabContentHost, and returns the StackPanel for filling. Each section Grid and each
    /// control field may be placed only once, because a WPF element can have a single parent and
    /// adding it to a second panel throws.
    /// </summary>
    private StackPanel AddSection(Grid section)
    {
        var content = new StackPanel();
        // The StackPanel is the Grid's only child and takes its single cell, so callers never add
        // directly to the Grid.
        section.Children.Add(content);
        SubTabContentHost.Children.Add(section);
        return content;
    }

    /// <summary>
    /// Places the editor above the Load and Save buttons and subscribes the given handlers. The
    /// caller supplies all four, which lets each filter section stay independent.
    /// </summary>
    private void AddFilterSection(Grid section, RuleListEditor editor, Button loadButton, RoutedEventHandler load, Button saveButton, RoutedEventHandler save)
    {
        var content = AddSection(section);
        Add(content, editor);
        AddButton(content, loadButton, "Load", load);
        AddButton(content, saveButton, "Save", save);
    }

    /// <summary>
    /// Returns the element with its own static type, such as a new WrapPanel, so callers can keep
    /// adding to it without a cast.
    /// </summary>
    private static T Add<T>(Panel parent, T element) where T : UIElement
    {
        parent.Children.Add(element);
        return element;
    }

    /// <summary>
    /// Adds a new caption TextBlock and then the input as two separate children. In a vertical
    /// StackPanel the caption sits above the input, and in a WrapPanel beside it; the caption is
    /// not linked to the input as a Label target.
    /// </summary>
    private static void AddField(Panel parent, string label, UIElement input)
    {
        parent.Children.Add(new TextBlock { Text = label });
        parent.Children.Add(input);
    }

    /// <summary>
    /// The caption becomes the CheckBox's own Content, so no separate TextBlock is added.
    /// </summary>
    private static void AddCheck(Panel parent, CheckBox check, string text)
    {
        check.Content = text;
        parent.Children.Add(check);
    }

    /// <summary>
    /// Sets the caption, subscribes the click handler and places the button. Passing the same
    /// button twice would subscribe the handler again and then throw on the second placement.
    /// </summary>
    private static void AddButton(Panel parent, Button button, string text, RoutedEventHandler click)
    {
        button.Content = text;
        button.Click += click;
        parent.Children.Add(button);
    }

    /// <summary>
    /// GroupName makes the radio exclusive with every other radio of that name under the same root,
    /// whichever panel each one is in.
    /// </summary>
    private static void AddRadio(Panel parent, RadioButton radio, string text, string group, RoutedEventHandler onChecked)
    {
        radio.Content = text;
        radio.GroupName = group;
        radio.Checked += onChecked;
        parent.Children.Add(radio);
    }

    /// <summary>
    /// Lays out one SSID band: a caption with the band name and SSID box, then hidden and isolation
    /// checks, the Enabled combo, and VLAN ID and max clients boxes.
    /// </summary>
    private static void AddSsidBand(Panel parent, string band, TextBox ssid, CheckBox hidden, CheckBox isolation, ComboBox enabled, TextBox vlanId, TextBox maxClients)
    {
        AddField(parent, band + " SSID", ssid);
        AddCheck(parent, hidden, "Hidden");
        AddCheck(parent, isolation, "Client isolation");
        AddField(parent, "Enabled", enabled);
        AddField(parent, "VLAN ID", vlanId);
        AddField(parent, "Max clients", maxClients);
    }

    /// <summary>
    /// Lays out one radio band, captioned "&lt;band&gt; radio" on its Enabled combo, with the PHY
    /// mode TextBlock added last and uncaptioned.
    /// </summary>
    private static void AddRadioBand(Panel parent, string band, ComboBox enabled, TextBox channel, TextBox bandwidth, TextBox txPower, TextBox maxClients, TextBox country, TextBlock phymode)
    {
        AddField(parent, band + " radio", enabled);
        AddField(parent, "Channel", channel);
        AddField(parent, "Bandwidth", bandwidth);
        AddField(parent, "TX power", txPower);
        AddField(parent, "Max clients", maxClients);
        AddField(parent, "Country", country);
        // The PHY mode text is added directly, with no caption, so it appears under the country
        // box.
        parent.Children.Add(phymode);
    }

    /// <summary>
    /// Lays out one config template band as ten captioned fields, only the first of which names the
    /// band, such as "2.4 GHz SSID".
    /// </summary>
    private static void AddTemplateBand(Panel parent, string band, TextBox ssid, PasswordBox password, TextBox channel, ComboBox encryption, ComboBox hidden, TextBox bandwidth, TextBox radio, TextBox txPower, TextBox beacon, TextBox maxClients)
    {
        AddField(parent, band + " SSID", ssid);
        AddField(parent, "Password", password);
        AddField(parent, "Channel", channel);
        AddField(parent, "Encryption", encryption);
        AddField(parent, "Hidden", hidden);
        AddField(parent, "Bandwidth", bandwidth);
        AddField(parent, "Radio", radio);
        AddField(parent, "TX power", txPower);
        AddField(parent, "Beacon interval", beacon);
        AddField(parent, "Max clients", maxClients);
    }

    /// <summary>
    /// Lays out one Wi-Fi band with seven captioned inputs followed by the hidden, disabled and
    /// isolation checks.
    /// </summary>
    private static void AddWifiBand(Panel parent, string band, TextBox ssid, PasswordBox password, ComboBox encryption, TextBox channel, ComboBox bandwidth, TextBox txPower, TextBox maxClients, CheckBox hidden, CheckBox disabled, CheckBox isolation)
    {
        AddField(parent, band + " SSID", ssid);
        AddField(parent, "Password", password);
        AddField(parent, "Encryption", encryption);
        AddField(parent, "Channel", channel);
        AddField(parent, "Bandwidth", bandwidth);
        AddField(parent, "TX power", txPower);
        AddField(parent, "Max clients", maxClients);
        AddCheck(parent, hidden, "Hidden");
        AddCheck(parent, disabled, "Disabled");
        AddCheck(parent, isolation, "Client isolation");
    }

    /// <summary>
    /// Lays out one guest band, captioned "&lt;band&gt; guest SSID", with password, encryption,
    /// hidden and disabled, and nothing for channel or power.
    /// </summary>
    private static void AddGuestBand(Panel parent, string band, TextBox ssid, PasswordBox password, ComboBox encryption, CheckBox hidden, CheckBox disabled)
    {
        AddField(parent, band + " guest SSID", ssid);
        AddField(parent, "Password", password);
        AddField(parent, "Encryption", encryption);
        AddCheck(parent, hidden, "Hidden");
        AddCheck(parent, disabled, "Disabled");
    }
}
