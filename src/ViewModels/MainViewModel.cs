/*
 * Loads the observatory configuration and device settings, holds the shared observatory state that
 * manual edits and both device connections write into, and turns configuration plus state into a
 * solved geometry and a renderable scene on demand. Any change to the configuration or the state
 * only marks the cached scene dirty and invalidates the viewport. The next GetScene call solves
 * and builds once, then raises the status texts that read the new solution. Manual position
 * setters pass through to the state only while the matching device is disconnected. A one-second
 * clock advances sidereal time, and a debounce timer batches device-settings writes. ShutdownAsync
 * stops the clock, saves, then disposes both connections, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using DomeSim.App.Rendering;
using DomeSim.App.Services;
using DomeSim.Core.Configuration;
using DomeSim.Core.Geometry;
using DomeSim.Core.Kinematics;
using DomeSim.Core.Numerics;

namespace DomeSim.App.ViewModels;

/// <summary>The single observable model behind the window.</summary>
/// <remarks>
/// Holds the configuration, the live and manual state, the connections to the dome and the scope,
/// and the solved geometry the views render. Re-solves whenever inputs change rather than every
/// frame.
/// </remarks>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Fires once a second on the dispatcher to refresh sidereal time and the clock texts; it is
    /// stopped first in ShutdownAsync.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Debounce for device-settings writes: each change restarts it, so a burst of edits is written
    /// once, 750 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _deviceSaveTimer;
    /// <summary>
    /// Cached output of GetScene; _solution stays null until the first GetScene call, and every
    /// status text reading it handles that case.
    /// </summary>
    private Scene? _scene;
    private ObservatorySolution? _solution;
    private OpticConfig? _selectedOptic;
    private bool _isModelOnlyView;
    private bool _isDiscovering;
    private bool _isImportingFromNina;
    /// <summary>
    /// Set by InvalidateScene and cleared by GetScene after a rebuild; a null _scene also forces a
    /// rebuild.
    /// </summary>
    private bool _sceneDirty = true;
    private bool _followSystemClock = true;
    private string _discoveryStatus = string.Empty;
    private string _ninaImportStatus = string.Empty;
    private double _globalSurfaceOpacity = 1.0;
    private double _globalLineOpacity = 1.0;
    /// <summary>
    /// Starts at the default path even when loading that file failed, so a plain save targets the
    /// same file.
    /// </summary>
    private string _configPath = DefaultConfigPath;
    private string _renderStats = string.Empty;

    public MainViewModel(Dispatcher dispatcher)
    {
        // Config must exist before anything below, because CurrentSiderealTime and the initial
        // pointing read its site longitude and latitude.
        Config = LoadOrCreateConfig();
        Devices = DeviceSettings.Load(DeviceSettingsPath);

        State = new ObservatoryState();
        // Places the simulated scope at hour angle −2 h and declination 35°, turned into a right
        // ascension with the current sidereal time.
        State.SetEquatorial(AstroMath.RightAscensionHours(CurrentSiderealTime(), -2.0),
                            35.0, Config.Site.LatitudeDeg);

        // Both connections receive the same State instance the scene is solved from, so whatever
        // they write shows up in the next solve.
        Dome = new DomeConnection(State, Devices.Dome, dispatcher);
        Telescope = new TelescopeConnection(State, Config, Devices.Telescope, dispatcher);
        _deviceSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(750),
        };
        // Device-settings changes only queue a save; the timer's tick performs the write.
        _deviceSaveTimer.Tick += (_, _) => SaveDevicesNow();
        Devices.DescendantChanged += (_, _) => QueueDeviceSave();

        // Each section gets SaveDevicesNow so it can persist immediately instead of waiting for
        // the debounce.
        DomeSection = new DeviceSectionViewModel("Dome", "Dome", Dome, SaveDevicesNow);
        TelescopeSection = new DeviceSectionViewModel(
            "Telescope", "Telescope", Telescope, SaveDevicesNow);

        // Configuration edits only need a re-solve. State edits also refresh the manual-control
        // bindings, because live device updates move the values those controls show.
        Config.DescendantChanged += OnModelChanged;
        State.DescendantChanged += OnStateChanged;
        // Connection events refresh the status texts, which include DomeIsManual and
        // TelescopeIsManual.
        Dome.Changed += (_, _) => RaiseStatus();
        Telescope.Changed += (_, _) => RaiseStatus();
        Dome.PropertyChanged += (_, _) => RaiseStatus();
        Telescope.PropertyChanged += (_, _) => RaiseStatus();

        AddOpticCommand = new RelayCommand(AddOptic);
        // Duplicate and Remove are enabled only while an optic is selected; the SelectedOptic
        // setter re-queries them.
        DuplicateOpticCommand = new RelayCommand(DuplicateOptic, () => SelectedOptic is not null);
        RemoveOpticCommand = new RelayCommand(RemoveOptic, () => SelectedOptic is not null);
        ApplyPresetCommand = new RelayCommand(_ => ApplyPreset(SelectedOptic));
        // Each async command is disabled while its own operation runs; the busy-flag setters raise
        // CanExecuteChanged.
        DiscoverCommand = new AsyncRelayCommand(DiscoverAsync, () => !IsDiscovering);
        ImportFromNinaCommand = new AsyncRelayCommand(ImportFromNinaAsync, () => !IsImportingFromNina);
        SaveConfigCommand = new RelayCommand(_ => SaveConfig());
        ResetConfigCommand = new RelayCommand(ResetConfig);

        // Must run after the commands are created, because the SelectedOptic setter calls
        // RaiseCanExecuteChanged on them.
        SelectedOptic = Config.Optics.FirstOrDefault();

        _clock = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1.0),
        };
        _clock.Tick += (_, _) => TickClock();
        _clock.Start();
        // Called once by hand so sidereal time and the clock texts are right at once rather than
        // after the first one-second tick.
        TickClock();
    }

    public ObservatoryConfig Config { get; private set; }
    public DeviceSettings Devices { get; }
    public ObservatoryState State { get; }
    public DomeConnection Dome { get; }
    public TelescopeConnection Telescope { get; }
    public DeviceSectionViewModel DomeSection { get; }
    public DeviceSectionViewModel TelescopeSection { get; }
    /// <summary>
    /// Assigned by the view; every member that touches it checks for null first.
    /// </summary>
    public ObservatoryViewport? Viewport { get; set; }

    public static IReadOnlyList<MountType> MountTypes { get; } = Enum.GetValues<MountType>();
    public static IReadOnlyList<OpticType> OpticTypes { get; } = Enum.GetValues<OpticType>();
    public static IReadOnlyList<MountingPreset> MountingPresets { get; } = Enum.GetValues<MountingPreset>();
    public static IReadOnlyList<ShutterState> ShutterStates { get; } = Enum.GetValues<ShutterState>();
    public static IReadOnlyList<PierSide> PierSides { get; } = Enum.GetValues<PierSide>();
    public static IReadOnlyList<ShutterOpenDirection> OpenDirections { get; } = Enum.GetValues<ShutterOpenDirection>();
    public static IReadOnlyList<ArmSide> ArmSides { get; } = Enum.GetValues<ArmSide>();

    public RelayCommand AddOpticCommand { get; }
    public RelayCommand DuplicateOpticCommand { get; }
    public RelayCommand RemoveOpticCommand { get; }
    public RelayCommand ApplyPresetCommand { get; }
    public AsyncRelayCommand DiscoverCommand { get; }
    public AsyncRelayCommand ImportFromNinaCommand { get; }
    public RelayCommand SaveConfigCommand { get; }
    public RelayCommand ResetConfigCommand { get; }

    /// <summary>Builds the scene for the current frame, reusing the cached solution if nothing changed.</summary>
    public Scene GetScene()
    {
        // Solving and building happen at most once per batch of changes, no matter how many frames
        // ask for the scene.
        if (_sceneDirty || _scene is null)
        {
            _solution = ObservatorySolver.Solve(Config, State);
            _scene = SceneBuilder.Build(_solution);
            _sceneDirty = false;
            // The status texts read _solution, so they are raised only after it has been replaced.
            RaiseStatus();
        }
        return _scene;
    }

    public ObservatorySolution? Solution => _solution;

    private void OnModelChanged(object? sender, EventArgs e) => InvalidateScene();

    private void OnStateChanged(object? sender, EventArgs e)
    {
        InvalidateScene();
        RaiseManualControls();
    }

    /// <summary>
    /// Does not rebuild anything itself; rebuilding waits for the next GetScene call.
    /// </summary>
    private void InvalidateScene()
    {
        _sceneDirty = true;
        Viewport?.Invalidate();
    }

    public double GlobalSurfaceOpacity
    {
        get => _globalSurfaceOpacity;
        set
        {
            // The value is clamped before storing, so 1.4 is stored as 1.0. If the clamped value
            // is unchanged, Set returns false and nothing reaches the renderer.
            if (!Set(ref _globalSurfaceOpacity, Math.Clamp(value, 0.0, 1.0))) return;
            if (Viewport is not null) Viewport.Renderer.GlobalSurfaceOpacity = _globalSurfaceOpacity;
            Viewport?.Invalidate();
        }
    }

    public double GlobalLineOpacity
    {
        get => _globalLineOpacity;
        set
        {
            if (!Set(ref _globalLineOpacity, Math.Clamp(value, 0.0, 1.0))) return;
            if (Viewport is not null) Viewport.Renderer.GlobalLineOpacity = _globalLineOpacity;
            Viewport?.Invalidate();
        }
    }

    public string RenderStats
    {
        get => _renderStats;
        private set => Set(ref _renderStats, value);
    }

    /// <summary>Folds the renderer's post-frame counters into the stats text.</summary>
    public void UpdateRenderStats()
    {
        // Formats counters such as "12,345 faces  3,210 lines  4.2 ms". The N0 digit grouping
        // follows the current culture.
        if (Viewport is null) return;
        RenderStats = $"{Viewport.Renderer.LastTriangleCount:N0} faces  " +
                      $"{Viewport.Renderer.LastEdgeCount:N0} lines  " +
                      $"{Viewport.LastFrameMs:0.0} ms";
    }

    public void ApplyViewPreset(ViewPreset preset)
    {
        if (Viewport is null) return;
        var camera = Viewport.Camera;
        // The framed presets aim at 55 % of the dome base height and size the view by the scene
        // radius.
        double span = SceneBuilder.SceneRadius(Config);
        var focus = new Vec3(0.0, 0.0, Config.Dome.BaseHeightM * 0.55);
        switch (preset)
        {
            case ViewPreset.Top:
                camera.Frame(focus, span); camera.AzimuthDeg = 180.0; camera.ElevationDeg = 88.0;
                break;
            case ViewPreset.South:
                camera.Frame(focus, span); camera.AzimuthDeg = 180.0; camera.ElevationDeg = 5.0;
                break;
            case ViewPreset.East:
                camera.Frame(focus, span); camera.AzimuthDeg = 90.0; camera.ElevationDeg = 5.0;
                break;
            case ViewPreset.Inside:
                camera.Target = new Vec3(0.0, 0.0, Config.Dome.BaseHeightM);
                // The inside view keeps at least 0.6 m of camera distance, otherwise 35 % of the
                // radius. A 3 m radius gives 1.05 m.
                camera.Distance = Math.Max(0.6, Config.Dome.RadiusM * 0.35);
                // The camera azimuth is set 180° from the dome azimuth and wrapped, so a dome at
                // 270° gives 90°.
                camera.AzimuthDeg = Angle.Normalize360(State.DomeAzimuthDeg + 180.0);
                camera.ElevationDeg = -10.0;
                break;
            // Any preset not listed above gets the default oblique view.
            default:
                camera.Frame(focus, span); camera.AzimuthDeg = 200.0; camera.ElevationDeg = 22.0;
                break;
        }
        Viewport.Invalidate();
    }

    /// <summary>
    /// "Manual" simply means disconnected; the manual setters below do nothing while the device is
    /// connected.
    /// </summary>
    public bool DomeIsManual => !Dome.IsConnected;
    public bool TelescopeIsManual => !Telescope.IsConnected;

    /// <summary>The dome azimuth as displayed and edited: live from the dome, or typed by the user.</summary>
    public double ManualDomeAzimuth
    {
        get => State.DomeAzimuthDeg;
        // While connected, the getter still shows the live value, but an edit is dropped.
        set { if (DomeIsManual) State.DomeAzimuthDeg = value; }
    }

    /// <summary>The shutter altitude as displayed and edited: live from the dome, or typed by the user.</summary>
    public double ManualShutterAltitude
    {
        get => State.DomeShutterAltitudeDeg;
        set { if (DomeIsManual) State.DomeShutterAltitudeDeg = value; }
    }

    /// <summary>The shutter state as displayed and edited: live from the dome, or typed by the user.</summary>
    public ShutterState ManualShutterState
    {
        get => State.ShutterState;
        set { if (DomeIsManual) State.ShutterState = value; }
    }

    public bool ManualCanSetAltitude
    {
        get => State.DomeCanSetAltitude;
        set { if (DomeIsManual) State.DomeCanSetAltitude = value; }
    }

    public double ManualAltitude
    {
        get => State.TelescopeAltitudeDeg;
        set
        {
            if (!TelescopeIsManual) return;
            // Changing altitude leaves azimuth alone.
            State.SetHorizon(value, State.TelescopeAzimuthDeg, Config.Site.LatitudeDeg);
        }
    }

    public double ManualAzimuth
    {
        get => State.TelescopeAzimuthDeg;
        set
        {
            if (!TelescopeIsManual) return;
            // Changing azimuth likewise keeps the current altitude.
            State.SetHorizon(State.TelescopeAltitudeDeg, value, Config.Site.LatitudeDeg);
        }
    }

    public double ManualHourAngle
    {
        get => State.HourAngleHours;
        set
        {
            if (!TelescopeIsManual) return;
            // The new hour angle is stored as a right ascension at the current sidereal time,
            // keeping the declination.
            double ra = AstroMath.RightAscensionHours(State.SiderealTimeHours, value);
            State.SetEquatorial(ra, State.DeclinationDeg, Config.Site.LatitudeDeg);
        }
    }

    public double ManualDeclination
    {
        get => State.DeclinationDeg;
        // Changing declination keeps the right ascension unchanged.
        set { if (TelescopeIsManual) State.SetEquatorial(State.RightAscensionHours, value, Config.Site.LatitudeDeg); }
    }

    public PierSide ManualPierSide
    {
        get => State.PierSide;
        set { if (TelescopeIsManual) State.PierSide = value; }
    }

    public bool FollowSystemClock
    {
        get => _followSystemClock;
        set => Set(ref _followSystemClock, value);
    }

    public bool IsModelOnlyView
    {
        get => _isModelOnlyView;
        set => Set(ref _isModelOnlyView, value);
    }

    private double CurrentSiderealTime()
        => AstroMath.LocalMeanSiderealTimeHours(DateTime.UtcNow, Config.Site.LongitudeDeg);

    private void TickClock()
    {
        // With a telescope connected, or with the clock not followed, the state's time and
        // pointing are left as they are.
        if (FollowSystemClock && !Telescope.IsConnected)
        {
            State.SiderealTimeHours = CurrentSiderealTime();
            // For equatorial mounts, altitude and azimuth are recomputed from the hour angle and
            // declination. Other mount types keep their altitude and azimuth.
            if (Config.Mount.IsEquatorial)
            {
                (double alt, double az) = AstroMath.EquatorialToHorizon(
                    State.HourAngleHours, State.DeclinationDeg, Config.Site.LatitudeDeg);
                State.TelescopeAltitudeDeg = alt;
                State.TelescopeAzimuthDeg = az;
            }
        }
        // The clock texts are raised on every tick, even when the state itself was not touched.
        Raise(nameof(LocalSiderealTimeText));
        Raise(nameof(UtcText));
    }

    /// <summary>
    /// Runs on every state change, so bound manual controls follow live device values.
    /// </summary>
    private void RaiseManualControls()
    {
        Raise(nameof(ManualDomeAzimuth));
        Raise(nameof(ManualShutterAltitude));
        Raise(nameof(ManualShutterState));
        Raise(nameof(ManualCanSetAltitude));
        Raise(nameof(ManualAltitude));
        Raise(nameof(ManualAzimuth));
        Raise(nameof(ManualHourAngle));
        Raise(nameof(ManualDeclination));
        Raise(nameof(ManualPierSide));
        RaiseStatus();
    }

    public string LocalSiderealTimeText => FormatHours(State.SiderealTimeHours);
    public string UtcText => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";

    public string DomeStatusText
    {
        get
        {
            string source = Dome.IsConnected ? "live" : "manual";
            string moving = State.DomeSlewing ? ", slewing" : string.Empty;
            // The 000.0 format zero-pads azimuth, so 7.2° reads "007.2".
            return $"Az {State.DomeAzimuthDeg:000.0}°  shutter {State.ShutterState} ({source}{moving})";
        }
    }

    public string MountStatusText
    {
        get
        {
            string source = Telescope.IsConnected ? "live" : "manual";
            // Pier side is shown only for German equatorial mounts, and it comes from the solved
            // pose; before the first solve it interpolates as empty.
            string pier = Config.Mount.Type == MountType.GermanEquatorial
                ? $"  pier {_solution?.Pose.PierSide}"
                : string.Empty;
            // The section format forces a sign: 5.3 gives "+05.3" and −12 gives "-12.0".
            return $"Alt {State.TelescopeAltitudeDeg:+00.0;-00.0}°  Az {State.TelescopeAzimuthDeg:000.0}°  " +
                   $"HA {FormatHours(State.HourAngleHours)}  Dec {State.DeclinationDeg:+00.0;-00.0}°{pier} ({source})";
        }
    }

    public string ApertureStatusText
    {
        get
        {
            ObservatorySolution? sol = _solution;
            // Stays empty until GetScene has produced a first solution.
            if (sol is null) return string.Empty;

            int count = sol.Apertures.Count;
            // With no per-optic apertures, the mount axis result is reported instead.
            if (count == 0)
            {
                if (!sol.Aperture.Hits) return "Optical axis does not meet the dome.";
                return sol.Aperture.InsideOpenAperture
                    ? "Nothing to check; the mount axis is clear."
                    : "Nothing to check; the mount axis is obstructed.";
            }

            if (sol.AllBeamsClear)
            {
                string beam = count == 1 ? "Beam clear" : $"All {count} beams clear";
                // The azimuth-spread note appears only when the spread reaches 0.05°.
                string wider = sol.RequiredAzimuthSpreadDeg >= 0.05
                    ? $" Optics span {sol.RequiredAzimuthSpreadDeg:0.0}° of dome azimuth."
                    : string.Empty;
                return $"{beam}. Dome error {sol.DomeAzimuthErrorDeg:+0.0;-0.0}°.{wider}";
            }

            // A clipped beam still gets part of its aperture rim past the shutter edge.
            IReadOnlyList<OpticAperture> obstructed = sol.ObstructedOptics;
            // Up to two names are joined with "and". For four obstructed optics, the text reads
            // "First and 3 others".
            string names = obstructed.Count <= 2
                ? string.Join(" and ", obstructed.Select(b => b.Name))
                : $"{obstructed[0].Name} and {obstructed.Count - 1} others";
            string verb = obstructed.Count == 1 ? "is" : "are";
            // When every obstructed optic is merely clipped, the worst case is reported: the
            // smallest clear rim fraction, where 0.42 shows as about 42 %.
            if (obstructed.All(a => a.Clearance == BeamClearance.Clipped))
            {
                double leastClearRim = obstructed.Min(a => a.Analysis.ClearRimFraction);
                return $"{names} {verb} clipped by the shutter edge ({leastClearRim:P0} of the aperture rim clears). " +
                       $"Slew dome to {sol.RequiredDomeAzimuthDeg:000.0}° " +
                       $"(error {sol.DomeAzimuthErrorDeg:+0.0;-0.0}°).";
            }

            string reason = DescribeBlockage(sol, obstructed);
            return $"{names} {verb} obstructed ({reason}). " +
                   $"Slew dome to {sol.RequiredDomeAzimuthDeg:000.0}° " +
                   $"(error {sol.DomeAzimuthErrorDeg:+0.0;-0.0}°).";
        }
    }

    /// <summary>
    /// The checks run in order: closed shutter, then all beams missing the dome, then all landing
    /// inside the slot. Mixed cases fall through to misalignment.
    /// </summary>
    private static string DescribeBlockage(ObservatorySolution solution,
                                           IReadOnlyList<OpticAperture> affected)
    {
        if (solution.Slot.IsFullyClosed) return "shutter closed";
        if (affected.All(b => !b.Analysis.Hits)) return "not pointing at the dome";
        if (affected.All(b => b.Analysis.InsideSlot)) return "shutter not open far enough";
        return "dome not lined up";
    }

    /// <summary>Whether every optic's beam is clear.</summary>
    public bool BeamIsClear => _solution?.AllBeamsClear ?? false;

    public string PierSummaryText
    {
        get
        {
            double axis = Config.MountAxisHeightM;
            // Uses the solved pier height when available, otherwise computes it straight from the
            // configuration, so the text works before the first solve.
            double column = _solution?.Pose.PierHeightM
                ?? MountKinematics.PierHeightForAxisHeight(
                    Config.Mount, Config.EffectivePolarAltitudeDeg, axis);
            string text = $"Axis {axis:0.00} m above the floor, pier sized to {column:0.00} m.";
            // A column of effectively zero with a positive axis height means the head alone
            // already reaches past the requested axis.
            if (column <= 1e-6 && axis > 0.0)
                text += " The head alone is taller than that, so the axis sits higher.";
            return text;
        }
    }

    public string SlotSummaryText
        => $"Slot {Config.Dome.ShutterWidthDeg:0.#}° wide ({Config.Dome.ShutterWidthM:0.00} m), " +
           $"{Config.Dome.ShutterStartDeg:0.#}° to {Config.Dome.ShutterEndDeg:0.#}°";

    /// <summary>
    /// Raised after each solve and each connection change, because every text here depends on the
    /// solution, the state or the connection flags.
    /// </summary>
    private void RaiseStatus()
    {
        Raise(nameof(DomeStatusText));
        Raise(nameof(MountStatusText));
        Raise(nameof(ApertureStatusText));
        Raise(nameof(BeamIsClear));
        Raise(nameof(SlotSummaryText));
        Raise(nameof(PierSummaryText));
        Raise(nameof(DomeIsManual));
        Raise(nameof(TelescopeIsManual));
    }

    /// <summary>
    /// Hours are split by truncation into whole hours and minutes, with the leftover shown as
    /// seconds. −1.5 gives "-01h30m00s".
    /// </summary>
    private static string FormatHours(double hours)
    {
        string sign = hours < 0 ? "-" : "+";
        double magnitude = Math.Abs(hours);
        int h = (int)magnitude;
        double minutesFrac = (magnitude - h) * 60.0;
        int m = (int)minutesFrac;
        double s = (minutesFrac - m) * 60.0;
        return $"{sign}{h:00}h{m:00}m{s:00}s";
    }

    // ---------------------------------------------------------------- optics

    public OpticConfig? SelectedOptic
    {
        get => _selectedOptic;
        set
        {
            // Selecting the same optic again does nothing. Otherwise, the lists and flags that
            // depend on the selection are raised, and the commands are re-queried.
            if (!Set(ref _selectedOptic, value)) return;
            Raise(nameof(PiggybackCandidates));
            Raise(nameof(SelectedOpticIsPiggybacked));
            DuplicateOpticCommand.RaiseCanExecuteChanged();
            RemoveOpticCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Optics other than the selected one, any of which it may be mounted on.</summary>
    public IReadOnlyList<OpticConfig> PiggybackCandidates
        => Config.Optics.Where(o => o.Id != SelectedOptic?.Id).ToList();

    public bool SelectedOpticIsPiggybacked
    {
        get => SelectedOptic?.ParentId is not null;
        set
        {
            if (SelectedOptic is null) return;
            // Turning piggyback on picks the first other optic. If there is none, ParentId stays
            // null and the flag still reads false. Turning it off clears the parent.
            SelectedOptic.ParentId = value ? PiggybackCandidates.FirstOrDefault()?.Id : null;
            Raise(nameof(SelectedOpticIsPiggybacked));
        }
    }

    private void AddOptic()
    {
        // The name comes from the current count: with two optics, the new one is "Optic 3".
        var optic = new OpticConfig { Name = $"Optic {Config.Optics.Count + 1}" };
        Config.Optics.Add(optic);
        SelectedOptic = optic;
        Raise(nameof(PiggybackCandidates));
    }

    private void DuplicateOptic()
    {
        if (SelectedOptic is null) return;
        OpticConfig copy = SelectedOptic.Clone();
        Config.Optics.Add(copy);
        SelectedOptic = copy;
        Raise(nameof(PiggybackCandidates));
    }

    private void RemoveOptic()
    {
        if (SelectedOptic is null) return;
        OpticConfig removed = SelectedOptic;
        // Unhook anything that referenced it first, so no piggyback chain is left dangling.
        foreach (OpticConfig child in Config.Optics.Where(o => o.ParentId == removed.Id))
            child.ParentId = null;
        Config.Optics.Remove(removed);
        // The selection falls back to the first remaining optic, or to null when none remain,
        // which disables Duplicate and Remove.
        SelectedOptic = Config.Optics.FirstOrDefault();
        Raise(nameof(PiggybackCandidates));
    }

    /// <summary>Applies the optic's mounting preset, replacing its offsets.</summary>
    public void ApplyPreset(OpticConfig? optic)
    {
        // Custom means the user's own offsets, so nothing is overwritten.
        if (optic is null || optic.Preset == MountingPreset.Custom) return;

        // The carrier is another optic, preferably a top-level one.
        var others = Config.Optics.Where(o => o.Id != optic.Id).ToList();
        OpticConfig? carrier = others.FirstOrDefault(o => o.ParentId is null) ?? others.FirstOrDefault();
        // Offsets leave a 30 mm gap between the two bodies: a 100 mm optic beside a 200 mm carrier
        // gets 50 + 100 + 30 = 180 mm, negative for left or below.
        double selfHalf = optic.MaxDiameterMm / 2.0;
        double carrierHalf = (carrier?.MaxDiameterMm ?? 0.0) / 2.0;

        switch (optic.Preset)
        {
            case MountingPreset.OnMount:
                // OnMount zeroes all three offsets, while the side and piggyback presets keep the
                // axial offset.
                optic.ParentId = null;
                optic.OffsetLateralMm = 0.0;
                optic.OffsetVerticalMm = 0.0;
                optic.OffsetAxialMm = 0.0;
                break;

            case MountingPreset.SideLeft:
            case MountingPreset.SideRight:
                optic.ParentId = null;
                int sideSign = optic.Preset == MountingPreset.SideRight ? 1 : -1;
                optic.OffsetLateralMm = sideSign * (selfHalf + carrierHalf + 30.0);
                optic.OffsetVerticalMm = 0.0;
                break;

            case MountingPreset.PiggybackAbove:
            case MountingPreset.PiggybackBelow:
                // With no other optic to carry it, a piggyback preset changes nothing.
                if (carrier is not null)
                {
                    optic.ParentId = carrier.Id;
                    int direction = optic.Preset == MountingPreset.PiggybackAbove ? 1 : -1;
                    optic.OffsetVerticalMm = direction * (selfHalf + carrierHalf + 30.0);
                    optic.OffsetLateralMm = 0.0;
                }
                break;
        }

        // The scene is invalidated explicitly after the preset is applied.
        InvalidateScene();
        Raise(nameof(PiggybackCandidates));
    }

    // ----------------------------------------------------------- connection

    public bool IsDiscovering
    {
        get => _isDiscovering;
        private set { if (Set(ref _isDiscovering, value)) DiscoverCommand.RaiseCanExecuteChanged(); }
    }

    public string DiscoveryStatus
    {
        get => _discoveryStatus;
        private set => Set(ref _discoveryStatus, value);
    }

    private async Task DiscoverAsync()
    {
        IsDiscovering = true;
        DiscoveryStatus = "Searching for Alpaca servers...";
        try
        {
            IReadOnlyList<DomeSim.Alpaca.AlpacaServer> servers =
                await DomeSim.Alpaca.AlpacaDiscovery.DiscoverAsync(TimeSpan.FromSeconds(2.0))
                    .ConfigureAwait(true);
            DomeSection.OfferDiscovered(servers);
            TelescopeSection.OfferDiscovered(servers);
            // Counts are taken after both sections have absorbed the discovered servers.
            int total = DomeSection.Devices.Count() + TelescopeSection.Devices.Count();
            DiscoveryStatus = total == 0
                ? $"No dome or telescope devices found. {servers.Count} server(s) answered."
                : $"Found {DomeSection.Devices.Count()} dome and {TelescopeSection.Devices.Count()} " +
                  $"telescope device(s) on {servers.Count} server(s).";
        }
        catch (Exception ex)
        {
            DiscoveryStatus = $"Discovery failed: {ex.Message}";
        }
        finally
        {
            IsDiscovering = false;
        }
    }

    public bool IsImportingFromNina
    {
        get => _isImportingFromNina;
        private set
        {
            if (Set(ref _isImportingFromNina, value)) ImportFromNinaCommand.RaiseCanExecuteChanged();
        }
    }

    public string NinaImportStatus
    {
        get => _ninaImportStatus;
        private set => Set(ref _ninaImportStatus, value);
    }

    private async Task ImportFromNinaAsync()
    {
        IsImportingFromNina = true;
        NinaImportStatus = $"Contacting N.I.N.A. at {Devices.Nina.Host}:{Devices.Nina.Port}...";
        try
        {
            NinaDomeAndTelescopeSettings advanced =
                await NinaAdvancedApiClient.FetchAsync(Devices.Nina.Host, Devices.Nina.Port)
                    .ConfigureAwait(true);
            // Apply returns the names of the fields it imported, and the status lists them.
            IReadOnlyList<string> imported = NinaImportMapper.Apply(Config, advanced);
            NinaImportStatus = imported.Count == 0
                ? "N.I.N.A. did not report any of the fields this app imports."
                : "Imported " + string.Join(", ", imported) + ".";
        }
        catch (Exception ex)
        {
            NinaImportStatus = $"Import failed: {ex.Message}";
        }
        finally
        {
            IsImportingFromNina = false;
        }
    }

    public async Task AutoConnectAsync()
    {
        // Connects the dome first, then the telescope, one after the other, each only if its
        // auto-connect setting is on.
        if (Devices.Dome.AutoConnect) await Dome.ConnectAsync();
        if (Devices.Telescope.AutoConnect) await Telescope.ConnectAsync();
    }

    private void QueueDeviceSave()
    {
        // Stopping and starting again restarts the full 750 ms interval.
        _deviceSaveTimer.Stop();
        _deviceSaveTimer.Start();
    }

    /// <summary>Writes the device settings to disk now rather than wait for the debounce.</summary>
    public void SaveDevicesNow()
    {
        // Stopping first keeps a pending tick from writing the same settings a second time.
        _deviceSaveTimer.Stop();
        try { Devices.Save(DeviceSettingsPath); }
        catch (Exception) { /* settings are a convenience; a failed save must not crash the app */ }
    }

    /// <summary>Where device settings are kept between runs.</summary>
    public static string DeviceSettingsPath => DeviceSettings.DefaultPath;

    /// <summary>Human-readable location of the device settings file.</summary>
    public string DeviceSettingsSummary => "Device settings file: " + DeviceSettingsPath;

    // -------------------------------------------------------- configuration IO

    private static string DefaultConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DomeSim", "observatory.json");

    public string ConfigPath
    {
        get => _configPath;
        set => Set(ref _configPath, value);
    }

    /// <summary>Why the saved configuration could not be read at startup; null when it was, or once one is saved or opened.</summary>
    public string? ConfigLoadError { get; private set; }

    /// <summary>
    /// A missing file yields defaults with no error. A file that fails to load also yields
    /// defaults, but records ConfigLoadError.
    /// </summary>
    private ObservatoryConfig LoadOrCreateConfig()
    {
        try
        {
            if (File.Exists(DefaultConfigPath))
                return ObservatoryConfig.Load(DefaultConfigPath);
        }
        catch (Exception ex)
        {
            // A damaged file should not stop the app from starting; the user can load or reset.
            // The window shows why, and shutdown leaves the file alone until the user saves.
            ConfigLoadError = ex.Message;
        }
        return ObservatoryConfig.CreateDefault();
    }

    public string SaveConfig(string? path = null)
    {
        // An explicit path becomes the new ConfigPath, but only after Save succeeds; a failed save
        // throws before either assignment.
        string target = path ?? ConfigPath;
        Config.Save(target);
        ConfigPath = target;
        // Clearing the error allows ShutdownAsync to save again.
        ConfigLoadError = null;
        return target;
    }

    public void LoadConfig(string path)
    {
        // Loading comes first, so a bad file throws before the current configuration is touched.
        ObservatoryConfig loaded = ObservatoryConfig.Load(path);
        // The handler is detached during CopyFrom, and a single InvalidateScene follows. The
        // Config instance stays the same object, so the connections and bindings keep their
        // reference.
        Config.DescendantChanged -= OnModelChanged;
        Config.CopyFrom(loaded);
        Config.DescendantChanged += OnModelChanged;
        ConfigPath = path;
        ConfigLoadError = null;
        SelectedOptic = Config.Optics.FirstOrDefault();
        InvalidateScene();
        Raise(nameof(Config));
        Raise(nameof(PiggybackCandidates));
    }

    private void ResetConfig()
    {
        // Unlike LoadConfig, this keeps the change handler attached and leaves ConfigPath and
        // ConfigLoadError as they are, so a file that failed to load is still not written at
        // shutdown.
        Config.CopyFrom(ObservatoryConfig.CreateDefault());
        SelectedOptic = Config.Optics.FirstOrDefault();
        InvalidateScene();
        Raise(nameof(PiggybackCandidates));
    }

    public async Task ShutdownAsync()
    {
        // The clock is stopped first so no tick touches state while connections are disposed. Both
        // saves swallow errors so shutdown always reaches disposal. A configuration file that could
        // not be read at startup is not saved over, so its content is not lost.
        _clock.Stop();
        SaveDevicesNow();
        if (ConfigLoadError is null)
            try { SaveConfig(); } catch (Exception) { }
        // The dome is disposed before the telescope, each awaited in turn.
        await Dome.DisposeAsync();
        await Telescope.DisposeAsync();
    }
}
