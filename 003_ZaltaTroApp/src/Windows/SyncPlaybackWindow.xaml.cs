using ZaltaTro.App.Localization;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Unosquare.FFME.Common;
using MediaElement = Unosquare.FFME.MediaElement;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Synchronized playback of up to four recordings around one instant. One <see cref="MediaElement"/> slot
/// is the leader: the first slot that opens becomes it, its tick drives <see cref="SyncPlaybackPlanner.DecideFollower"/>
/// for every open follower, and its speed controls broadcast to all of them.
///
/// Deliberately lean: no individual seek/step/skip — the leader keeps playing; Pause/Resume, speed
/// and Re-sync are broadcast.
///
/// Each slot carries a status: gaps, out-of-file positions and failed slots are surfaced, never hidden.
/// </summary>
public partial class SyncPlaybackWindow : Window
{
    private const int MaxSlots = 4;
    /// <summary>How far either side of the instant we let the NVR match a recording at all, so "no recording" means none near that time.</summary>
    private static readonly TimeSpan SearchHalfWindow = TimeSpan.FromHours(1);

    private readonly INvrClient _nvrClient;
    private readonly int _nvrId;
    private readonly DateTime _instantUtc;
    private readonly Func<Window, DeviceCredential?>? _credentialProvider;
    private readonly MediaElement[] _players;
    private readonly TextBlock[] _statuses;
    private readonly SyncSlotPlan?[] _plans = new SyncSlotPlan?[MaxSlots];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>Bumped by Load and by closing, so a load that finishes late can never attach players to a window nobody can see.</summary>
    private int _loadVersion;
    /// <summary>-1 while nothing has opened yet; afterwards always the first slot that opened.</summary>
    private int _leaderSlot = -1;

    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    public SyncPlaybackWindow(INvrClient nvrClient, int nvrId, int startChannel, DateTime instantUtc,
        Func<Window, DeviceCredential?>? credentialProvider = null)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _credentialProvider = credentialProvider;
        _nvrId = nvrId;
        _instantUtc = DateTime.SpecifyKind(instantUtc, DateTimeKind.Utc);
        _players = [Player1, Player2, Player3, Player4];
        _statuses = [Status1, Status2, Status3, Status4];

        // Default pick: start channel .. +3 on the same NVR.
        ChannelsBox.Text = string.Join(",", Enumerable.Range(startChannel, MaxSlots));
        InstantText.Text = _instantUtc.ToLocalTime().ToString("G");

