/*
 * Lets the user put one or more images or recordings on a background and tune the fill, padding,
 * corners, shadow, shape or fixed size, and (for one image) hidden areas, while previewing only
 * the first file. Every control change goes through Changed, which refreshes the percentage labels
 * and restarts a short debounce timer whose tick renders the preview once. The preview source
 * loads asynchronously when the window opens: images are loaded on an STA helper and shrunk, and
 * videos come from the supplied delegate plus a VideoPreview player. Ratio and size buttons are
 * kept as one choice through ChooseSize and the _choosingShape flag. Apply hands a fresh
 * BackgroundSettings snapshot to the caller's callback and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wheel.Conversion;
using Wheel.Core;

namespace Wheel.Tools.Editors;

public partial class BackgroundWindow : Window
{
    /// <summary>
    /// Button order in Ratios follows this array, so ChooseSize can map an array index straight to
    /// a child button; index 0 ("Auto", null ratio) is the fallback.
    /// </summary>
    private static readonly (string Text, double? Ratio)[] RatioChoices =
    [
        ("Auto", null),
        ("1:1", 1.0),
        ("16:9", 16.0 / 9.0),
        ("4:5", 4.0 / 5.0),
        ("9:16", 9.0 / 16.0)
    ];

    private readonly Action<BackgroundSettings> _apply;
    /// <summary>
    /// Dragging a slider raises ValueChanged many times; each change restarts this timer, so
    /// rendering runs once, 60 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(60) };
    private BitmapSource? _previewImage;
    /// <summary>
    /// Cached preview with the hidden areas applied, rebuilt only after UpdateHidden clears it.
    /// </summary>
    private BitmapSource? _hiddenPreview;
    private double? _ratio;
    private OutputSize? _size;
    /// <summary>
    /// True while ChooseSize checks or unchecks ratio buttons itself, so their Checked handlers
    /// don't call ChooseSize(null) and undo a size preset.
    /// </summary>
    private bool _choosingShape;
    private IReadOnlyList<Rect>? _hidden;
    private HideStyle _hideStyle;
    /// <summary>
    /// Factor the preview was shrunk by, handed to HideAreas along with the areas.
    /// </summary>
    private double _previewScale = 1;
    private VideoPreview? _player;

    public BackgroundWindow(IReadOnlyList<string> files, Action<BackgroundSettings> apply, Func<Task<BitmapSource>>? previewPicture = null)
    {
        InitializeComponent();
        _apply = apply;
        // Video mode is decided only by whether a preview-picture delegate was passed, not by the
        // file names.
        bool video = previewPicture != null;
        if (video)
        {
            Title = "Put recording on a background";
            ApplyButton.Content = "Save video with background";
            Loading.Text = "Opening video…";
        }
        if (files.Count > 1)
        {
            MultiNote.Text = $"These settings will be used for all {files.Count} {(video ? "videos" : "images")}. The preview shows the first.";
            MultiNote.Visibility = Visibility.Visible;
        }
        // HideButton.Tag holds just files[0], so area hiding is offered only for a single image.
        if (!video && files.Count == 1) HideCard.Visibility = Visibility.Visible;
        if (video) PlayBar.Visibility = Visibility.Visible;
        HideButton.Tag = files[0];
        Picker.Changed += Changed;

        foreach (var (text, ratio) in RatioChoices)
        {
            // Auto starts checked because its null ratio matches _ratio's default.
            var button = new RadioButton { Content = text, GroupName = "Ratio", Style = (Style)FindResource("Segment"), IsChecked = ratio == null };
            button.Checked += (_, _) =>
            {
                _ratio = ratio;
                // Picking a ratio by hand drops any size preset back to Natural; skipped while
                // ChooseSize is toggling buttons itself.
                if (!_choosingShape) ChooseSize(null);
                Changed();
            };
            Ratios.Children.Add(button);
        }

        var natural = new RadioButton { Content = "Natural", GroupName = "Size", Style = (Style)FindResource("Segment"), IsChecked = true };
        natural.Checked += (_, _) => ChooseSize(null);
        Sizes.Children.Add(natural);
        foreach (var (text, size) in SizePresets.All)
        {
            var button = new RadioButton { Content = text, GroupName = "Size", Style = (Style)FindResource("Segment"), Tag = size };
            button.Checked += (_, _) => ChooseSize(size);
            Sizes.Children.Add(button);
        }

        foreach (var slider in new[] { PaddingSlider, CornersSlider, ShadowSlider })
            slider.ValueChanged += (_, _) => Changed();
        // Stopping inside the tick makes the timer one-shot until Changed starts it again.
        _debounce.Tick += (_, _) => { _debounce.Stop(); RenderPreview(); };
        UpdateLabels();
        Loaded += async (_, _) =>
        {
            try
            {
                _previewImage = previewPicture != null
                    ? await previewPicture()
                    : await Sta.Run(() =>
                    {
                        var image = ImageConverter.Load(files[0]);
                        // Caps the longer side at 1100 px: a 3000×2000 image gives scale 0.3667
                        // and a 1100×733 preview, while an 800×600 image keeps scale 1 and is used
                        // as is.
                        double scale = Math.Min(1, 1100.0 / Math.Max(image.PixelWidth, image.PixelHeight));
                        _previewScale = scale;
                        return scale < 1 ? ImageTools.Resize(image, (int)(image.PixelWidth * scale), (int)(image.PixelHeight * scale)) : image;
                    });
                // Any failure here or in loading lands in the catch, which leaves the loading text
                // visible with the error.
                if (video) await StartVideoPreview(files[0]);
                Loading.Visibility = Visibility.Collapsed;
                RenderPreview();
            }
            catch (Exception ex)
            {
                Loading.Text = "Couldn't open the " + (video ? "video" : "image") + ": " + ex.Message;
            }
        };
    }

    /// <summary>Open a video and show its opening moment, ready for the picture to sit behind it.</summary>
    private async Task StartVideoPreview(string path)
    {
        var info = await FFmpeg.ProbeAsync(path);
        // A zero or negative duration counts as unreadable; no player is made, so OnPlay and
        // UpdatePlayBar return early.
        if (info.DurationSeconds <= 0)
        {
            TimeText.Text = "Couldn't read that video.";
            return;
        }
        _player = new VideoPreview(path, info.Video!.Width, info.Video.Height, info.DurationSeconds);
        PreviewKeyDown += OnKey;
        // VideoPreview raises no event, so the play bar reads it four times a second.
        var tick = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) => UpdatePlayBar(), Dispatcher);
        // Closing the window stops the polling timer and disposes the player.
        Closed += (_, _) => { tick.Stop(); _player.Dispose(); };
        LayerVideo.Source = _player.Frame;
        UpdatePlayBar();
    }

    private void OnPlay(object sender, RoutedEventArgs e)
    {
        if (_player == null) return;
        _player.Toggle();
        UpdatePlayBar();
        // Once playback starts, the video layer is pointed at the player's Frame again.
        if (_player.IsPlaying) LayerVideo.Source = _player.Frame;
    }

    /// <summary>Space plays and pauses, like every video app — but not while typing in a box.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || Keyboard.FocusedElement is TextBox) return;
        OnPlay(this, e);
        e.Handled = true;
    }

    private void UpdatePlayBar()
    {
        if (_player == null) return;
        // The button shows one of two icon glyphs depending on whether the player is playing.
        PlayButton.Content = _player.IsPlaying ? "\uE769" : "\uE768";
        TimeText.Text = Clock(_player.Position) + " / " + Clock(_player.Duration);
    }

    private static string Clock(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Hours appear only from one hour on: 75 s gives "1:15" and 3725 s gives "1:02:05";
        // negatives show as 0:00.
        return time.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    /// <summary>For a video, paints the background and the corners as layers around the live video image;
    /// for a picture, renders the whole result at once.</summary>
    private void RenderPreview()
    {
        if (_previewImage == null) return;
        try
        {
            if (_player != null)
            {
                // The canvas takes the rendered size, and the live video image is placed at the
                // returned offset and size among the background and corner layers.
                var video = ImageTools.RenderRecordingLayers(_previewImage.PixelWidth, _previewImage.PixelHeight, Settings, 3840);
                VideoCanvas.Width = video.Width;
                VideoCanvas.Height = video.Height;
                LayerBackground.Source = video.Background;
                LayerCorners.Source = video.Corners;
                Canvas.SetLeft(LayerVideo, video.X);
                Canvas.SetTop(LayerVideo, video.Y);
                LayerVideo.Width = video.VideoWidth;
                LayerVideo.Height = video.VideoHeight;
                return;
            }

            // The hidden-area render is made once and reused by later slider changes until the
            // areas or style change.
            var picture = _hidden is { Count: > 0 }
                ? _hiddenPreview ??= ImageTools.HideAreas(_previewImage, _hidden, _hideStyle, _previewScale)
                : _previewImage;
            Preview.Source = ImageTools.RenderBackground(picture, Settings, 1);
        }
        catch (Exception ex)
        {
            // A failed render is only logged, so the preview keeps its last image.
            Log.Write("Background preview failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Each read builds a new settings object from the current control values.
    /// </summary>
    private BackgroundSettings Settings => new(
        Picker.Fill, PaddingSlider.Value, CornersSlider.Value, ShadowSlider.Value, _ratio, Picker.Blur, _hidden, _hideStyle, _size);

    /// <summary>"Natural" hands the picture back at its own size; a preset makes the card that shape, and
    /// clears the ratio buttons — the two are the same choice, not two.</summary>
    private void ChooseSize(OutputSize? size)
    {
        _size = size;
        // A preset replaces the ratio, so every ratio button is unchecked under the guard flag.
        if (size is { } chosen)
        {
            _choosingShape = true;
            foreach (RadioButton button in Ratios.Children) button.IsChecked = false;
            _choosingShape = false;
            SizeText.Text = $"{chosen.Width} × {chosen.Height} px. The picture is fitted inside with your padding.";
        }
        else
        {
            // Natural is always the first child because the constructor adds it before the
            // presets.
            var natural = (RadioButton)Sizes.Children[0];
            if (natural.IsChecked != true) natural.IsChecked = true;
            // With no ratio button checked, check the one that matches the chosen ratio.
            if (Ratios.Children.Cast<RadioButton>().All(b => b.IsChecked != true))
            {
                _choosingShape = true;
                // Unchecking leaves _ratio at its last value, so after 16:9 then a preset then
                // Natural, 16:9 is rechecked; FindIndex gives -1 on no match, which Math.Max turns
                // into Auto.
                int i = Array.FindIndex(RatioChoices, c => c.Ratio == _ratio);
                ((RadioButton)Ratios.Children[Math.Max(0, i)]).IsChecked = true;
                _choosingShape = false;
            }
            SizeText.Text = "Natural size: it fits the picture.";
        }
        Changed();
    }

    private void OnChooseHidden(object sender, RoutedEventArgs e)
    {
        var window = new BlurWindow((string)HideButton.Tag, _hidden, _hideStyle, (areas, style) =>
        {
            // An empty selection is stored as null, so the preview and label treat it as no areas.
            _hidden = areas.Count > 0 ? areas : null;
            _hideStyle = style;
            UpdateHidden();
        }) { Owner = this };
        window.ShowDialog();
    }

    private void OnRemoveHidden(object sender, RoutedEventArgs e)
    {
        _hidden = null;
        UpdateHidden();
    }

    /// <summary>The chosen areas, for the label and for the preview.</summary>
    private void UpdateHidden()
    {
        // Dropping the cache makes the next render rebuild it with the new areas or style.
        _hiddenPreview = null;
        int count = _hidden?.Count ?? 0;
        string style = _hideStyle switch { HideStyle.Pixelate => "pixelated", HideStyle.BlackBox => "covered", _ => "blurred" };
        HideText.Text = count switch
        {
            0 => "Blur names, emails or faces before you share.",
            1 => $"1 area {style}.",
            _ => $"{count} areas {style}."
        };
        HideButton.Content = count == 0 ? "Choose areas…" : "Edit areas…";
        UnhideButton.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RenderPreview();
    }

    private void Changed()
    {
        UpdateLabels();
        // Stop then Start restarts the full interval instead of letting a running one fire early.
        _debounce.Stop();
        _debounce.Start();
    }

    private void UpdateLabels()
    {
        // Slider values are fractions: 0.12 shows as "12%".
        PaddingText.Text = $"{PaddingSlider.Value * 100:0}%";
        CornersText.Text = $"{CornersSlider.Value * 100:0}%";
        ShadowText.Text = $"{ShadowSlider.Value * 100:0}%";
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        PaddingSlider.Value = 0.12;
        CornersSlider.Value = 0.06;
        ShadowSlider.Value = 0.5;
        ((RadioButton)Ratios.Children[0]).IsChecked = true;
        // Checking Auto raises no event if it was already checked, so this call makes sure Natural
        // is selected and _size cleared.
        ChooseSize(null);
        Picker.Reset();
        _hidden = null;
        UpdateHidden();
        Changed();
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // The callback gets the current settings before closing; Cancel closes without calling it.
        _apply(Settings);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
