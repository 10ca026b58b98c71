using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using IFSEngine.Animation;
using IFSEngine.Animation.ChannelDrivers;
using IFSEngine.Model;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// The animation workspace: transport across the top, the channel list and keyframe fields on the
/// left, and the dopesheet over the curve editor for the selected channel on the right.
/// 
/// It edits the fractal's <see cref="Dopesheet"/> directly and raises <see cref="Changed"/> so
/// the flame view re-renders; <see cref="TimeChanged"/> fires when the playhead moves so it can
/// drive that re-render live during playback too.
/// </summary>
public sealed class AnimationPanel : Grid
{
  private readonly DopesheetCanvas sheet;
  private readonly CurveCanvas curve;
  private readonly ListBox channelList;
  private readonly ComboBox paramCombo;
  private readonly TextBlock timeLabel;
  private readonly TextBox channelName;             // inline rename for the selected channel
  private readonly NumericUpDown time, length, fps;
  private readonly Button playButton;
  private const double ControlFontSize = 11, CaptionFontSize = 10, ControlHeight = 22;

  private IFS? fractal;
  private AudioClipSource? audio;
  private List<string> channelPaths = [];           // the channel id under each list row
  private bool syncing;
  private Action? snapshotRequested;

  public Func<IReadOnlyList<AnimatableParam>>? ParamsProvider { get; set; }

  public event Action? Changed;

  public Action? SnapshotRequested
  {
    get => snapshotRequested;
    set
    {
      snapshotRequested = value;
      sheet.SnapshotRequested = value;
      curve.SnapshotRequested = value;
    }
  }

  public event Action? ExportRequested;

  public Func<Task<string?>>? AudioFilePicker { get; set; }

  public string? AudioPath => audio?.Path;

  public Func<Task<string?>>? ChannelCsvPicker { get; set; }

  private sealed record KeyTypeItem(KeyframeType Value, string Label)
  {
    public override string ToString() => Label;
  }

  private sealed record HandleItem(HandleType Value, string Label)
  {
    public override string ToString() => Label;
  }

  private static readonly KeyTypeItem[] KeyTypes =
  [
    new(KeyframeType.Constant, "Constant"),
    new(KeyframeType.Linear, "Linear"),
    new(KeyframeType.Bezier, "Bezier"),
    new(KeyframeType.Sinusoidal, "Sinusoidal"),
    new(KeyframeType.Quadratic, "Quadratic"),
    new(KeyframeType.Cubic, "Cubic"),
    new(KeyframeType.Quartic, "Quartic"),
    new(KeyframeType.Quintic, "Quintic"),
    new(KeyframeType.Exponential, "Exponential"),
    new(KeyframeType.Circular, "Circular"),
    new(KeyframeType.Back, "Back"),
    new(KeyframeType.Bounce, "Bounce"),
    new(KeyframeType.Elastic, "Elastic"),
    new(KeyframeType.Legacy, "Legacy")
  ];

  private static readonly HandleItem[] HandleTypes =
  [
    new(HandleType.Free, "Free"),
    new(HandleType.LockedAngle, "Aligned"),
    new(HandleType.Vector, "Vector"),
    new(HandleType.Automatic, "Automatic"),
    new(HandleType.AutoClamped, "Auto Clamped")
  ];

  private const decimal KeyValueLimit = 1_000_000_000m;