        _timer.Tick += Timer_Tick;
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => Shutdown();
    }

    private async void LoadButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>Pulls every follower back onto the leader's clock — the drift the per-tick pull corrects, corrected now.</summary>
    private void ResyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (_leaderSlot < 0 || _plans[_leaderSlot] is not { File: { } leaderFile })
            return; // nothing playing to sync to

        // Anchored to the leader's file: the wall clock comes from the file begin.
        var wall = SyncPlaybackPlanner.WallClock(leaderFile, _players[_leaderSlot].Position);
        for (var i = 0; i < MaxSlots; i++)
        {
            if (i == _leaderSlot || _plans[i] is not { State: SyncSlotState.Playing, File: { } f })
                continue;
            if (wall >= f.Begin && wall < f.End)
                _players[i].Position = wall - f.Begin;
        }
    }

    private async Task LoadAsync()
    {
        // Capturing the incremented version lets every await below detect a newer Load or a close
        // and stop touching slots.
        var version = ++_loadVersion;
        _timer.Stop();
        // Cleared so the first slot that opens during this load becomes the leader, rather than a
        // slot from a previous load.
        _leaderSlot = -1;

        var channels = SyncPlaybackPlanner.ParseChannelRefList(ChannelsBox.Text, MaxSlots, _nvrId);

        // Reset every slot first: a re-resolve must not leave a tile showing the previous channel's picture.
        for (var i = 0; i < MaxSlots; i++)
        {
            _plans[i] = null;
            _statuses[i].Text = i < channels.Count ? "…" : "";
            // Awaited per slot so a player from the previous load is stopped before any new open
            // begins.
            await StopQuietly(_players[i]);
        }

        // Search spans one hour either side, so a file is only matched when it lies near the
        // instant.
        var wantedFrom = _instantUtc - SearchHalfWindow;
        var wantedTo = _instantUtc + SearchHalfWindow;

        for (var i = 0; i < channels.Count; i++)
        {
            var chRef = channels[i];
            try
            {
                var search = await _nvrClient.SearchRecordingsAsync(
                    chRef.NvrId, chRef.Channel, wantedFrom, wantedTo, null, null).ConfigureAwait(true);
                // A newer load or a close has already reset the slots, so writing this result
                // would overwrite the newer state.
                if (version != _loadVersion) return; // a newer Load / a close superseded this one

                var plan = SyncPlaybackPlanner.PlanSlot(chRef, search.Files, _instantUtc);
                _plans[i] = plan;
                switch (plan.State)
                {
                    case SyncSlotState.Playing:
                        await OpenSlotAsync(i, plan, version);
                        break;
                    case SyncSlotState.Gap:
                        _statuses[i].Text = plan.NextStart is { } nextStart
                            ? string.Format(L("nvrSync.statusGap"), chRef.Channel, nextStart.ToLocalTime().ToString("T"))
                            : string.Format(L("nvrSync.statusGapNoNext"), chRef.Channel);
                        break;
                    default: // NoRecording
                        _statuses[i].Text = string.Format(L("nvrSync.statusNone"), chRef.Channel);
                        break;
                }
            }
            catch (Exception ex) when (ex is NvrException or HttpRequestException or UriFormatException)
            {
                if (version != _loadVersion) return;
                _plans[i] = null;
                _statuses[i].Text = string.Format(L("nvrSync.statusFailed"), chRef.Channel, ex.Message);
            }
        }

        // The timer and Pause label only make sense once some slot is actually playing; if every
        // slot failed, the window stays idle.
        if (version == _loadVersion && _leaderSlot >= 0)
        {
            PlayPauseButton.Content = L("nvrTab.clipsPause");
            _timer.Start();
        }
    }

    private async Task OpenSlotAsync(int slot, SyncSlotPlan plan, int version)
    {
        var file = plan.File!;
        string? rawUrl = await _nvrClient.GetRecordUrlAsync(plan.Channel.NvrId, plan.Channel.Channel, file.FileName,
            file.Begin, file.End).ConfigureAwait(true);
        if (version != _loadVersion) return;
        if (rawUrl is null)
        {
            FailSlot(slot, plan, L("nvrRecordings.noPlayableUrl"));
            return;
        }

        // rtsp(s) streams need the device credential folded in, resolved per slot.
        DeviceCredential? credential = null;
        if (_credentialProvider is not null && Uri.TryCreate(rawUrl, UriKind.Absolute, out var rawUri) && rawUri.Scheme is "rtsp" or "rtsps")
        {
            // The provider may show a prompt, so the version is checked again after it returns.
            credential = _credentialProvider(this); // null = nothing to play with
            if (version != _loadVersion) return;
            if (credential is null)
            {
                FailSlot(slot, plan, L("nvrSync.reasonNoCredentials"));
                return;
            }
        }
        var prepared = PlaybackRtspUrl.Prepare(rawUrl, credential?.Username, credential?.Password);
        if (prepared is null)
        {
            FailSlot(slot, plan, L("nvrRecordings.noPlayableUrl"));
            return;
        }

        var player = _players[slot];
        string? playerMessage = null;
        // The failure event can carry a more specific message than Open's false result, so it is
        // captured while the open is in progress.
        void OnFailed(object? sender, MediaFailedEventArgs e) => playerMessage = e.ErrorException?.Message;

        player.MediaFailed += OnFailed;
        bool opened;
        try
        {
            opened = await player.Open(new Uri(prepared.Url, UriKind.Absolute));
        }
        catch (Exception ex)
        {
            opened = false;
            playerMessage = ex.Message;
        }
        finally
        {
            // Detached in finally so a later open on the same player never writes into this call's
            // captured message.
            player.MediaFailed -= OnFailed;
        }
        // The player is deliberately left open here; Shutdown closes it or the next load's reset stops it.
        if (version != _loadVersion) return; // closed mid-open: leave the player to Shutdown

        var outcome = PlaybackOpenOutcome.From(opened, playerMessage, credential?.Username, credential?.Password);
        if (!outcome.IsReady)
        {
            await StopQuietly(player);
            FailSlot(slot, plan, (outcome.Detail ?? L("nvrSync.reasonOpenFailed")) + $" [{prepared.MaskedUrl}]");
            return;
        }

        // Speed is reset before Play so a reused slot neither starts on a stale rate nor takes a
        // rate the leader no longer has.
        player.SpeedRatio = 1.0; // a slot reused after a speed change starts back at 1x
        if (!await player.Play())
        {
            await StopQuietly(player);
            FailSlot(slot, plan, L("nvrSync.reasonPlayFailed") + $" [{prepared.MaskedUrl}]");
            return;
        }

        // Seeking happens after Play succeeds; the offset puts the file at the chosen instant,
        // e.g. file begin 10:00:00 and instant 10:12:30 gives 00:12:30.
        player.Position = plan.Offset;
        _statuses[slot].Text = string.Format(L("nvrSync.statusReady"), plan.Channel.Channel);

        // The first slot this load actually gets playing is the leader.
        if (_leaderSlot < 0)
        {
            // The leader is only assigned on success, so a failed first channel hands leadership
            // to the next one that plays.
            _leaderSlot = slot;
        }
    }

    private void FailSlot(int slot, SyncSlotPlan plan, string reason)
    {
        // Clearing the plan keeps the tick and Re-sync from ever treating this slot as a follower.
        _plans[slot] = null;
        _statuses[slot].Text = string.Format(L("nvrSync.statusFailed"), plan.Channel.Channel, reason);
    }

    /// <summary>
    /// Pull every follower onto the leader's clock and keep the statuses honest: a follower the planner keeps
    /// on Playing but whose file no longer covers the leader's moment is surfaced as "out of file",
    /// not left claiming to play while frozen.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (_leaderSlot < 0 || _plans[_leaderSlot] is not { File: { } leaderFile })
            return;
        var leader = _players[_leaderSlot];
        // Without this check, followers would be pulled toward a frozen leader position while it
        // pauses or buffers.
        if (!leader.IsPlaying) return; // user Pause (or a buffering stall): followers hold still too, positions intact

        // Leader position -> wall clock through the leader's own file.
        var wall = SyncPlaybackPlanner.WallClock(leaderFile, leader.Position);
        for (var i = 0; i < MaxSlots; i++)
        {
            // Gap, NoRecording and failed slots are skipped, so their status text stays as Load
            // left it.
            if (i == _leaderSlot || _plans[i] is not { State: SyncSlotState.Playing } plan || plan.File is not { } file)
                continue;

            var decision = SyncPlaybackPlanner.DecideFollower(wall, file, _players[i].Position);
            switch (decision.Action)
            {
                case SyncFollowerAction.Seek:
                    _players[i].Position = decision.Target;
                    break;
                case SyncFollowerAction.OutOfFile:
                    _statuses[i].Text = string.Format(L("nvrSync.statusOutOfFile"), plan.Channel.Channel);
                    break;
                default: // InSync: nothing to pull
                    _statuses[i].Text = string.Format(L("nvrSync.statusReady"), plan.Channel.Channel);
                    break;
            }
        }
    }

    private async void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        // If any open player is playing, every player is paused; only when all have stopped are
        // they all resumed, so mixed states settle in one click.
        var anyPlaying = _players.Any(p => p.IsPlaying);
        foreach (var player in _players)
        {
            if (!player.IsOpen || _plans[Array.IndexOf(_players, player)] is not { State: SyncSlotState.Playing }) continue;
            if (anyPlaying) await player.Pause(); else await player.Play();
        }
        PlayPauseButton.Content = anyPlaying ? L("nvrTab.clipsResume") : L("nvrTab.clipsPause");
    }

    /// <summary>Every open slot, not just the leader, so pulled followers don't keep drifting on a stale rate.</summary>
    private void ApplySpeed(double speed)
    {
        foreach (var player in _players)
        {
            if (player.IsOpen)
            {
                player.SpeedRatio = speed;
            }
        }
        // The badge shows the leader's actual ratio read back from the player, which can differ
        // from the requested speed.
        var displayed = _leaderSlot >= 0 ? _players[_leaderSlot].SpeedRatio : speed;
        SpeedBadgeButton.Content = PlaybackSpeed.Label(displayed);
    }

    /// <summary>
    /// With no leader yet, steps are taken from 1x.
    /// </summary>
    private double CurrentSpeed() => _leaderSlot >= 0 ? _players[_leaderSlot].SpeedRatio : 1.0;

    private void SlowerButton_Click(object sender, RoutedEventArgs e)
        => ApplySpeed(PlaybackSpeed.Slower(CurrentSpeed()));

    private void FasterButton_Click(object sender, RoutedEventArgs e)
        => ApplySpeed(PlaybackSpeed.Faster(CurrentSpeed()));

    private void SpeedBadgeButton_Click(object sender, RoutedEventArgs e) => ApplySpeed(1.0);

    /// <summary>Best-effort stop; a stop that errors is ignored.</summary>
    private static async Task StopQuietly(MediaElement player)
    {
        try { if (player.IsOpen) await player.Stop(); }
        catch (Exception) { }
    }

    /// <summary>Best-effort close; a close that errors is ignored.</summary>
    private static async Task CloseQuietly(MediaElement player)
    {
        try { await player.Close(); }
        catch (Exception) { }
    }

    /// <summary>Stop the clock and close every player.</summary>
    private void Shutdown()
    {
        _loadVersion++; // a load still in flight sees it has been superseded
        _timer.Stop();
        foreach (var player in _players)
        {
            // Discarded because Closed cannot await; each close swallows its own errors.
            _ = CloseQuietly(player);
        }
    }
}
