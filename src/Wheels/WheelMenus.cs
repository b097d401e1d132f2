using System.IO;
using System.Windows;
using Wheel.Actions;
using Wheel.Conversion;
using Wheel.Core;
using Wheel.Tools;
using Wheel.Tools.Editors;
using Wheel.UI;

namespace Wheel.Wheels;

public sealed class WheelMenus(Func<AppSettings> settings, Func<Palette> palette)
{
    /// <summary>
    /// Which orbit a kind shows on. Conversion and tools are counted against
    /// the free trial; any other kind gets the file actions.
    /// </summary>
    public WheelMenu For(WheelKind kind, IReadOnlyList<string> files) => kind switch
    {
        WheelKind.Convert => CountedAgainstTrial(ConvertMenu(files), files),
        WheelKind.Tools => CountedAgainstTrial(ToolsMenu(files), files),
        _ => ActionsMenu(files),
    };

    /// <summary>
    /// Every action is a way to make a file, so the opened files count
    /// against the free trial as it happens rather than as each result
    /// lands.
    ///
    /// What's counted is how many were started, not how many came out: a
    /// batch that converts all ten of its images costs ten, and a batch
    /// that fails on three still cost ten, because the work was asked for
    /// and it's the opening that's rationed.
    ///
    /// Each action is wrapped once here rather than in every menu, so the
    /// count can't be forgotten on whichever new tool is added next.
    /// </summary>
    WheelMenu CountedAgainstTrial(WheelMenu menu, IReadOnlyList<string> files) => menu with
    {
        Items = [.. menu.Items.Select(item => item with
        {
            Run = () =>
            {
                // The whole dropped batch is charged up front, before the wrapped action runs. If
                // the allowance refuses it, nothing runs at all. A collage, join or merge is
                // charged per input file, not per output.
                if (Account.TryUse(files.Count)) item.Run();
                else ShowUpgrade();
            },
        })],
    };

    void ShowUpgrade()
    {
        var title = $"You've used your {25} free files";
        var detail = "Get Braremex Pro for unlimited files. Already bought it? Sign in with the same account.";
        var toast = ToastWindow.Show(palette(), title, detail, busy: false);
        toast.AddAction("Get Pro", () => Account.OpenPricing());
        // Sign-in is offered only when signed out; the account prompt is fire-and-forget.
        if (!Account.SignedIn) toast.AddAction("Sign in", () => _ = Account.SignInAsync());
        // The toast stays for 12 seconds so there is time to pick an action.
        toast.Complete(title, detail, null, 12);
    }

    /// <summary>
    /// For the desktop shortcuts. Landing on a kind that can't handle the
    /// files shows the first kind that can, with a note saying why, rather
    /// than an orbit of dead ends.
    /// </summary>
    public (WheelKind kind, WheelMenu menu) Resolve(WheelKind requested, IReadOnlyList<string> files)
    {
        var menu = For(requested, files);
        // A requested orbit with at least one item is shown as asked, with no note.
        if (menu.Items.Count > 0) return (requested, menu);

        // Asked for an orbit with nothing to say, so take the first one that
        // has something - the one they'd probably have wanted next.
        foreach (var fallback in Enum.GetValues<WheelKind>().Where(k => k != requested))
        {
            // Building a candidate menu costs nothing against the trial, because counting happens
            // only when an item is run, not when the menu is made.
            var candidate = For(fallback, files);
            if (candidate.Items.Count > 0)
                return (fallback, candidate with { Note = ShortReason(requested, files) });
        }

        // Nothing on any orbit, so the requested one explains itself.
        return (requested, menu);
    }

