/*
 * Picks a square grid for a video wall from fixed tile-count presets and builds wall states whose
 * cells each hold an optional channel. Fill lays channels out row by row. Assign, Clear and
 * WithSource each return a new state through a record `with` over a copied cell list, leaving the
 * input state's list unmodified. RequireTile checks cell indices for Assign and Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Surveillance;

public static class VideoWallLayout
{
    /// <summary>
    /// Perfect squares in ascending order; GridFor takes the first preset at or above the request,
    /// so this order sets the grid chosen.
    /// </summary>
    public static readonly IReadOnlyList<int> TilePresets = [1, 4, 9, 16, 25, 36, 49, 64];

    public static (int rows, int columns) GridFor(int requestedTiles)
    {
        if (requestedTiles < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedTiles), requestedTiles, "A wall needs at least one tile.");
        }

        // The smallest square that fits.
        foreach (var preset in TilePresets)
        {
            if (preset >= requestedTiles)
            {
                // Example: 5 requested skips 1 and 4, stops at 9, and gives a 3×3 grid.
                var side = (int)Math.Round(Math.Sqrt(preset));
                return (side, side);
            }
        }

        // Reached only for requests above the last preset, 64.
        throw new ArgumentOutOfRangeException(nameof(requestedTiles), requestedTiles, $"The largest wall offered is {TilePresets[^1]} tiles.");
    }

    /// <summary>
    /// Lay a wall out over the given channels. Channels fill the tiles in order,
    /// and leftover tiles stay empty instead of repeating a channel.
    /// </summary>
    public static VideoWallState<TChannel> Fill<TChannel>(
        int requestedTiles,
        IReadOnlyList<TChannel> channels,
        VideoWallSource source)
        where TChannel : class
    {
        ArgumentNullException.ThrowIfNull(channels);

        var (rows, columns) = GridFor(requestedTiles);
        // The cell count can exceed the request, e.g. 5 gives 9 cells; channels past the cell
        // count are left off the wall.
        var cellCount = rows * columns;
        var cells = new List<VideoWallCell<TChannel>>(cellCount);

        for (var index = 0; index < cellCount; index++)
        {
            // Row-major indexing: with 3 columns, index 7 is row 2, column 1.
            cells.Add(new VideoWallCell<TChannel>(index, Row: index / columns, Column: index % columns,
                Channel: index < channels.Count ? channels[index] : null));
        }

        return new VideoWallState<TChannel>(rows, columns, source, cells);
    }

    /// <summary>
    /// Puts a channel on a tile. When the channel already sits on another tile,
    /// that tile takes the target tile's old occupant, so moving a channel with
    /// drag and drop swaps the two.
    /// </summary>
    public static VideoWallState<TChannel> Assign<TChannel>(
        VideoWallState<TChannel> state,
        int cellIndex,
        TChannel channel)
        where TChannel : class
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(channel);
        RequireTile(state, cellIndex);

        var source = -1;
        TChannel? sourceChannel = null;
        for (var index = 0; index < state.Cells.Count; index++)
        {
            var cell = state.Cells[index];
            // Only the first tile holding an equal channel is taken as its old position.
            if (Equals(cell.Channel, channel))
            {
                source = index;
                break;
            }
        }

        var target = state.Cells[cellIndex];
        // The target's previous occupant, possibly null, moves to the channel's old tile: channel
        // A on tile 0 assigned to tile 3 holding B leaves B on tile 0.
        sourceChannel = target.Channel;

        var cells = state.Cells.ToList();
        cells[cellIndex] = cells[cellIndex] with { Channel = channel };

        // When the channel was not on the wall, the target's old occupant is dropped; when it was
        // already on the target, nothing else changes.
        if (source >= 0 && source != cellIndex)
        {
            cells[source] = cells[source] with { Channel = sourceChannel };
        }

        return state with { Cells = cells };
    }

    public static VideoWallState<TChannel> Clear<TChannel>(VideoWallState<TChannel> state, int cellIndex)
        where TChannel : class
    {
        ArgumentNullException.ThrowIfNull(state);
        RequireTile(state, cellIndex);

        var cells = state.Cells.ToList();
        cells[cellIndex] = cells[cellIndex] with { Channel = null };
        return state with { Cells = cells };
    }

    public static VideoWallState<TChannel> WithSource<TChannel>(
        VideoWallState<TChannel> state,
        VideoWallSource source)
        where TChannel : class
    {
        ArgumentNullException.ThrowIfNull(state);
        return state with { Source = source };
    }

    private static void RequireTile<TChannel>(VideoWallState<TChannel> state, int cellIndex)
        where TChannel : class
    {
        // Valid indices run from 0 to Cells.Count - 1.
        if (cellIndex < 0 || cellIndex >= state.Cells.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(cellIndex), cellIndex, $"This wall has {state.Cells.Count} tiles.");
        }
    }
}
