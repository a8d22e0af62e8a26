/*
 * Measures this client's latency to each relay the backend lists, reports the samples back, and
 * stamps the best result on every room as its predicted ping. It also hosts a new room or joins
 * one from a room card. These paths share the window's _lifetime token, so closing the window
 * cancels pending requests. The _probingPing and _joiningRoom flags stop a second probe or join
 * from starting while one is in flight.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Binding = System.Windows.Data.Binding;

namespace FenvaTra;

public partial class MainWindow : Window
{
    private async Task MeasureOwnPingAsync()
    {
        // Returns at once if a probe is running, no API client exists, or the window is shutting
        // down; the flag set next is cleared in finally on every exit.
        if (_probingPing || _api is null || _lifetime.IsCancellationRequested) return;
        _probingPing = true;
        try
        {
            using var relaysDocument = await _api.GetAsync("get_relays", null, _lifetime.Token);
            var candidates = new List<RelayCandidate>();
            foreach (var relayElement in relaysDocument.RootElement.GetProperty("relays").EnumerateArray())
                candidates.Add(new RelayCandidate
                {
                    Id = Text(relayElement, "id"),
                    Region = Text(relayElement, "region"),
                    Host = Text(relayElement, "host"),
                    Port = Number(relayElement, "port", 47800)
                });

            // All relays are probed in parallel; the median, jitter and loss read below come from
            // the same candidate objects passed to ProbeAsync.
            await Task.WhenAll(candidates.Select(relay => RelayProbeService.ProbeAsync(relay, 4, _lifetime.Token)));

            var samples = JsonSerializer.Serialize(candidates.Select(relay =>
                new { id = relay.Id, median_ms = relay.MedianMs, jitter_ms = relay.JitterMs, loss_ratio = relay.LossRatio }));
            var form = _api.PeerAuth();
            form["measurements"] = samples;
            // The report is posted before the best relay is chosen, so a failed post skips the
            // ping update and lands in the general catch.
            using var _ = await _api.PostAsync("report_relays", form, _lifetime.Token);

            // Relays with no median or total loss are dropped, and the lowest ParticipantScore
            // wins.
            var best = candidates
                .Where(r => r.MedianMs > 0 && r.LossRatio < 1.0)
                .OrderBy(RelayProbeService.ParticipantScore)
                .FirstOrDefault();
            // Clamped to at least 1 because 0 means no result, which RoomItem.PingText shows as
            // "Testing…"; a 0.4 ms median rounds to 0 and is shown as 1 ms.
            _lobbyPingMs = best == null ? 0 : Math.Max(1, (int)Math.Round(best.MedianMs));
            foreach (var room in _state.Rooms) room.PredictedPing = _lobbyPingMs;
            if (best != null) StatusText.Text = $"Ping tested through {best.Region}: {_lobbyPingMs} ms.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure resets every known ping to 0, so rooms show "Testing…" instead of
            // a stale value.
            _lobbyPingMs = 0;
            foreach (var item in _state.OnlinePlayers) item.PingMs = 0;
            foreach (var room in _state.Rooms) room.PredictedPing = 0;
            StatusText.Text = "Ping test: " + exception.Message;
        }
        finally
        {
            _probingPing = false;
        }
    }

    private async void RoomCardHost_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.EnableSounds)
            SoundService.PlayEffect("click", _settings.MasterVolume);

        // Checks run in order: a join in flight, an already open room (brought to front), recovery
        // of an earlier room, then game path and prerequisites; each ends the click without
        // contacting the backend.
        if (_joiningRoom)
        {
            StatusText.Text = "Wait for the current room join to finish.";
            return;
        }
        if (_roomOpen)
        {
            _roomWindow?.Activate();
            StatusText.Text = "Leave your current room before hosting another one.";
            return;
        }
        if (RecoverExistingRoom()) return;

        // Blocks further host or join clicks until finally clears the flag, whether the checks
        // or the dialog end the click or registration succeeds or throws.
        _joiningRoom = true;
        UpdateRoomActions();
        try
        {
            if (!EnsureGamePath() || !await GamePrerequisites.EnsureAsync(this, _settings, _lifetime.Token)) return;

            // A room card passes its slot through Tag; any other sender uses "Room 1".
            var roomName = (sender as FrameworkElement)?.Tag is RoomCardSlot slot ? slot.Name : "Room 1";
            var host = new HostRoomWindow(roomName) { Owner = this };
            // A cancelled or closed dialog yields false or null, and both abort hosting.
            if (!host.ShowDialog().GetValueOrDefault()) return;

            var form = _api.PeerAuth();
            form["username"] = _settings.Username;
            form["room"] = host.RoomName;
            form["is_host"] = "1";
            form["max_players"] = host.MaxPlayers.ToString();
            form["description"] = host.Description;
            form["password"] = host.Password;
            form["is_ready"] = "1";
            using var document = await _api.PostAsync("register_peer", form, _lifetime.Token);
            CapturePeerToken(document.RootElement);
            OpenRoom(host.RoomName, true, Number64(document.RootElement, "room_last_message_id", 0));
            await PollAsync(force: true);
        }
        catch (Exception exception)
        {
            // This handler is async void, so failures must be caught here rather than escape to
            // the dispatcher.
            SetError(exception.Message);
        }
        finally
        {
            _joiningRoom = false;
            UpdateRoomActions();
        }
    }

    private async void RoomCardJoin_Click(object sender, RoutedEventArgs e)
    {
        if (_settings.EnableSounds)
            SoundService.PlayEffect("click", _settings.MasterVolume);

        // Clicks on empty cards, or from controls with no slot in Tag, are ignored.
        if ((sender as FrameworkElement)?.Tag is RoomCardSlot { IsOccupied: true } slot)
            await JoinRoomAsync(slot.Name, roomId: slot.RoomId);
    }

    private struct MinMaxInfo
    {
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        /// <summary>
        /// Win32 expects this to hold the structure's byte size before the monitor query fills the
        /// rest.
        /// </summary>
        public int Size;
        public NativeRect MonitorArea;
        public NativeRect WorkArea;
        public uint Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
