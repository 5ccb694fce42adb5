/*
 * Thin host window that replaces its content with an electronic map view. The view is built from
 * the given API client, credential store and locale; the optional camera-wall callback and
 * recording coordinator are passed through unchanged and may be null.
 */
using System.Collections.Generic;
using System.Windows;
using ZaltaTro.App.Controls;
using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Recording;

namespace ZaltaTro.App.Windows;

public partial class ElectronicMapWindow : Window
{
    public ElectronicMapWindow(
        FenvoRixApiClient api,
        ICredentialStore credentialStore,
        LocaleCatalog locale,
        System.Action<IReadOnlyList<int>>? openCameraWallWithCameras = null,
        CameraRecordingCoordinator? recordingCoordinator = null)
    {
        InitializeComponent();
        Content = new ElectronicMapView(api, credentialStore, locale, recordingCoordinator, openCameraWallWithCameras);
    }
}
