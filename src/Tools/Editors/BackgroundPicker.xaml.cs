/*
 * Lets the user choose what sits behind text: a wallpaper from a category, one of a fixed set of
 * gradients, a preset or typed colour, or a picture loaded from disk. Every pickable square is
 * built by Swatch and recorded in _swatches with its fill. Clicking a square, the random button,
 * the hex box or the image dialog all end in Choose. Choose stores Fill, shows the blur row only
 * for fills that can blur, moves the highlight ring and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Wheel.UI;

namespace Wheel.Tools.Editors;

/// <summary>
/// Picks what's behind text: a wallpaper, a built-in gradient, a colour,
/// or a picture off the disk (JPG, PNG, WebP, heic…), with a blur slider for
/// the image kind.
/// </summary>
public partial class BackgroundPicker : UserControl
{
    /// <summary>Fired when the chosen fill or the blur changes.</summary>
    public event System.Action? Changed;

    /// <summary>
    /// Starts on the first wallpaper of the first category; Reset rebuilds this same choice.
    /// </summary>
    public BackgroundFill Fill { get; private set; } = BackgroundFill.Of(new Wallpaper(Wallpapers.Categories[0], 0));

    /// <summary>0 to 1, and only used for an image fill.</summary>
    public double Blur => Fill.CanBlur ? BlurSlider.Value : 0;

    /// <summary>
    /// Each entry is a two-colour gradient fill; its swatch preview is drawn by
    /// ImageTools.FillBrush at 320 by 200.
    /// </summary>
    private static readonly BackgroundFill[] Gradients =
    [
        new(Color.FromRgb(0x5A, 0xB4, 0xFF), Color.FromRgb(0x1E, 0x6F, 0xF0)),
        new(Color.FromRgb(0x8E, 0x7D, 0xFA), Color.FromRgb(0xF0, 0x6E, 0xAA)),
        new(Color.FromRgb(0xFF, 0x9A, 0x5A), Color.FromRgb(0xFF, 0x5E, 0x7E)),
        new(Color.FromRgb(0x4F, 0xAC, 0xFE), Color.FromRgb(0x00, 0xD2, 0xC6)),
        new(Color.FromRgb(0x43, 0xE9, 0x7B), Color.FromRgb(0x38, 0xB2, 0xAC)),
        new(Color.FromRgb(0xFA, 0xD9, 0x61), Color.FromRgb(0xF7, 0x6B, 0x1C)),
        new(Color.FromRgb(0x2B, 0x32, 0x4F), Color.FromRgb(0x6A, 0x3D, 0x8F)),
        new(Color.FromRgb(0xE0, 0xE7, 0xF5), Color.FromRgb(0xF6, 0xE7, 0xF2)),
        new(Color.FromRgb(0x0F, 0x20, 0x27), Color.FromRgb(0x2C, 0x53, 0x64)),
        new(Color.FromRgb(0xFF, 0xD3, 0xA5), Color.FromRgb(0xFD, 0x65, 0x85)),
        new(Color.FromRgb(0xC2, 0xE9, 0xFB), Color.FromRgb(0xA1, 0xC4, 0xFD)),
        new(Color.FromRgb(0x13, 0x54, 0x7A), Color.FromRgb(0x80, 0xD0, 0xC7)),
    ];

    /// <summary>
    /// Twelve preset colours, each turned into a solid fill swatch in the colour grid.
    /// </summary>
    private static readonly Color[] Colours =
    [
        Colors.White, Color.FromRgb(0xF1, 0xF1, 0xF4), Color.FromRgb(0xD9, 0xDE, 0xE8), Color.FromRgb(0x1C, 0x1C, 0x22),
        Colors.Black, Color.FromRgb(0x1E, 0x6F, 0xF0), Color.FromRgb(0x5B, 0x47, 0xE0), Color.FromRgb(0x1F, 0xB5, 0x8F),
        Color.FromRgb(0xF5, 0xC5, 0x42), Color.FromRgb(0xF2, 0x6B, 0x5B), Color.FromRgb(0xE8, 0x5D, 0x9A), Color.FromRgb(0x2D, 0x3A, 0x4F),
    ];

    /// Each swatch, with the fill it picks, as it is laid out.
    private readonly List<(Border Swatch, BackgroundFill Fill)> _swatches = new();
    /// <summary>
    /// The wallpaper category on show; ShowWallpapers and the wallpaper tooltips read it.
    /// </summary>
    private string _category = Wallpapers.Categories[0];
    private readonly Random _random = new();

    /// <summary>
    /// InitializeComponent must run first, because everything below uses the named elements from
    /// the XAML.
    /// </summary>
    public BackgroundPicker()
    {
        InitializeComponent();

        // A tab per kind: mixing your own image behind your text is the
        // everyday case, so it reads as a choice of its own.
        (string Name, FrameworkElement Pane)[] kinds =
        [
            ("Wallpaper", WallpaperPane),
            ("Gradient", GradientPane),
            ("Color", ColorPane),
            ("Image", ImagePane),
        ];
        // IsChecked is set in the initializer before the Checked handler is attached, so building
        // the tabs never calls ShowPane; which pane shows first is left to the XAML.
        foreach (var (name, pane) in kinds)
        {
            RadioButton tab = new()
            {
                Content = name,
                GroupName = "BackgroundKind",
                Style = (Style)FindResource("Segment"),
                IsChecked = name == "Wallpaper",
            };
            tab.Checked += (_, _) => ShowPane(pane);
            Kinds.Children.Add(tab);
        }

        foreach (string category in Wallpapers.Categories)
        {
            // This chip also gets IsChecked before its handler is attached, which is why
            // ShowWallpapers is called by hand at the end.
            RadioButton chip = new()
            {
                Content = category,
                GroupName = "WallpaperCategory",
                Style = (Style)FindResource("Segment"),
                IsChecked = category == _category,
            };
            chip.Checked += (_, _) => { _category = category; ShowWallpapers(); };
            Categories.Children.Add(chip);
        }

        foreach (BackgroundFill gradient in Gradients)
            GradientPane.Children.Add(Swatch(gradient,
                ImageTools.FillBrush(gradient, 320, 200), 40, 40, 20));

        foreach (Color colour in Colours)
            ColorGrid.Children.Add(Swatch(BackgroundFill.Solid(colour),
                new SolidColorBrush(colour), 40, 40, 20));

        // The label is set once here so it matches the slider before the first drag.
        BlurSlider.ValueChanged += (_, _) => { UpdateBlurText(); Changed?.Invoke(); };
        UpdateBlurText();

        ShowWallpapers();
    }

    /// <summary>
    /// Collapses every pane except the one passed in, so exactly one kind shows at a time.
    /// </summary>
    private void ShowPane(FrameworkElement pane)
    {
        foreach (FrameworkElement candidate in new FrameworkElement[] { WallpaperPane, GradientPane, ColorPane, ImagePane })
            candidate.Visibility = ReferenceEquals(candidate, pane) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Fills the grid with the wallpapers of the chosen category.</summary>
    private void ShowWallpapers()
    {
        // Wallpaper swatches are dropped from _swatches before the grid is cleared. Otherwise
        // Highlight would keep painting swatches that are no longer on screen. Gradient and colour
        // swatches stay for the control's whole life.
        _swatches.RemoveAll(s => WallpaperGrid.Children.Contains(s.Swatch));
        WallpaperGrid.Children.Clear();

        foreach (Wallpaper photo in Wallpapers.In(_category))
        {
            BackgroundFill fill = BackgroundFill.Of(photo);
            ImageBrush preview = new(Wallpapers.Render(photo, 132, 84))
            {
                Stretch = Stretch.UniformToFill,
            };
            WallpaperGrid.Children.Add(Swatch(fill, preview, 66, 42, 8));
        }

        // Rings the current fill if it is one of the wallpapers just loaded.
        Highlight();
    }

    /// <summary>A square to pick, behind a ring that shows which one is picked.</summary>
    private Border Swatch(BackgroundFill fill, Brush brush, double width, double height, double radius)
    {
        // The outer ring is 8 larger than the preview (2 padding plus 2 border on each side), and
        // its radius is 4 larger so the ring follows the inner corner. A 40 by 40 preview gives a
        // 48 by 48 swatch. Only wallpapers get a tooltip: the category and a 1-based number, so
        // index 0 shows as the category followed by 1.
        Border swatch = new()
        {
            Width = width + 8,
            Height = height + 8,
            CornerRadius = new CornerRadius(radius + 4),
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(2),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Child = new Border
            {
                CornerRadius = new CornerRadius(radius),
                Background = brush,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0, 0, 0)),
                BorderThickness = new Thickness(1),
            },
            ToolTip = fill.WallpaperId is null
                ? null
                : $"{_category} {Wallpapers.FromId(fill.WallpaperId).Index + 1}",
        };
        swatch.MouseLeftButtonUp += (_, _) => Choose(fill);
        _swatches.Add((swatch, fill));
        return swatch;
    }

    private void Choose(BackgroundFill fill)
    {
        Fill = fill;
        // Only fills that can blur show the slider; Blur also reports 0 for any other fill.
        BlurRow.Visibility = fill.CanBlur ? Visibility.Visible : Visibility.Collapsed;
        Highlight();
        Changed?.Invoke();
    }

    private void Highlight()
    {
        // A new accent brush is made on each call; each swatch whose fill equals Fill gets the
        // ring, and every other one is cleared.
        SolidColorBrush accent = new(Palette.AccentLight);
        foreach ((Border swatch, BackgroundFill fill) in _swatches)
            swatch.BorderBrush = fill == Fill ? accent : Brushes.Transparent;
    }

    private void OnRandom(object? _, RoutedEventArgs e)
    {
        // The current wallpaper is left out, so the random pick is always a different one.
        List<Wallpaper> wallpapers = Wallpapers.All.Where(w => w.Id != Fill.WallpaperId).ToList();
        Wallpaper pick = wallpapers[_random.Next(wallpapers.Count)];
        // Checking the matching chip fires its handler, which sets _category and reloads the grid.
        // That has to happen before Choose, so the picked swatch exists when Highlight runs.
        foreach (RadioButton chip in Categories.Children)
            if ((string)chip.Content == pick.Category) chip.IsChecked = true;
        Choose(BackgroundFill.Of(pick));
    }

    private void OnCustomColour(object? _, RoutedEventArgs e)
    {
        try
        {
            string hex = HexBox.Text.Trim();
            // The leading # is optional, so "1E6FF0" becomes "#1E6FF0"; only a FormatException
            // from the converter is answered with a message.
            Color colour = (Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex);
            Choose(BackgroundFill.Solid(colour));
        }
        catch (FormatException)
        {
            MessageBox.Show(Window.GetWindow(this), "Type a colour like #1E6FF0.", "Background");
        }
    }

    private void OnPickImage(object? _, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Choose a background picture",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.heic",
        };
        // ShowDialog returns a nullable bool, and anything other than true counts as a cancel.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Load it now, so a file that isn't a picture is caught here and
            // the rest of the app never sees a bitmap it can't draw.
            BackgroundFill fill = new(Colors.White, Colors.White, dialog.FileName, null);
            // The brush is built only to prove the file loads and is then thrown away; any
            // exception goes to the message below.
            ImageTools.FillBrush(fill, 320, 200);
            ImageName.Text = System.IO.Path.GetFileName(dialog.FileName);
            Choose(fill);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "That picture can't be used: " + ex.Message, "Background");
        }
    }

    /// <summary>
    /// The slider runs from 0 to 1, so a value of 0.35 shows as "35%".
    /// </summary>
    private void UpdateBlurText() =>
        BlurText.Text = $"{BlurSlider.Value * 100:0}%";

    /// <summary>Put everything back to its first choice.</summary>
    public void Reset()
    {
        // Zeroing the slider raises Changed through its ValueChanged handler. Checking the first
        // tab and the first chip restores the first pane and category; their handlers run only if
        // those were not already checked. Choose then sets the starting fill.
        BlurSlider.Value = 0;
        ((RadioButton)Kinds.Children[0]).IsChecked = true;
        ((RadioButton)Categories.Children[0]).IsChecked = true;
        Choose(BackgroundFill.Of(new Wallpaper(Wallpapers.Categories[0], 0)));
    }
}