    /// <summary>Short enough for the note line under the buttons.</summary>
    static string ShortReason(WheelKind requested, IReadOnlyList<string> files)
    {
        // Folders map to "folders", and a file without an extension maps to an empty kind. For
        // example, a.png and b.png give "PNG", while a.png and b.jpg give "these files".
        var kinds = files.Select(f => Directory.Exists(f) ? "folders"
            : Path.GetExtension(f).TrimStart('.').ToUpperInvariant()).Distinct().ToList();
        // This falls back to generic wording when the kinds are mixed or the single kind is empty.
        var what = kinds.Count == 1 && kinds[0].Length > 0 ? kinds[0] : "these files";
        return $"No {WheelKinds.Describe(requested)} for {what} yet";
    }

    string? Output => settings().ResolvedOutputFolder;

    /// <summary>
    /// Everything that changes what a file looks like. These write a new file
    /// rather than touching the original, which is why none of them ask
    /// whether to keep the source.
    /// </summary>
    WheelMenu ToolsMenu(IReadOnlyList<string> files)
    {
        var many = files.Count > 1;

        if (files.All(ImageFormats.IsImage))
        {
            var items = new List<WheelItem>
            {
                new("COMPRESS", "\uE73F", "Make a smaller copy", () => Editor.Present(new CompressImageWindow(files, s =>
                    RunPerFile("Compressing", files, f => Sta.Run(() => ImageTools.Compress(f, s, Output)))))),
                new("CROP", "\uE7A8", many ? "Crop all to the same area" : "Choose the area to keep",
                    () => Editor.Present(new CropWindow(files, r =>
                    RunPerFile("Cropping", files, f => Sta.Run(() => ImageTools.Crop(f, r, Output)))))),
                new("ADD BG", "\uE8B9", "Place on a wallpaper, gradient or colour", () => Editor.Present(new BackgroundWindow(files, s =>
                    RunPerFile("Adding background", files, f => Sta.Run(() => ImageTools.AddBackground(f, s, Output)))))),
            };
            if (many)
                items.Add(new("COLLAGE", "\uE80A", $"Arrange {files.Count} pictures into one", () => Editor.Present(new CollageWindow(files,
                    (ordered, s) => RunSingle("Making collage", ordered,
                        (_, _) => Sta.Run(() => ImageTools.Collage(ordered, s, Output)))))));
            // A lambda rather than the method group, so ImageTools, which holds WPF pictures, is
            // loaded only once a picture is dropped, not whenever this menu is built.
            if (files.All(f => ImageTools.CanRemoveInfo(f)))
                items.Add(new("REMOVE INFO", "\uE8EC", "Strip camera, location and date details",
                    () => RunPerFile("Removing hidden info", files, f => Sta.Run(() => ImageTools.RemoveInfo(f, Output)))));
            return new WheelMenu(items);
        }

        // A media batch is only worth starting if ffmpeg is there to run it,
        // and finding out after naming a speed and waiting on a queue of ten
        // is the latest anyone should learn it.
        var video = files.All(MediaFormats.IsVideo);
        var audio = files.All(MediaFormats.IsAudio);
        // This check comes before both the video and the audio branch, so a missing ffmpeg shows
        // as an empty menu with a note. Resolve can then fall back to another orbit.
        if ((video || audio) && !FFmpeg.IsAvailable)
            return new WheelMenu([], "Video tools are missing (FFmpeg). Reinstall Braremex.");

        if (video)
        {
            var items = new List<WheelItem>();
            // Trim is offered only for one file, because its window takes files[0] alone.
            if (!many)
                items.Add(new("TRIM", "\uE8C6", "Keep just one part", () => Editor.Present(new TrimWindow(files[0], video,
                    (start, end) => RunPerFile("Trimming", files, (f, p, c) => MediaTools.TrimAsync(f, start, end, Output, p, c), cancellable: true)))));
            items.Add(new("COMPRESS", "\uE73F", many ? $"Make {files.Count} smaller MP4 copies" : "Make a smaller MP4 copy", () => Editor.Present(new CompressVideoWindow(files,
                s => RunPerFile("Compressing", files, (f, p, c) => MediaTools.CompressVideoAsync(f, s, Output, p, c), cancellable: true)))));
            items.Add(new("SPEED", "\uEC4A", many ? $"Make {files.Count} videos play faster" : "Make it play faster", () => Editor.Present(new SpeedWindow(files,
                (speed, sound) => RunPerFile("Speeding up", files, (f, p, c) => MediaTools.SpeedUpAsync(f, speed, sound, Output, p, c), cancellable: true)))));
            // The background preview frame is taken from the first file only, even for a batch.
            items.Add(new("ADD BG", "\uE8B9", many ? "Put the recordings on a background" : "Put the recording on a background", () => Editor.Present(new BackgroundWindow(files,
                s => RunPerFile("Adding background", files, (f, p, c) => MediaTools.AddBackgroundAsync(f, s, Output, p, c), cancellable: true),
                () => MediaTools.FrameAtAsync(files[0], 0, 1100, CancellationToken.None)))));
            // Join appears only when there are at least two clips. The order comes back from the
            // window, not from the drop order.
            if (many)
                items.Add(new("JOIN", "\uE762", $"Join {files.Count} clips into one MP4", () => Editor.Present(new OrderWindow("Join videos",
                    "Clips play in this order. Each is fitted into the first clip's size.", "Join", files,
                    ordered => RunSingle("Joining videos", ordered, (p, c) => MediaTools.JoinAsync(ordered, Output, p, c), cancellable: true)))));
            return new WheelMenu(items);
        }
        if (audio)
        {
            var items = new List<WheelItem>();
            if (!many)
                items.Add(new("TRIM", "\uE8C6", "Keep just one part", () => Editor.Present(new TrimWindow(files[0], video: false,
                    (start, end) => RunPerFile("Trimming", files, (f, p, c) => MediaTools.TrimAsync(f, start, end, Output, p, c), cancellable: true)))));
            items.Add(new("NORMALIZE", "\uE767", "Even out the volume",
                () => RunPerFile("Normalizing volume", files, (f, p, c) => MediaTools.NormalizeAsync(f, Output, p, c), cancellable: true)));
            return new WheelMenu(items);
        }

        if (files.All(PdfTools.IsPdf))
        {
            var items = new List<WheelItem>();
            // Merge only makes sense with two or more PDFs. The single-file menu starts at
            // Compress.
            if (many)
                items.Add(new("MERGE", "\uE8A5", $"Combine {files.Count} PDFs into one", () => Editor.Present(new OrderWindow(
                    "Merge PDFs", "Pages are added in this order.", "Merge", files,
                    ordered => RunSingle("Merging PDFs", ordered, (p, _) =>
                        Sta.Run(() => PdfTools.Merge(ordered, Output, null)))))));
            items.Add(new("COMPRESS", "\uE73F", many ? $"Make {files.Count} smaller PDF copies" : "Make a smaller copy (text stays sharp)",
                () => RunPerFile("Compressing PDF", files, f => Task.Run(() => PdfCompress.Compress(f, Output)))));
            items.Add(new("LOCK", "\uE72E", "Save a copy that needs a password to open", () => Editor.Present(new PasswordWindow(
                locking: true, files, pw => RunPerFile("Adding a password", files, f => Task.Run(() => PdfPasswords.AddPassword(f, pw, Output)))))));
            items.Add(new("UNLOCK", "\uE785", "Save a copy without the password (you need to know it)", () => Editor.Present(new PasswordWindow(
                locking: false, files, pw => RunPerFile("Removing the password", files, f => Task.Run(() => PdfPasswords.RemovePassword(f, pw, Output)))))));
            return new WheelMenu(items);
        }

        // Reached only when nothing above matched. An all-folder drop gets its own note rather
        // than the per-extension message.
        if (files.All(Directory.Exists))
            return new WheelMenu([], "Tools work on files, not folders.");
        return new WheelMenu([], files.Count == 1
            ? "No tools for " + Path.GetExtension(files[0]).TrimStart('.').ToUpperInvariant() + " files yet"
            : "Drag one kind of file at a time: images, videos, audio or PDFs.");
    }

