/*
 * Maps AI events to camera-wall sidebar rows, one per event, filling gaps with placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZaltaTro.Core.Automation;

namespace ZaltaTro.App.Tabs;

public partial class CameraWallTab : UserControl, IDisposable
{
    /// <summary>
    /// Fallbacks: a null device id becomes 0, a missing name becomes "Camera #" plus the id, a
    /// blank type becomes a dash, and detail falls back to label, then a dash. ToList enumerates
    /// the events once, up front.
    /// </summary>
    internal static IReadOnlyList<EventSidebarRow> BuildEventSidebarRows(IEnumerable<AiEvent> events) =>
        events.Select(evt => new EventSidebarRow(
            evt.DeviceId ?? 0,
            FormatTime(evt.CreatedAt),
            evt.DeviceName ?? $"Camera #{evt.DeviceId}",
            string.IsNullOrWhiteSpace(evt.EventType) ? "—" : evt.EventType,
            evt.Detail ?? evt.Label ?? "—")).ToList();
}