  public AnimationPanel()
  {
    sheet = new DopesheetCanvas();
    curve = new CurveCanvas();
    channelList = new ListBox { Background = Brushes.Transparent };
    paramCombo = new ComboBox { MinWidth = 220, MaxDropDownHeight = 400 };
    timeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 96 };
    channelName = new TextBox();
    time = new NumericUpDown { Minimum = 0, Maximum = 3600, Increment = 0.1m, Width = 90, FormatString = "0.###", VerticalAlignment = VerticalAlignment.Center };
    playButton = new Button { Content = "▶", Width = 40 };
    length = new NumericUpDown { Minimum = 0.1m, Maximum = 3600, Increment = 1, Width = 90, FormatString = "0.##" };
    fps = new NumericUpDown { Minimum = 1, Maximum = 240, Increment = 1, Width = 74, FormatString = "0" };
    keyType = new ComboBox { MinWidth = 130 };
    handles = new ComboBox { MinWidth = 130 };
    dynamicParam = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 0.05m, Width = 84, FormatString = "0.###" };
    dynamicCaption = Caption("overshoot");
    elasticPeriod = new NumericUpDown { Minimum = 0, Maximum = 10, Increment = 0.05m, Width = 84, FormatString = "0.###" };
    interpolation = new ComboBox { MinWidth = 130 };
    easing = new ComboBox { MinWidth = 110 };
    easingPower = new NumericUpDown { Minimum = 0.1m, Maximum = 10, Increment = 0.1m, Width = 84, FormatString = "0.##" };
    // Bounds the key value so that ToDecimal and the spinner share one range; values beyond it are
    // shown clamped.
    keyValue = new NumericUpDown { Increment = 0.05m, Width = 110, Minimum = -KeyValueLimit, Maximum = KeyValueLimit, FormatString = "0.###" };
    audioLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray };
    audioEnabled = new CheckBox { Content = "On", VerticalAlignment = VerticalAlignment.Center };
    audioChannel = new ComboBox { Width = 96, VerticalAlignment = VerticalAlignment.Center };
    mutedGains = new();                               // What an un-muting restores, per channel
    audioMin = new NumericUpDown { Minimum = 0, Maximum = 20000, Increment = 10, Width = 88, FormatString = "0" };
    audioMax = new NumericUpDown { Minimum = 0, Maximum = 20000, Increment = 10, Width = 88, FormatString = "0" };
    audioGain = new NumericUpDown { Minimum = -100, Maximum = 100, Increment = 0.1m, Width = 84, FormatString = "0.##" };
    view = new TimeView();
    timeScroll = new ScrollBar { Orientation = Orientation.Horizontal, Minimum = 0, Visibility = ScrollBarVisibility.Visible, Height = 12 };
    editorHost = new StackPanel();
    {
      RowDefinitions = new RowDefinitions("Auto,*,Auto");
      // Solid: the flame pane shows through a translucent panel
      Background = new SolidColorBrush(Color.Parse("#17171b"));

      sheet.View = view;
      curve.View = view;
      // Any path that isn't the scroll bar's own (a pan, or zooming toward the cursor) follows from
      // the other direction, so the control never reads as out of sync with the canvases.
      view.Changed += SyncTimeScrollBar;
      // Only user drags reach the view. Programmatic updates arrive while syncing is set and are
      // ignored.
      timeScroll.Scroll += (_, _) => { if (!syncing) view.ScrollTo(timeScroll.Value); };

      // Transport row
      var rewind = new Button { Content = "⏮", Width = 40 };
      rewind.Click += (_, _) => Seek(0);
      playButton.Click += (_, _) => TogglePlay();
      var addKey = new Button { Content = "◆ Key" };
      addKey.Click += (_, _) => KeySelectedParam();
      var render = new Button { Content = "Render clip…" };
      render.Click += (_, _) => ExportRequested?.Invoke();
      // Visibility follows IsChecked.
      var curveToggle = new ToggleButton { Content = "📈 Curve", IsChecked = true };
      ToolTip.SetTip(curveToggle, "Show the value-over-time plot for the selected channel.");
      curveToggle.IsCheckedChanged += (_, _) => ShowCurveEditor(curveToggle.IsChecked == true);
      var fit = new Button { Content = "Fit" };
      ToolTip.SetTip(fit, "Fit both axes: the whole clip in time, the channel's range in value (or press F over the plot).");
      fit.Click += (_, _) => { view.Reset(); curve.FitToChannel(); };
      // Pops the panel out into its own window for a wider editing surface.
      detachToggle = new ToggleButton { Content = "⧉" };
      ToolTip.SetTip(detachToggle, "Detach the animation panel into its own window.");
      detachToggle.Click += (_, _) => ToggleDetached();
      var importCsv = new Button { Content = "+ Import…" };
      ToolTip.SetTip(importCsv, "Import channels from a CSV file where columns are the channel IDs and rows are the frames. Make sure to adjust the Framerate to match the CSV data.");
      importCsv.Click += async (_, _) => await ImportChannelsFromCsv();

      time.ValueChanged += (_, _) => { if (!syncing && fractal is not null) Seek((double)(time.Value ?? 0)); };
      length.ValueChanged += (_, _) =>
      {
        if (syncing || fractal is null) return;
        snapshotRequested?.Invoke();
        // The null fallbacks here only apply if the spinner is cleared.
        fractal.Dopesheet.Length = TimeSpan.FromSeconds((double)(length.Value ?? 10));
        view.Length = fractal.Dopesheet.Length.TotalSeconds;
        sheet.InvalidateVisual();
        Changed?.Invoke();
      };
      fps.ValueChanged += (_, _) =>
      {
        if (syncing || fractal is null) return;
        snapshotRequested?.Invoke();
        // Curve snapping follows the dopesheet's fps so that keys dragged on the plot land on
        // frames.
        fractal.Dopesheet.Fps = (int)(fps.Value ?? 30);
        curve.SnapFps = fractal.Dopesheet.Fps;
        Changed?.Invoke();
      };

      var transport = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Margin = new(8, 6, 8, 6),
        Children =
        {
          rewind, playButton, timeLabel,
          Caption("Time"), time,
          Caption("Length"), length,
          Caption("fps"), fps,
          new Border { Width = 12 }, paramCombo, addKey,
          new Border { Width = 12 }, curveToggle, fit, detachToggle,
          new Border { Width = 12 },
          render
        }
      };
      Grid.SetRow(transport, 0);
      Children.Add(transport);

      channelList.SelectionChanged += (_, _) =>
      {
        if (syncing) return;
        // The index is range-checked because the list can briefly report a selection that has no
        // matching path.
        sheet.SelectedChannel = channelList.SelectedIndex >= 0 && channelList.SelectedIndex < channelPaths.Count ? channelPaths[channelList.SelectedIndex] : null;
        curve.SetChannel(sheet.SelectedChannel);
        sheet.InvalidateVisual();
        RefreshAudioFields();
        RefreshChannelName();
      };

      sheet.SeekRequested += Seek;
      sheet.KeyframeSelected += k => { curve.SyncSelection(k); RefreshKeyframeFields(); };
      sheet.Edited += () => { curve.InvalidateVisual(); RefreshKeyframeFields(); Changed?.Invoke(); };
      curve.SeekRequested += Seek;
      curve.KeyframeSelected += k => { sheet.SyncSelection(k); RefreshKeyframeFields(); };
      curve.Edited += () => { sheet.InvalidateVisual(); RefreshKeyframeFields(); Changed?.Invoke(); };

      // Below the flame pane: channel list | dopesheet over curve editor, full width
      var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*") };

      // Channel list with its own minimal controls
      var channelPanel = new DockPanel();
      var removeChannel = new Button { Content = "Remove channel", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(4) };
      removeChannel.Click += (_, _) => RemoveSelectedChannel();
      DockPanel.SetDock(removeChannel, Dock.Bottom);
      importCsv.HorizontalAlignment = HorizontalAlignment.Stretch;
      importCsv.Margin = new(4, 0, 4, 0);
      DockPanel.SetDock(importCsv, Dock.Bottom);
      channelName.Watermark = "Channel name";
      channelName.Margin = new(4, 4, 4, 0);
      channelName.TextChanged += (_, _) => RenameSelectedChannel();
      DockPanel.SetDock(channelName, Dock.Top);
      channelPanel.Children.Add(channelName);
      channelPanel.Children.Add(importCsv);
      channelPanel.Children.Add(removeChannel);
      channelPanel.Children.Add(channelList);

      // Keyframe fields beside the list; the two share the height, each scrolling in its half
      var fields = new Grid { RowDefinitions = new RowDefinitions("*,*") };
      Grid.SetRow(channelPanel, 0);
      var editorScroll = new ScrollViewer { MaxHeight = 260, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = editorHost };
      Grid.SetRow(editorScroll, 1);
      fields.Children.Add(channelPanel);
      fields.Children.Add(editorScroll);
      Grid.SetColumn(fields, 0);

      // Dopesheet over the curve editor, split by a draggable divider
      curveSplitter = new GridSplitter { Height = 4, Background = new SolidColorBrush(Color.Parse("#1b1b1b")) };
      curvePanes = new Grid { RowDefinitions = new RowDefinitions("3*,Auto,2*") };
      Grid.SetRow(sheet, 0);
      Grid.SetRow(curveSplitter, 1);
      Grid.SetRow(curve, 2);
      curvePanes.Children.Add(sheet);
      curvePanes.Children.Add(curveSplitter);
      curvePanes.Children.Add(curve);
      Grid.SetColumn(curvePanes, 1);

      bottom.Children.Add(fields);
      bottom.Children.Add(curvePanes);
      Grid.SetRow(bottom, 1);
      Children.Add(bottom);

      keyType.ItemsSource = KeyTypes;
      handles.ItemsSource = HandleTypes;
      interpolation.ItemsSource = Enum.GetValues<InterpolationMode>();
      easing.ItemsSource = Enum.GetValues<EasingDirection>();
      keyType.SelectionChanged += (_, _) =>
      {
        EditKeyframe(k =>
        {
          if (keyType.SelectedItem is KeyTypeItem item) k.Type = item.Value;
        });
        // The rows and the shared spinner follow the new type.
        if (!syncing) RefreshKeyframeFields();
      };
      handles.SelectionChanged += (_, _) => EditKeyframe(k =>
      {
        if (handles.SelectedItem is not HandleItem item) return;
        // Free and Aligned start from where the handles currently resolve to
        if (item.Value is HandleType.Free or HandleType.LockedAngle && CurrentChannel is { } channel)
        {
          // Copying the resolved positions into the stored handles means switching from an
          // automatic type to Free or Aligned leaves the curve's shape unchanged at first, instead
          // of jumping to stale stored values.
          var (left, right) = channel.ResolveHandles(k);
          k.LeftHandleT = left.T;
          k.LeftHandleValue = left.Value;
          k.RightHandleT = right.T;
          k.RightHandleValue = right.Value;
        }
        // Both sides always take the same type, because one menu drives both.
        k.LeftHandleType = item.Value;
        k.RightHandleType = item.Value;
      });
      dynamicParam.ValueChanged += (_, _) => EditKeyframe(k =>
      {
        var value = (double)(dynamicParam.Value ?? 0);
        // One spinner is used for two fields: Back stores it as overshoot and Elastic as
        // amplitude. For other types the edit changes nothing.
        if (k.Type == KeyframeType.Back) k.BackOvershoot = value;
        else if (k.Type == KeyframeType.Elastic) k.ElasticAmplitude = value;
      });
      elasticPeriod.ValueChanged += (_, _) => EditKeyframe(k => k.ElasticPeriod = (double)(elasticPeriod.Value ?? 0));
      interpolation.SelectionChanged += (_, _) => EditKeyframe(k =>
      {
        if (interpolation.SelectedItem is InterpolationMode mode) k.InterpolationMode = mode;
      });
      easing.SelectionChanged += (_, _) => EditKeyframe(k =>
      {
        if (easing.SelectedItem is EasingDirection direction) k.EasingDirection = direction;
      });
      easingPower.ValueChanged += (_, _) => EditKeyframe(k => k.EasingPower = (double)(easingPower.Value ?? 1));
      keyValue.ValueChanged += (_, _) => EditKeyframe(k => k.Value = (double)(keyValue.Value ?? 0));

      var keyframeEditor = new StackPanel { Margin = new(4), Spacing = 2, IsVisible = false };
      keyframeEditor.Children.Add(Caption("KEYFRAME"));
      keyframeEditor.Children.Add(Row(Caption("value"), keyValue));
      keyframeEditor.Children.Add(Row(Caption("type"), keyType));
      handleRow = Row(Caption("handles"), handles);
      dynamicRow = Row(dynamicCaption, dynamicParam);
      periodRow = Row(Caption("period"), elasticPeriod);
      legacyRow = Row(Caption("interp"), interpolation);
      easingRow = Row(Caption("easing"), easing);
      powerRow = Row(Caption("power"), easingPower);
      keyframeEditor.Children.Add(handleRow);
      keyframeEditor.Children.Add(dynamicRow);
      keyframeEditor.Children.Add(periodRow);
      keyframeEditor.Children.Add(legacyRow);
      keyframeEditor.Children.Add(easingRow);
      keyframeEditor.Children.Add(powerRow);
      var removeKeyframe = new Button { Content = "Delete key" };
      removeKeyframe.Click += (_, _) => sheet.DeleteSelectedKeyframe();
      keyframeEditor.Children.Add(removeKeyframe);
      this.keyframeEditor = keyframeEditor;

      var audioEditor = new StackPanel { Margin = new(4), Spacing = 2, IsVisible = false };
      audioEditor.Children.Add(Caption("AUDIO DRIVER"));
      var loadAudio = new Button { Content = "Load audio…" };
      loadAudio.Click += async (_, _) => await LoadAudio();
      var unbind = new Button { Content = "Unbind" };
      unbind.Click += (_, _) => BindAudio(false);
      audioEnabled.IsCheckedChanged += (_, _) => ToggleAudioDriver();
      audioChannel.SelectionChanged += (_, _) => SelectAudioChannel();
      foreach (var field in new[] { audioMin, audioMax, audioGain })
        field.ValueChanged += (_, _) => ApplyAudioSettings();
      var drive = new Button { Content = "Drive channel" };
      drive.Click += (_, _) => BindAudio(true);
      foreach (var box in new Control[] { keyValue, keyType, handles, dynamicParam, elasticPeriod, interpolation, easing, easingPower })
        box.HorizontalAlignment = HorizontalAlignment.Stretch;
      audioLabel.FontSize = CaptionFontSize;
      audioLabel.TextTrimming = TextTrimming.CharacterEllipsis;
      audioEditor.Children.Add(Row(loadAudio, audioEnabled));
      audioEditor.Children.Add(audioLabel);
      audioEditor.Children.Add(Row(Caption("ch"), audioChannel));
      audioEditor.Children.Add(Row(Caption("Hz"), audioMin, audioMax));
      audioEditor.Children.Add(Row(Caption("gain"), audioGain));
      audioEditor.Children.Add(Row(drive, unbind));
      this.audioEditor = audioEditor;

      editorHost.Children.Add(keyframeEditor);
      editorHost.Children.Add(audioEditor);

      Grid.SetRow(timeScroll, 2);
      Children.Add(timeScroll);

      SyncTimeScrollBar();
    }
    Compact(this);
    // These are set after construction, while the value handlers see no fractal, so they only seed
    // the fields.
    audioMin.Value = 0;
    audioMax.Value = 20000;
    audioGain.Value = 1;
  }

  private CheckBox audioEnabled;
  private ComboBox audioChannel;
  private Dictionary<string, double> mutedGains;
  private NumericUpDown audioMin, audioMax, audioGain;
  private GridSplitter curveSplitter;
  private Grid curvePanes;

  /// <summary>Keeps the scroll bar in step with the window without feeding the change back in.</summary>
  private void SyncTimeScrollBar()
  {
    // Setting the scroll values raises Scroll; the flag stops that event from feeding the position
    // back into the view.
    syncing = true;
    try
    {
      // The scroll range is the time not in view. For example, a 10 s clip showing a 4 s span
      // scrolls from 0 to 6. The clamp to 0 covers a span longer than the clip.
      timeScroll.Maximum = Math.Max(view.Length - view.Span, 0);
      timeScroll.ViewportSize = view.Span;
      timeScroll.LargeChange = view.Span;
      timeScroll.SmallChange = view.Span / 10.0;
      // The Clamp keeps the start inside the range even when the view's start lies past the
      // maximum.
      timeScroll.Value = Math.Clamp(view.Start, 0, timeScroll.Maximum);
      // Nothing to pan when it already fits
      timeScroll.IsEnabled = !view.IsFullyZoomedOut;
      timeScroll.Opacity = view.IsFullyZoomedOut ? 0.35 : 1;
    }
    finally { syncing = false; }
  }

  private readonly TimeView view;
  private readonly ScrollBar timeScroll;
  private readonly StackPanel editorHost;
  private StackPanel keyframeEditor, audioEditor;

  private Window? detachedWindow;
  private ContentControl? dockHost;
  private readonly ToggleButton detachToggle;

  // Pops the animation panel out into its own window, or docks it back. Reparenting keeps every
  // handler and piece of state, so there's no second copy to fall out of sync.
  public void ToggleDetached()
  {
    // A second press while detached closes the window; the Closed handler does the re-docking, so
    // closing by the title bar or by this button takes the same path.
    if (detachedWindow is not null) { detachedWindow.Close(); return; }
    // The panel can only be detached while it sits directly in a ContentControl, because that host
    // is where it returns to.
    if (Parent is not ContentControl host) return;

    dockHost = host;
    host.Content = new TextBlock
    {
      Text = "Animation is in its own window.",
      Margin = new(12),
      Foreground = new SolidColorBrush(Color.Parse("#9a9aa6"))
    };
    var window = new Window { Title = "Animation", Width = 1100, Height = 520, Content = this };
    window.Closed += (_, _) =>
    {
      // The panel must leave the window's Content before it is given back to the host. A control
      // can have only one visual parent at a time.
      window.Content = null;
      dockHost.Content = this;
      dockHost = null;
      detachedWindow = null;
      if (detachToggle is not null)
        detachToggle.IsChecked = false;   // the window closed some other way than the ⧉ button
    };
    detachedWindow = window;
    // Owning the window from the main one keeps it above the main window and closes it along with
    // it.
    if (TopLevel.GetTopLevel(host) is Window main) window.Show(main);
    else window.Show();
  }

  /// <summary>Closes the detached window, putting everything back in the inspector.</summary>
  public void ReDock() => detachedWindow?.Close();

  /// <summary>Hides the value-over-time plot and hands its height back to the dopesheet.</summary>
  /// <remarks>Rows drop to the dopesheet-only split; the canvases and splitter both collapse.</remarks>
  private void ShowCurveEditor(bool show)
  {
    curve.IsVisible = show;
    curveSplitter.IsVisible = show;
    // The curve's row takes no height while hidden
    curvePanes.RowDefinitions[2].Height = show ? new(2, GridUnitType.Star) : new(0);
  }

  private static TextBlock Caption(string text) =>
    new() { Text = text, Foreground = new SolidColorBrush(Color.Parse("#9a9aa6")), VerticalAlignment = VerticalAlignment.Center, FontSize = CaptionFontSize };

  // Hand-built controls get full-size templates; shrink them to a compact size.
  private static T Compact<T>(T root) where T : Control
  {
    foreach (var control in Descendants(root))
    {
      switch (control)
      {
        // Only text larger than a caption is shrunk, so captions keep their own size.
        case TextBlock textBlock when textBlock.FontSize > CaptionFontSize:
          textBlock.FontSize = CaptionFontSize;
          break;
        case NumericUpDown spinner:
          spinner.FontSize = ControlFontSize;
          spinner.Height = ControlHeight;
          spinner.Padding = new(4, 0);
          // The theme's spin buttons would leave no room for the value at these widths; the
          // arrow keys and the wheel still spin it, as on the value sliders.
          spinner.ShowButtonSpinner = false;
          spinner.VerticalContentAlignment = VerticalAlignment.Center;
          break;
        case TemplatedControl templated:
          templated.FontSize = ControlFontSize;
          templated.Padding = new(6, 2);
          // Only buttons and combos get a fixed height. Toggles and the other templated controls
          // keep theirs.
          if (templated is Button or ComboBox)
            templated.Height = ControlHeight;
          break;
      }
    }
    return root;
  }

  private static IEnumerable<Control> Descendants(Control root)
  {
    yield return root;
    // Content that is not a control, such as button text, is not walked.
    IEnumerable<Control> children = root switch
    {
      Panel panel => panel.Children.OfType<Control>(),
      ContentControl { Content: Control content } => [content],
      Decorator { Child: Control child } => [child],
      _ => []
    };
    foreach (var child in children)
      foreach (var descendant in Descendants(child))
        yield return descendant;
  }

  public void SetFractal(IFS? fractal)
  {
    this.fractal = fractal;
    // Drivers read back from an undo step or a file come without a sampler: they sample the loaded clip.
    if (audio is { } clip && fractal is not null)
      foreach (var channel in fractal.Dopesheet.Channels.Values)
        channel.AudioChannelDriver?.SetSamplerFunction((d, t) => clip.Sample(d.AudioChannelId, d.MinFrequency, d.MaxFrequency, t));
    sheet.SetDopesheet(fractal?.Dopesheet);
    curve.SetDopesheet(fractal?.Dopesheet);
    curve.SnapFps = fractal?.Dopesheet.Fps ?? 30;
    // A null fractal still gets a 1 s timeline, so the view never has zero length.
    view.Length = fractal?.Dopesheet.Length.TotalSeconds ?? 1;
    // Reset runs after Length is set, so the zoom fits the new clip rather than the old one.
    view.Reset();   // A new timeline starts fully zoomed-out, not inheriting the last zoom
    CurrentTime = 0;
    sheet.CurrentTime = 0;
    curve.CurrentTime = 0;
    // Setting the spinners would otherwise run their handlers, which take a snapshot and write the
    // same values back into the dopesheet.
    syncing = true;
    try
    {
      length.Value = (decimal)(fractal?.Dopesheet.Length.TotalSeconds ?? 1);
      fps.Value = fractal?.Dopesheet.Fps ?? 30;
    }
    finally { syncing = false; }
    RefreshParams();
    RefreshChannels();
    UpdateTimeLabel();
  }

  /// <summary>Rebuilds the channel rows from the current dopesheet without resetting anything else.</summary>
  public void ReloadChannels() => RefreshChannels();

  public void RefreshParams()
  {
    var descriptors = ParamsProvider?.Invoke() ?? [];
    syncing = true;
    try
    {
      var before = paramCombo.SelectedIndex;
      paramItems = descriptors;
      paramCombo.ItemsSource = descriptors.Select(o => o.Label).ToList();
      // Keep the previous selection if it still exists after the list is rebuilt; otherwise fall
      // back to the first item, or to none when the list is empty.
      paramCombo.SelectedIndex = before >= 0 && before < descriptors.Count ? before
        : descriptors.Count > 0 ? 0 : -1;
    }
    finally { syncing = false; }
  }

  private async Task ImportChannelsFromCsv()
  {
    // Reports problems through ImportReported without touching the dopesheet, so a failed import
    // never half-applies.
    if (ChannelCsvPicker is null || fractal is null) return;
    var path = await ChannelCsvPicker();
    if (string.IsNullOrWhiteSpace(path)) return;

    string[][] rows;
    try
    {
      // The split is a plain comma split with no quote handling, so a quoted field that contains a
      // comma spreads over two columns.
      rows = (await File.ReadAllLinesAsync(path))
        .Select(line => line.Split(',').Select(f => f.Trim()).ToArray())
        .ToArray();
    }
    catch (Exception error)
    {
      ImportReported?.Invoke($"Could not read {Path.GetFileName(path)}: {error.Message}");
      return;
    }
    if (rows.Length < 2)
    {
      ImportReported?.Invoke("That CSV has no frame rows.");
      return;
    }

    // Snapshot only after reading and validating the file, so a failed read leaves no empty undo
    // step.
    snapshotRequested?.Invoke();
    var headers = rows[0];
    // Only the channels named in the CSV are replaced; the others keep their curves.
    foreach (var header in headers)
      fractal.Dopesheet.Channels.Remove(header);

    // Guards the division below against an fps of zero.
    var frameRate = Math.Max(fractal.Dopesheet.Fps, 1);
    for (var r = 1; r < rows.Length; r++)
    {
      // Ragged rows are skipped whole rather than shifted, so a short row can never put a value
      // under the wrong column.
      if (rows[r].Length != headers.Length) continue;
      // Row 1 is frame 0. Each row after it is one frame later at the dopesheet's fps; at 30 fps,
      // row 31 lands on 1.0 s. The CSV carries no times of its own, so a wrong fps stretches or
      // squeezes the whole import.
      var at = TimeOnly.FromTimeSpan(TimeSpan.FromSeconds((r - 1.0) / frameRate));
      for (var c = 0; c < headers.Length; c++)
      {
        // The invariant culture keeps "0.5" parsing the same on every system locale; cells that
        // don't parse are left unkeyed instead of becoming zero.
        if (double.TryParse(rows[r][c], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value))
          fractal.Dopesheet.AddOrUpdateChannel(headers[c], headers[c], at, value);
      }
    }

    RefreshChannels();
    Changed?.Invoke();
    ImportReported?.Invoke($"{headers.Length} channel(s) imported from {Path.GetFileName(path)}.");
  }

  public event Action<string>? ImportReported;

  private void RefreshChannelName()
  {
    syncing = true;
    try
    {
      channelName.Text = fractal is null ? string.Empty
        : sheet.SelectedChannel is { } path && fractal.Dopesheet.Channels.TryGetValue(path, out var channel)
            ? channel.Name
            : string.Empty;
    }
    finally { syncing = false; }
  }

  private void RenameSelectedChannel()
  {
    // Names may be empty or duplicated; only the id identifies a channel.
    if (syncing || fractal is null || sheet.SelectedChannel is not { } path) return;
    if (!fractal.Dopesheet.Channels.TryGetValue(path, out var channel)) return;
    var text = channelName.Text ?? string.Empty;
    // Writing the field in RefreshChannelName also raises TextChanged; this check and the syncing
    // flag stop that write from taking an undo snapshot.
    if (text == channel.Name) return;
    snapshotRequested?.Invoke();
    channel.Name = text;
    // Rebuild rows so the list shows the new name while keeping the selection
    var index = channelList.SelectedIndex;
    syncing = true;
    try
    {
      // Labels are rebuilt from the same id order, so row indices stay valid and the selection can
      // be restored by index.
      channelList.ItemsSource = channelPaths.Select(p => fractal.Dopesheet.Channels[p].Name).ToList();
      channelList.SelectedIndex = index;
    }
    finally { syncing = false; }
    Changed?.Invoke();
  }

  private void RefreshChannels()
  {
    if (fractal is null) return;
    syncing = true;
    try
    {
      // Row key is the Id (never renamed); label is the display name (may collide)
      channelPaths = [.. fractal.Dopesheet.Channels.Keys];
      channelList.ItemsSource = channelPaths.Select(p => fractal.Dopesheet.Channels[p].Name).ToList();
      channelList.SelectedIndex = channelPaths.Count > 0 ? 0 : -1;
      sheet.SelectedChannel = channelPaths.FirstOrDefault();
    }
    finally { syncing = false; }
    curve.SetChannel(sheet.SelectedChannel);
    curve.InvalidateVisual();
    sheet.InvalidateVisual();
    RefreshAudioFields();
    RefreshChannelName();
  }

  // Transport
  public double CurrentTime { get; private set; }
  public bool IsPlaying { get; private set; }
  private DispatcherTimer? playTimer;

  private void TogglePlay()
  {
    if (IsPlaying)
    {
      playTimer?.Stop();
      IsPlaying = false;
      playButton.Content = "▶";
      return;
    }
    // The Max guards against a division by zero when fps is 0.
    var fps = Math.Max(fractal?.Dopesheet.Fps ?? 30, 1);
    playTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / fps) };
    playTimer.Tick += (_, _) =>
    {
      // Loop at the clip end
      var seconds = fractal?.Dopesheet.Length.TotalSeconds ?? 1;
      // Each tick advances by exactly one frame at the fps captured when play started. A later fps
      // change only takes effect on the next play.
      var next = CurrentTime + 1.0 / fps;
      // Reaching or passing the end wraps to 0, so the last displayed time is just under the clip
      // length.
      Seek(next >= seconds ? 0 : next);
    };
    playTimer.Start();
    IsPlaying = true;
    playButton.Content = "⏸";
  }

  /// <summary>Moves the playhead, updates both editors and the flame view.</summary>
  public void Seek(double seconds)
  {
    // The playhead is clamped to the clip; with no fractal the range is 0 to 1 s.
    CurrentTime = Math.Clamp(seconds, 0, fractal?.Dopesheet.Length.TotalSeconds ?? 1);
    // An edit or jump that strays from the window shouldn't leave the playhead invisible
    view.EnsureVisible(CurrentTime);
    sheet.CurrentTime = CurrentTime;
    curve.CurrentTime = CurrentTime;
    sheet.InvalidateVisual();
    curve.InvalidateVisual();
    UpdateTimeLabel();
    TimeChanged?.Invoke(CurrentTime);
  }

  private void UpdateTimeLabel()
  {
    var clip = fractal?.Dopesheet.Length.TotalSeconds ?? 1;
    // The frame number is rounded, not truncated, so for example 0.999 s at 30 fps shows as f30.
    var frame = (int)Math.Round(CurrentTime * (fractal?.Dopesheet.Fps ?? 30));
    timeLabel.Text = $"{CurrentTime:F2}s / {clip:F2}s  ·  f{frame}";
    timeLabel.Foreground = Brushes.White;
    syncing = true;
    try
    {
      // The spinner's maximum follows the clip, with a 0.1 s floor so that Maximum never drops
      // below its Minimum of 0.
      time.Maximum = (decimal)Math.Max(clip, 0.1);
      time.Value = (decimal)Math.Clamp(CurrentTime, 0, clip);
    }
    finally { syncing = false; }
  }

  /// <summary>Raised when the playhead moves, so the flame view can sample the right frame.</summary>
  public event Action<double>? TimeChanged;

  // Channel management
  private IReadOnlyList<AnimatableParam> paramItems = [];

  // The combo holds labels, so the index is the one reliable handle on the descriptor.
  private void KeySelectedParam()
  {
    // The combo holds only labels, so the index has to be bounds-checked against the descriptor
    // list it was built from.
    if (fractal is null || paramCombo.SelectedIndex < 0 || paramCombo.SelectedIndex >= paramItems.Count) return;
    var descriptor = paramItems[paramCombo.SelectedIndex];
    if (!ParamPath.TryGet(fractal, descriptor.Path, out var current)) return;

    snapshotRequested?.Invoke();
    // Keys the parameter's live value at the playhead. Keying the same channel again at the same
    // time updates that key.
    fractal.Dopesheet.AddOrUpdateChannel(descriptor.Label, descriptor.Path, TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(CurrentTime)), current);
    RefreshChannels();
    // Rows are keyed by the parameter path, which is also the channel id passed above, so the path
    // finds the new row. The list's handler points the sheet, the curve and the name box at it.
    var rowIndex = channelPaths.IndexOf(descriptor.Path);
    if (rowIndex >= 0) channelList.SelectedIndex = rowIndex;
    sheet.InvalidateVisual();
    Changed?.Invoke();
  }

  private void RemoveSelectedChannel()
  {
    if (fractal is null || sheet.SelectedChannel is null) return;
    snapshotRequested?.Invoke();
    fractal.Dopesheet.Channels.Remove(sheet.SelectedChannel);
    RefreshChannels();
    Changed?.Invoke();
  }

  /// <summary>Edits the selected keyframe; <c>syncing</c> guards the handlers below while we fill the boxes.</summary>
  private void EditKeyframe(Action<Keyframe> edit)
  {
    // Ignored while the fields are being filled, and also when no key is selected.
    if (syncing || sheet.SelectedKeyframe is not { } key) return;
    edit(key);
    sheet.InvalidateVisual();
    curve.InvalidateVisual();
    Changed?.Invoke();
  }

  /// <summary>The selected channel, for resolving handles when the handle type changes.</summary>
  private Channel? CurrentChannel =>
    fractal is not null && sheet.SelectedChannel is { } path && fractal.Dopesheet.Channels.TryGetValue(path, out var channel)
      ? channel : null;

  private readonly ComboBox keyType, interpolation, easing;
  private readonly NumericUpDown easingPower, keyValue;
  private readonly ComboBox handles;
  private readonly NumericUpDown dynamicParam, elasticPeriod;
  private readonly TextBlock dynamicCaption;
  private StackPanel? handleRow, dynamicRow, periodRow, legacyRow, easingRow, powerRow;

  /// <summary>Shows only the rows that mean something for the selected key's type: the handle
  /// menus for Bezier, the dynamic parameter for Back (overshoot) and Elastic (amplitude), the
  /// period for Elastic, interpolation and power for Legacy, and easing for Legacy and the
  /// eased types.</summary>
  private void ShowRowsFor(Keyframe k)
  {
    var legacy = k.Type == KeyframeType.Legacy;
    // The "transition" types are the eased curves. Legacy, Constant, Linear and Bezier have no
    // easing direction of their own.
    var transition = k.Type is not (KeyframeType.Legacy or KeyframeType.Constant or KeyframeType.Linear or KeyframeType.Bezier);
    if (handleRow is not null) handleRow.IsVisible = k.Type == KeyframeType.Bezier;
    if (legacyRow is not null) legacyRow.IsVisible = legacy;
    if (powerRow is not null) powerRow.IsVisible = legacy;
    if (easingRow is not null) easingRow.IsVisible = legacy || transition;
    if (dynamicRow is not null) dynamicRow.IsVisible = k.Type is KeyframeType.Back or KeyframeType.Elastic;
    if (periodRow is not null) periodRow.IsVisible = k.Type == KeyframeType.Elastic;
    dynamicCaption.Text = k.Type == KeyframeType.Back ? "overshoot" : "amplitude";
  }

  /// <summary>Fills the editors from the selected keyframe; <c>syncing</c> stops the fills
  /// re-entering the change handlers mid-copy.</summary>
  private void RefreshKeyframeFields()
  {
    var key = sheet.SelectedKeyframe;
    syncing = true;
    try
    {
      if (keyframeEditor is not null) keyframeEditor.IsVisible = key is not null;
      if (key is null) return;
      keyType.SelectedItem = KeyTypes.FirstOrDefault(i => i.Value == key.Type);
      // Both sides share one menu, so it shows the outgoing side
      handles.SelectedItem = HandleTypes.FirstOrDefault(i => i.Value == key.RightHandleType);
      // Mirror of the shared spinner: it shows overshoot for Back and amplitude for every other
      // type, although only Back and Elastic show the row.
      dynamicParam.Value = ToDecimal(key.Type == KeyframeType.Back ? key.BackOvershoot : key.ElasticAmplitude, 0, 100, 0);
      elasticPeriod.Value = ToDecimal(key.ElasticPeriod, 0, 10, 0);
      interpolation.SelectedItem = key.InterpolationMode;
      easing.SelectedItem = key.EasingDirection;
      easingPower.Value = ToDecimal(key.EasingPower, 0.1m, 10, 1);
      keyValue.Value = ToDecimal(key.Value, -KeyValueLimit, KeyValueLimit, 0);
      ShowRowsFor(key);
    }
    finally { syncing = false; }
  }

  /// <summary>Converts a keyframe value for a NumericUpDown, clamping it to the supported range.</summary>
  internal static decimal ToDecimal(double value, decimal min, decimal max, decimal fallback)
  {
    if (double.IsNaN(value)) return fallback;
    // Clamping happens in double before the conversion, because converting a double outside
    // decimal's range throws; NaN falls back instead of reaching that conversion.
    if (value <= (double)min) return min;
    if (value >= (double)max) return max;
    return (decimal)value;
  }

  // Audio driving
  private readonly TextBlock audioLabel;

  /// <summary>Loads the audio file that drives bound channels.</summary>
  private async Task LoadAudio()
  {
    if (AudioFilePicker is null) return;
    var file = await AudioFilePicker();
    if (file is null) return;
    try
    {
      // A failed load clears the clip; drivers bound earlier keep sampling the clip they captured.
      audio = new AudioClipSource(file);
      audioLabel.Text = $"{Path.GetFileName(file)} · {audio.Length:F1}s · {audio.Channels}ch";
      sheet.SetAudio(audio);
    }
    catch (Exception error)
    {
      audioLabel.Text = "could not read audio: " + error.Message;
      audio = null;
    }
    sheet.InvalidateVisual();
  }

  /// <summary>Builds a fresh <see cref="AudioChannelDriver"/> or removes it from the selected channel.</summary>
  /// <remarks>The sampler is a closure over the loaded clip.</remarks>
  private void BindAudio(bool bind)
  {
    if (fractal is null || sheet.SelectedChannel is null) return;
    if (!fractal.Dopesheet.Channels.TryGetValue(sheet.SelectedChannel, out var channel)) return;
    if (!bind)
    {
      channel.AudioChannelDriver = null;
      RefreshAudioFields();
      Changed?.Invoke();
      return;
    }
    if (audio is null)
    {
      audioLabel.Text = "load an audio file first";
      return;
    }

    // A new binding always starts on audio channel 0, whatever the menu showed.
    var driver = new AudioChannelDriver
    {
      AudioChannelId = 0,
      MinFrequency = (double)(audioMin.Value ?? 0),
      MaxFrequency = (double)(audioMax.Value ?? 20000),
      EffectMultiplier = (double)(audioGain.Value ?? 1)
    };
    // Copy into a local so the closure holds this clip, not the field, which a later load replaces
    // or clears.
    var clip = audio;
    // The sampler reads the driver's current fields on every call, so later edits to frequency
    // range or audio channel take effect without rebinding. It keeps the clip that was loaded at
    // bind time, even if another file is loaded afterwards.
    driver.SetSamplerFunction((d, t) => clip!.Sample(d.AudioChannelId, d.MinFrequency, d.MaxFrequency, t));
    channel.AudioChannelDriver = driver;
    RefreshAudioFields();
    Changed?.Invoke();
  }

  // Retunes the existing driver rather than rebuilding it, so a value edit doesn't re-wire its sampler.
  private void ApplyAudioSettings()
  {
    if (syncing || fractal is null || sheet.SelectedChannel is null) return;
    if (!fractal.Dopesheet.Channels.TryGetValue(sheet.SelectedChannel, out var channel)) return;
    // Editing the fields without a bound driver only changes the values used by the next bind.
    if (channel.AudioChannelDriver is not { } driver) return;
    driver.MinFrequency = (double)(audioMin.Value ?? 0);
    driver.MaxFrequency = (double)(audioMax.Value ?? 20000);
    driver.EffectMultiplier = (double)(audioGain.Value ?? 1);
    Changed?.Invoke();
  }

  // Gain 0 multiplies the driven value to nothing without unbinding
  private void ToggleAudioDriver()
  {
    if (syncing || fractal is null || sheet.SelectedChannel is null) return;
    if (!fractal.Dopesheet.Channels.TryGetValue(sheet.SelectedChannel, out var channel)) return;
    if (channel.AudioChannelDriver is not { } driver) return;
    snapshotRequested?.Invoke();
    if (audioEnabled.IsChecked == true)
    {
      // A mute stores zero in the multiplier, so a remembered gain of zero or less would restore a
      // silent driver; falling back to 1 keeps un-muting audible.
      var mutedGain = mutedGains.GetValueOrDefault(sheet.SelectedChannel, 1);
      driver.EffectMultiplier = mutedGain <= 0 ? 1 : mutedGain;
    }
    else
    {
      // Remember the live gain before zeroing it, so the next un-mute puts back exactly what was
      // there (for example 2.5 comes back as 2.5, not 1).
      mutedGains[sheet.SelectedChannel] = driver.EffectMultiplier;
      driver.EffectMultiplier = 0;
    }
    RefreshAudioFields();
    Changed?.Invoke();
  }

  private void SelectAudioChannel()
  {
    if (syncing || fractal is null || sheet.SelectedChannel is null) return;
    if (!fractal.Dopesheet.Channels.TryGetValue(sheet.SelectedChannel, out var channel)) return;
    // The list index is the audio channel id, so the two must be built in the same order.
    if (channel.AudioChannelDriver is not { } driver || audioChannel.SelectedIndex < 0) return;
    snapshotRequested?.Invoke();
    driver.AudioChannelId = audioChannel.SelectedIndex;
    Changed?.Invoke();
  }

  /// <summary>Fills the audio controls from the selected channel's driver and its clip's channel count.</summary>
  private void RefreshAudioFields()
  {
    // The audio editor appears for any existing channel. Its controls are enabled only when a
    // driver is bound.
    var bound = fractal is not null && sheet.SelectedChannel is not null
      && fractal.Dopesheet.Channels.ContainsKey(sheet.SelectedChannel);
    if (audioEditor is not null) audioEditor.IsVisible = bound;
    if (!bound) return;
    if (!fractal!.Dopesheet.Channels.TryGetValue(sheet.SelectedChannel!, out var channel)) return;
    var driver = channel.AudioChannelDriver;
    syncing = true;
    try
    {
      audioEnabled.IsEnabled = driver is not null;
      audioChannel.IsEnabled = driver is not null;
      if (driver is not null)
      {
        audioMin.Value = (decimal)driver.MinFrequency;
        audioMax.Value = (decimal)driver.MaxFrequency;
        audioGain.Value = (decimal)driver.EffectMultiplier;
        // A driver counts as enabled whenever its multiplier is non-zero; muting is just a
        // multiplier of 0, so the checkbox is derived from the value rather than stored.
        audioEnabled.IsChecked = driver.EffectMultiplier != 0;
        // At least one entry is always listed, so that count - 1 in the clamp below is never
        // negative. With no clip loaded there is one channel.
        var count = Math.Max(audio?.Channels ?? 1, 1);
        // Stereo gets Left/Right labels. Other counts are numbered from 1, while the stored id
        // starts at 0.
        audioChannel.ItemsSource = Enumerable.Range(0, count).Select(i => count == 2 ? (i == 0 ? "Left" : "Right") : $"Ch {i + 1}").ToList();
        audioChannel.SelectedIndex = Math.Clamp(driver.AudioChannelId, 0, count - 1);
      }
    }
    finally { syncing = false; }
  }

  private static StackPanel Row(params Control[] children)
  {
    var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    foreach (var child in children) panel.Children.Add(child);
    return panel;
  }
}