    /// <summary>Runs a single-file operation over whatever was dropped, toasting as it goes.</summary>
    void RunPerFile(string title, IReadOnlyList<string> files, Func<string, Task<string>> work)
        => RunPerFile(title, files, (f, _, _) => work(f));

    /// <summary>
    /// This is async void, so the caller isn't held up and can't observe the outcome. Every result,
    /// failure and cancellation has to end on the toast from inside this method.
    /// </summary>
    async void RunPerFile(string title, IReadOnlyList<string> files,
        Func<string, Action<double>, CancellationToken, Task<string>> work, bool cancellable = false)
    {
        var toast = ToastWindow.Show(palette(), title, Describe(files), busy: true);
        // The source is disposed when this async void method finishes, after the last await.
        // Cancel stays valid for as long as the toast can call it during the run.
        using var cancel = new CancellationTokenSource();
        if (cancellable) toast.AllowCancel(cancel.Cancel);
        var outputs = new List<string>();
        var failures = new List<string>();
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // This is a per-iteration copy. The progress callback runs later on the UI thread,
                // and capturing the shared loop variable would report against whatever file the
                // loop had reached by then.
                int index = i;
                // Progress is the batch fraction (index + f) / count. For example, file 2 of 4 at
                // half way gives (1 + 0.5) / 4 = 0.375, shown as "38% · 2 of 4". A single file
                // gets no suffix.
                var suffix = files.Count == 1 ? "" : $" · {i + 1} of {files.Count}";
                // Fraction of the whole batch, with where it was up to inside
                // the current file carried through. A video is the long one, so
                // this is what keeps the bar moving there as well as for a batch
                // of stills where each file finishes almost at once.
                IProgress<double> step = new Progress<double>(f => toast.SetProgress(
                    (index + f) / files.Count,
                    $"{(index + f) * 100 / files.Count:0}%{suffix}"));
                // The bar is visible before the first step reports, so start it
                // at zero rather than at whatever the last file left it on.
                step.Report(0);
                // The filter lets cancellation escape the loop to the outer catch, so one cancel
                // stops every remaining file. Any other exception is recorded against that file
                // and the loop moves on to the next.
                try { outputs.Add(await work(files[i], step.Report, cancel.Token)); }
                catch (Exception e) when (!(e is OperationCanceledException))
                { failures.Add(Path.GetFileName(files[i]) + ": " + e.Message); }
            }
            ShowResult(toast, title, new(outputs, failures));
        }
        catch (OperationCanceledException)
        {
            // Files that finished before the cancel stay saved. The count and the first output are
            // reported so they can still be found.
            toast.Complete("Cancelled", outputs.Count == 0
                ? "Nothing was saved" : $"Saved {outputs.Count} before cancelling", outputs.FirstOrDefault(), 4);
        }
    }

    async void RunSingle(string title, IReadOnlyList<string> files, Func<Action<double>, CancellationToken, Task<string>> work, bool cancellable = false)
    {
        var toast = ToastWindow.Show(palette(), title, Describe(files), busy: true);
        using var cancel = new CancellationTokenSource();
        if (cancellable) toast.AllowCancel(cancel.Cancel);
        try
        {
            IProgress<double> progress = new Progress<double>(f => toast.SetProgress(f, $"{f * 100:0}%"));
            var output = await work(progress.Report, cancel.Token);
            ShowResult(toast, title, new(new[] { output }, Array.Empty<string>()));
        }
        catch (OperationCanceledException) { toast.Complete("Cancelled", "Nothing was saved", null, 3); }
        catch (Exception e)
        {
            Log.Write($"{title} failed: {e}");
            toast.Fail(title + " failed", e.Message);
        }
    }

    /// <summary>
    /// What can be converted, judged by the files' own formats.
    /// </summary>
    WheelMenu ConvertMenu(IReadOnlyList<string> files)
    {
        // A folder is a place, not something to convert, so it needs its own note rather
        // than the generic "drag one kind at a time" from falling through.
        if (files.All(Directory.Exists))
            return new WheelMenu([], "Folders can't be converted. Try the file actions orbit.");

        if (files.All(ImageFormats.IsImage))
        {
            // This is null when the images are of mixed formats. In that case no target is hidden,
            // because each target is a real change for at least some files.
            var current = SharedFormat(files, ImageFormats.FormatOf);
            var items = new List<WheelItem>();
            items.AddRange(ImageFormats.Targets.Where(t => t.Extension != current)
                .Select(t => new WheelItem(t.Label, null, ImageHint(files, t), () => RunImageConversion(files, t))));
            return new WheelMenu(items);
        }

        var allVideo = files.All(MediaFormats.IsVideo);
        var allAudio = files.All(MediaFormats.IsAudio);
        if (allVideo || allAudio)
        {
            var current = SharedFormat(files, MediaFormats.FormatOf);
            var targets = allVideo ? MediaFormats.VideoTargets : MediaFormats.AudioTargets;
            var items = new List<WheelItem>();
            items.AddRange(targets.Where(t => t.Extension != current)
                .Select(t => new WheelItem(t.Label, null, MediaHint(files, t, fromVideo: allVideo), () => RunMediaConversion(files, t))));
            return new WheelMenu(items);
        }

        // One kind of document only - converting a Word file and a spreadsheet into
        // the same format is far more likely a mistake than intent.
        var kinds = files.Select(DocumentFormats.KindOf).Distinct().ToList();
        // A file that isn't a known document yields a null kind. It either fails the pattern or
        // adds a second distinct kind, so any unrecognised file disables conversion for the batch.
        if (kinds.Count == 1 && kinds[0] is { } kind)
        {
            // The extension is lowercased and dotless, which is the form the document targets are
            // filtered against.
            var current = SharedFormat(files, f => Path.GetExtension(f).TrimStart('.').ToLowerInvariant());
            var items = new List<WheelItem>();
            items.AddRange(DocumentFormats.TargetsFor(kind, current)
                .Select(t => new WheelItem(t.Label, null, DocumentHint(files, t, kind), () => RunDocumentConversion(files, t))));
            return new WheelMenu(items);
        }

        return new WheelMenu([], files.Count == 1
            ? "No conversions for " + Path.GetExtension(files[0]).TrimStart('.').ToUpperInvariant() + " files yet"
            : "Drag one kind of file at a time: images, videos, audio or documents.");
    }

    /// <summary>
    /// Run on a background thread because exports of a large spreadsheet or a deck
    /// with embedded media take long enough to freeze the wheel otherwise.
    /// </summary>
    async void RunDocumentConversion(IReadOnlyList<string> files, DocumentTarget target)
    {
        var toast = ToastWindow.Show(palette(), "Converting to " + target.Label, Describe(files), busy: true);
        using var cancel = new CancellationTokenSource();
        toast.AllowCancel(cancel.Cancel);
        try
        {
            // A single document reports "Working…" instead of a percentage.
            var progress = new Progress<double>(f => toast.SetProgress(f, files.Count == 1 ? "Working…" : $"{f * 100:0}%"));
            // The folder is read here, before Task.Run, so the settings are read on the UI thread
            // rather than on the worker.
            var folder = Output;
            var result = await Task.Run(() => DocumentConverter.Convert(files, target, folder, progress, cancel.Token));
            ShowResult(toast, target.Label, result);
        }
        catch (OperationCanceledException) { toast.Complete("Cancelled", "Nothing more was saved", null, 3); }
        catch (Exception e)
        {
            Log.Write($"Document conversion crashed: {e}");
            toast.Fail("Couldn't convert", e.Message);
        }
    }

    /// <summary>
    /// The result is null unless every file reports the same format; an empty list also gives null.
    /// </summary>
    static string? SharedFormat(IReadOnlyList<string> files, Func<string, string> formatOf)
    {
        var distinct = files.Select(formatOf).Distinct().ToList();
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>A single picture keeps its name with the new extension; a batch produces a folder.</summary>
    static string ImageHint(IReadOnlyList<string> files, ImageTarget target)
    {
        if (files.Count == 1) return "→ " + Path.GetFileNameWithoutExtension(files[0]) + "." + target.Extension;
        // A PDF target merges a batch into one document with a page per image, instead of one file
        // each.
        if (target == ImageFormats.Pdf) return $"→ one PDF, {files.Count} pages";
        return $"→ {files.Count} {target.Label} files";
    }

    static string DocumentHint(IReadOnlyList<string> files, DocumentTarget target, DocumentKind kind)
    {
        // Page targets always produce a folder, even for one file, so this is checked before the
        // file count.
        if (target.Pages)
            return "→ a folder of " + target.Label + " " + (kind == DocumentKind.Presentation ? "slides" : "pages");
        if (files.Count != 1) return $"→ {files.Count} {target.Label} files";
        return "→ " + Path.GetFileNameWithoutExtension(files[0]) + "." + target.Extension;
    }

    static string MediaHint(IReadOnlyList<string> files, MediaTarget target, bool fromVideo)
    {
        var what = files.Count == 1
            ? Path.GetFileNameWithoutExtension(files[0]) + "." + target.Extension
            : $"{files.Count} {target.Label} files";
        if (fromVideo && target.SoundOnly) return "→ " + what + " (sound only)";
        // The 30-second cap is only described here; the clip length is not enforced in this
        // method.
        if (target == MediaFormats.Gif) return $"→ {what} (up to 30 s)";
        return "→ " + what;
    }

    // ---------------------------------------------------------------- actions

    WheelMenu ActionsMenu(IReadOnlyList<string> files)
    {
        var what = files.Count == 1 ? "it" : $"{files.Count} items";
        return new WheelMenu([
            new("COPY", "\uE8C8", "Copy " + what + " to paste in Explorer", () => Copy(files)),
            new("MOVE", "\uE8DE", "Choose a folder to move to", () => Move(files)),
            new("COPY PATH", "\uE71B", files.Count == 1 ? "Copy the full path" : "Copy paths, one per line", () => CopyPath(files)),
            new("TERMINAL", "\uE756", "Open the folder in a terminal", () => Terminal(files)),
            new("FLOAT", "\uE718", "Keep on a floating shelf", () => FloatShelfWindow.Add(files, palette())),
            new("SHARE", "\uE72D", "Nearby Sharing, email and apps", () => Share(files)),
        ]);
    }

    async void RunImageConversion(IReadOnlyList<string> files, ImageTarget target)
    {
        var toast = ToastWindow.Show(palette(), "Converting to " + target.Label, Describe(files), busy: true);
        try
        {
            // This is created on the UI thread, so each report is posted back there for the toast.
            // When there is a single file the count is replaced with "Almost done".
            var progress = new Progress<(int done, int total)>(p =>
            {
                toast.SetProgress((double)p.done / p.total,
                    p.total == 1 ? "Almost done" : $"{p.done} of {p.total}");
            });

            // Read here, on the UI thread, rather than on the worker below.
            var outputFolder = settings().ResolvedOutputFolder;

            // Encoders must run on an STA thread, so this never blocks the wheel's UI thread.
            var result = await Sta.Run(() => ImageConverter.Convert(files, target, outputFolder, progress));
            ShowResult(toast, target.Label, result);
        }
        catch (Exception e)
        {
            Log.Write($"Conversion crashed: {e}");
            toast.Fail("Couldn't convert", e.Message);
        }
    }

    async void RunMediaConversion(IReadOnlyList<string> files, MediaTarget target)
    {
        var toast = ToastWindow.Show(palette(), "Converting to " + target.Label, Describe(files), busy: true);

        // This is checked again here because the convert menu, unlike the tools menu, doesn't hide
        // media targets when ffmpeg is missing.
        if (!FFmpeg.IsAvailable)
        {
            toast.Fail("Video tools are missing", "FFmpeg wasn't found next to Braremex. Run scripts\\get-ffmpeg.ps1, then rebuild.");
            return;
        }

        using var cancel = new CancellationTokenSource();
        toast.AllowCancel(cancel.Cancel);
        try
        {
            var suffix = files.Count == 1 ? "" : $" · {files.Count} files";
            var progress = new Progress<double>(f => toast.SetProgress(f, $"{f * 100:0}%{suffix}"));
            // The output folder is read before the await, on the UI thread.
            var result = await MediaConverter.ConvertAsync(files, target, settings().ResolvedOutputFolder, progress, cancel.Token);
            ShowResult(toast, target.Label, result);
        }
        catch (OperationCanceledException) { toast.Complete("Cancelled", "Nothing was saved", null, 3); }
        catch (Exception e)
        {
            Log.Write($"Conversion crashed: {e}");
            toast.Fail("Couldn't convert", e.Message);
        }
    }

    static string Describe(IReadOnlyList<string> files)
        => files.Count == 1 ? Path.GetFileName(files[0]) : $"{files.Count} files";

    static void ShowResult(ToastWindow toast, string label, ConversionResult result)
    {
        foreach (var failure in result.Failures)
            Log.Write($"Conversion to {label} failed: {failure}");

        // With no outputs the run counts as failed even without a failure message, so Outputs[0]
        // below is always present.
        if (result.Outputs.Count == 0)
        {
            toast.Fail("Couldn't convert", result.Failures.FirstOrDefault() ?? "Something went wrong");
            return;
        }

        var lines = new List<string>
        {
            result.Outputs.Count == 1
                ? "Saved " + Path.GetFileName(result.Outputs[0])
                : $"Saved {result.Outputs.Count} files",
        };
        if (result.Notes is { Count: > 0 })
            lines.AddRange(result.Notes.Distinct());
        // Only the first failure is spelled out. The others are counted, and each one is logged
        // above.
        if (result.Failures.Count > 0) lines.Add($"Skipped {result.Failures.Count}: {result.Failures[0]}");

        // The first output is what the toast opens or reveals, even when there were several.
        toast.Complete("Done", string.Join(" · ", lines), result.Outputs[0], seconds: 6);
    }

    async void Copy(IReadOnlyList<string> files) => await Guard("copy", async () =>
    {
        await FileActions.CopyToClipboard(files);
        ToastWindow.Notify(palette(), files.Count == 1 ? "Copied" : $"Copied {files.Count} items",
            "Paste with Ctrl+V in any folder");
    });

    async void CopyPath(IReadOnlyList<string> files) => await Guard("copy the path", async () =>
    {
        await FileActions.CopyPaths(files);
        ToastWindow.Notify(palette(), files.Count == 1 ? "Path copied" : $"{files.Count} paths copied", "");
    });

    async void Move(IReadOnlyList<string> files) => await Guard("move", async () =>
    {
        var target = await FileActions.MoveTo(files);
        if (target is not null) ToastWindow.Notify(palette(), "Moved", "To " + target);
    });

    async void Terminal(IReadOnlyList<string> files) => await Guard("open a terminal", () =>
    {
        // The terminal opens for the first item only, whatever the number of files dropped.
        FileActions.OpenTerminal(files[0]);
        return Task.CompletedTask;
    });

    async void Share(IReadOnlyList<string> files) => await Guard("share", () =>
    {
        ShareHelper.Share(files);
        return Task.CompletedTask;
    });

    /// <summary>
    /// The file actions run from async void handlers. Catching here turns any exception into a log
    /// line and an error toast instead of letting it reach the dispatcher.
    /// </summary>
    async Task Guard(string what, Func<Task> action)
    {
        try { await action(); }
        catch (Exception e)
        {
            Log.Write($"Couldn't {what}: {e}");
            ToastWindow.Notify(palette(), "Couldn't " + what, e.Message, error: true);
        }
    }
}
