using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services;

namespace LosslessExtract.Services;

/// <summary>
/// Drives the guided tour: keeps track of which tour stops the user has
/// already seen and persists that, together with whether a source has been
/// loaded, in the settings.
///
/// Stops fall into two groups:
///  <see cref="LaunchOrder"/>: early-app stops, offered in order.
///  <see cref="WorkingOrder"/>: workflow stops, offered in order only once
///  <see cref="HasLoadedSource"/> is true.
/// </summary>
public class AppTourService
{
    private static AppTourService? _instance;
    /// <summary>
    /// The first access builds the instance, which reads saved tour state from the settings.
    /// </summary>
    public static AppTourService Instance => _instance ??= new AppTourService();

    private bool _hasLoadedSource;

    /// <summary>Early-app stops, in the order they are offered.</summary>
    private static readonly TourStop[] LaunchOrder =
    {
        TourStop.AddSources,
        TourStop.NetworkSACD,
        TourStop.Extract,
    };

    /// <summary>Workflow stops, in the order they are offered; only shown once a
    /// source is loaded (see <see cref="HasLoadedSource"/>).</summary>
    private static readonly TourStop[] WorkingOrder =
    {
        TourStop.ExpandSource,
        TourStop.GaplessCue,
        TourStop.Audition,
        TourStop.AcoustID,
        TourStop.PasteTracklist,
        TourStop.TagSearch,
    };

    /// <summary>Stops the user has already seen. Changes are saved each time.</summary>
    private readonly HashSet<TourStop> _seen = new();

    private AppTourService()
    {
        foreach (var raw in SettingsManager.Instance.TourSeenStops)
        {
            // Saved names that no longer parse as a TourStop are dropped, so loading never fails
            // on them.
            if (Enum.TryParse<TourStop>(raw, out var s)) _seen.Add(s);
        }
        _hasLoadedSource = SettingsManager.Instance.TourHasLoadedSource;
    }

    /// <summary>True once as many stops have been seen as both orders hold.</summary>
    public bool AllSeen => _seen.Count == LaunchOrder.Length + WorkingOrder.Length;

    /// <summary>Whether the user has loaded a source. Changing it persists the
    /// new value.</summary>
    public bool HasLoadedSource
    {
        get => _hasLoadedSource;
        set
        {
            // Returning early skips a settings write when the value is unchanged.
            if (_hasLoadedSource == value) return;
            _hasLoadedSource = value;
            SettingsManager.Instance.TourHasLoadedSource = value;
        }
    }

    /// <summary>The next unseen stop in launch order, or null if all are seen.</summary>
    public TourStop? CurrentLaunchTip() =>
        LaunchOrder.Cast<TourStop?>().FirstOrDefault(s => !_seen.Contains(s!.Value));

    /// <summary>The next unseen working stop, or null if no source has been
    /// loaded yet or all working stops are seen.</summary>
    public TourStop? CurrentWorkingTip()
    {
        if (!_hasLoadedSource) return null;
        // Casting to nullable makes FirstOrDefault return null when every stop is seen, instead of
        // the enum's default value.
        return WorkingOrder.Cast<TourStop?>().FirstOrDefault(s => !_seen.Contains(s!.Value));
    }

    /// <summary>Marks a specific stop seen. No-op if already marked.</summary>
    public void Advance(TourStop stop)
    {
        // HashSet.Add returns false for a stop already seen, so settings are written only on real
        // change.
        if (_seen.Add(stop)) PersistSeen();
    }

    /// <summary>Marks every stop seen so no more cues show. Persisted right
    /// away if anything changed.</summary>
    public void EndAll()
    {
        bool changed = false;
        foreach (TourStop stop in Enum.GetValues<TourStop>())
        {
            // Using |= instead of || makes sure every Add still runs and every stop is marked.
            changed |= _seen.Add(stop);
        }
        if (changed) PersistSeen();
    }

    /// <summary>Makes the whole tour available again, starting from scratch.</summary>
    public void Replay()
    {
        _seen.Clear();
        // The field is set directly, so the setter's persistence does not run; the last line writes
        // the flag itself.
        _hasLoadedSource = false;
        // An empty list is saved, so the next session also starts the tour from scratch.
        PersistSeen();
        SettingsManager.Instance.TourHasLoadedSource = false;
    }

    private void PersistSeen()
    {
        // Stops are stored by enum name, matching the Enum.TryParse in the constructor. Set order
        // is not kept.
        SettingsManager.Instance.TourSeenStops =
            _seen.Select(s => s.ToString()).ToList();
    }

    /// <summary>True for any stop in <see cref="WorkingOrder"/>.</summary>
    public static bool IsWorkingStop(TourStop stop) => WorkingOrder.Contains(stop);

    /// <summary>True for the last stop of <see cref="LaunchOrder"/> or of
    /// <see cref="WorkingOrder"/>.</summary>
    public static bool IsFinalStop(TourStop stop) =>
        stop == LaunchOrder[^1] || stop == WorkingOrder[^1];
}
