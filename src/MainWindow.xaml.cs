/*
 * Runs a single-window setup flow. The install button downloads a 7z package into the chosen
 * folder, unpacks it with a bundled 7z.exe and deletes the package. It then optionally unpacks and
 * silently runs a DirectX setup taken from the extracted files, and picks a file for the launch
 * button. _isBusy guards against a second run and triggers the close prompt while the flow runs.
 * _installCompleted turns the install button into a link to the registration page. Progress and
 * log text from download reads and 7z output events go through UpdateProgress and AppendLog, which
 * hand the work to the UI thread with Dispatcher.Invoke.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace PribeRo.Installer;

public partial class MainWindow : Window
{
    private const string PayloadUrl = "https://game-portal.example/downloads/PribeRo-Global.7z";
    private const string ArchiveFileName = "PribeRo-Global.7z";
    private const string RegisterUrl = "https://game-portal.example/register";
    private const string ItemShopUrl = "https://game-portal.example/itemshop";

    /// <summary>
    /// Captures a 1–3 digit number directly followed by '%'; the lookbehind rejects a preceding
    /// digit, so "1234%" does not yield "234". For a 7z progress line like " 42% 13 - file", group
    /// 1 is "42".
    /// </summary>
    private static readonly Regex PercentRegex = new Regex(@"(?<!\d)(\d{1,3})%", RegexOptions.Compiled);

    /// <summary>
    /// True from the start of an install until its finally block runs; it makes extra install
    /// clicks no-ops and makes closing ask for confirmation.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set only after every install step succeeds; from then on the install button opens the
    /// registration page instead of installing again.
    /// </summary>
    private bool _installCompleted;
    /// <summary>
    /// Cleared at the start of each install, so a failed run leaves the launch button without a
    /// target.
    /// </summary>
    private string? _launchPath;

    public MainWindow()
    {
        InitializeComponent();

        InstallPathTextBox.Text = @"C:\PribeRo";
        LogoOverlay.Source = LoadBitmap(@"Assets\war0nline_transparent_bg_logo.png");

        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartLoopingVideo(TopVideo, @"Assets\IMG_3662.MP4");
        StartLoopingVideo(BottomVideo, @"Assets\IMG_3663.MP4");
        AppendLog("PribeRo custom bootstrap installer is ready.");
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isBusy)
        {
            var result = MessageBox.Show(
                "Installation is still running. Close the installer anyway?",
                "PribeRo Setup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        StopVideo(TopVideo);
        StopVideo(BottomVideo);
    }

    /// <summary>
    /// Resolves against the application base directory rather than the working directory, so assets
    /// are found wherever the installer is started from.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadBitmap(string relativePath)
    {
        var fullPath = Path.Combine(AppContext.BaseDirectory, relativePath);
        return new System.Windows.Media.Imaging.BitmapImage(new Uri(fullPath, UriKind.Absolute));
    }

    private static string GetBundledFilePath(string relativePath)
    {
        return Path.Combine(AppContext.BaseDirectory, relativePath);
    }

    /// <summary>
    /// A missing video file is logged and the element is left without a source instead of throwing,
    /// so setup continues without it.
    /// </summary>
    private void StartLoopingVideo(System.Windows.Controls.MediaElement mediaElement, string relativePath)
    {
        var fullPath = GetBundledFilePath(relativePath);
        if (!File.Exists(fullPath))
        {
            AppendLog($"Video asset missing: {fullPath}");
            return;
        }

        mediaElement.Source = new Uri(fullPath, UriKind.Absolute);
        mediaElement.Position = TimeSpan.Zero;
        mediaElement.Play();
    }

    private static void StopVideo(System.Windows.Controls.MediaElement mediaElement)
    {
        mediaElement.Stop();
        mediaElement.Close();
    }

    /// <summary>
    /// Looping works by rewinding to zero and replaying when playback ends; the bottom handler does
    /// the same for its own element.
    /// </summary>
    private void TopVideo_OnMediaEnded(object sender, RoutedEventArgs e)
    {
        TopVideo.Position = TimeSpan.Zero;
        TopVideo.Play();
    }

    private void BottomVideo_OnMediaEnded(object sender, RoutedEventArgs e)
    {
        BottomVideo.Position = TimeSpan.Zero;
        BottomVideo.Play();
    }

    private void Video_OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        AppendLog($"Video playback failed: {e.ErrorException.Message}");
    }

    private void BrowseButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the typed folder only when that folder exists, otherwise at the
        // drive root.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose PribeRo install folder",
            InitialDirectory = Directory.Exists(InstallPathTextBox.Text) ? InstallPathTextBox.Text : @"C:\"
        };

        if (dialog.ShowDialog() == true)
        {
            InstallPathTextBox.Text = dialog.FolderName;
        }
    }

    private async void InstallButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The completed check comes first, so after a successful install the button acts as
        // "Register" from then on.
        if (_installCompleted)
        {
            OpenExternalUrl(RegisterUrl);
            return;
        }

        if (_isBusy)
        {
            return;
        }

        var installPath = InstallPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(installPath))
        {
            MessageBox.Show(
                "Choose an install folder first.",
                "PribeRo Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Busy state and disabled inputs are set before the first await, so the window cannot
        // start a second run while this one is suspended.
        _isBusy = true;
        ToggleInputs(enabled: false);
        LaunchButton.IsEnabled = false;
        _launchPath = null;

        try
        {
            // Does nothing if the folder already exists; an invalid path throws here and is
            // reported by the same catch as any later step.
            Directory.CreateDirectory(installPath);

            await RunInstallAsync(installPath);
        }
        catch (Exception ex)
        {
            // Every step's exception ends here. _installCompleted stays false, so the next click
            // retries the whole flow from the download.
            SetStatus("Installation failed", "The installer hit an error. Check the log for details.", 0);
            AppendLog($"ERROR: {ex}");
            MessageBox.Show(
                ex.Message,
                "PribeRo Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success or failure; the launch button keeps whatever state
            // RunInstallAsync left, which stays disabled after a failure.
            _isBusy = false;
            ToggleInputs(enabled: true);
        }
    }

    private void LaunchButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The file is checked again on disk, since it may have been removed after the install
        // finished.
        if (string.IsNullOrWhiteSpace(_launchPath) || !File.Exists(_launchPath))
        {
            MessageBox.Show(
                "The launcher executable was not found yet.",
                "PribeRo Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Shell execution also lets a non-.exe target such as Updater.atm open through its file
        // association.
        Process.Start(new ProcessStartInfo
        {
            FileName = _launchPath,
            WorkingDirectory = Path.GetDirectoryName(_launchPath),
            UseShellExecute = true
        });
    }

    private void ItemShopButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(ItemShopUrl);
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Steps run strictly in order. The archive is saved inside the install folder and deleted only
    /// after extraction succeeds, because an extraction exception skips the deletion. The DirectX
    /// check comes after extraction because its package is one of the extracted files.
    /// </summary>
    private async Task RunInstallAsync(string installPath)
    {
        var archivePath = Path.Combine(installPath, ArchiveFileName);

        SetStatus("Downloading PribeRo", "Fetching the full client package from game-portal.example.", 0);
        AppendLog($"Downloading payload from {PayloadUrl}");
        await DownloadArchiveAsync(PayloadUrl, archivePath);

        SetStatus("Extracting client files", "Unpacking the PribeRo client into the selected folder.", 0);
        AppendLog($"Extracting archive into {installPath}");
        await ExtractArchiveAsync(archivePath, installPath, phaseLabel: "Client extraction");

        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
            AppendLog("Removed downloaded archive after extraction.");
        }

        if (NeedsLegacyDirectX())
        {
            AppendLog("Legacy DirectX 9 runtime was not detected.");

            var result = MessageBox.Show(
                "This PC appears to be missing the DirectX 9 legacy runtime PribeRo needs.\n\nInstall it now?",
                "PribeRo Setup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                await InstallDirectXAsync(installPath);
            }
            else
            {
                AppendLog("User skipped DirectX runtime installation.");
            }
        }
        else
        {
            AppendLog("Legacy DirectX 9 runtime already detected. Skipping DirectX install.");
        }

        _launchPath = ResolveLaunchPath(installPath);
        _installCompleted = true;

        InstallButton.Content = "Register";
        LaunchButton.IsEnabled = !string.IsNullOrWhiteSpace(_launchPath) && File.Exists(_launchPath);
        ItemShopButton.IsEnabled = true;

        SetStatus("Installation complete", "PribeRo is ready. You can launch it now.", 100);
        AppendLog("PribeRo installation flow completed successfully.");
    }

    private async Task DownloadArchiveAsync(string url, string outputPath)
    {
        // A fresh client per download, with a two-hour timeout.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromHours(2)
        };

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk in
        // 128 KB chunks instead of being buffered in memory.
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;

        await using var contentStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create truncates any archive left by an earlier run.
        await using var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);

        var buffer = new byte[128 * 1024];
        long totalRead = 0;

        while (true)
        {
            var read = await contentStream.ReadAsync(buffer);
            if (read == 0)
            {
                break;
            }

            await fileStream.WriteAsync(buffer.AsMemory(0, read));
            totalRead += read;

            // Without a positive Content-Length the bar stays at 0 and only the running byte count
            // is shown.
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                // Computed in double to avoid integer truncation; 300 MB read of 1200 MB gives 100
                // × 300 / 1200 = 25.
                var pct = (int)(100d * totalRead / totalBytes.Value);
                UpdateProgress(pct, $"Downloaded {FormatBytes(totalRead)} / {FormatBytes(totalBytes.Value)}");
            }
            else
            {
                UpdateProgress(0, $"Downloaded {FormatBytes(totalRead)}");
            }
        }
    }

    private async Task ExtractArchiveAsync(string archivePath, string installPath, string phaseLabel)
    {
        var sevenZipPath = GetBundledFilePath(@"Tools\7z.exe");
        if (!File.Exists(sevenZipPath))
        {
            throw new FileNotFoundException("Bundled 7z.exe was not found.", sevenZipPath);
        }

        var psi = new ProcessStartInfo
        {
            FileName = sevenZipPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = installPath
        };

        // "x" extracts with folder paths and "-y" answers every prompt with yes. The -o switch
        // takes the folder with no space between them. -bsp1, -bso1 and -bse1 send progress,
        // messages and errors to stdout, so they all arrive through OutputDataReceived.
        psi.ArgumentList.Add("x");
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add(archivePath);
        psi.ArgumentList.Add($"-o{installPath}");
        psi.ArgumentList.Add("-bsp1");
        psi.ArgumentList.Add("-bso1");
        psi.ArgumentList.Add("-bse1");

        using var process = new Process
        {
            StartInfo = psi,
            EnableRaisingEvents = true
        };

        // These handlers run off the UI thread, which is why the progress and log helpers dispatch
        // to it.
        process.OutputDataReceived += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(args.Data))
            {
                return;
            }

            HandleSevenZipOutput(args.Data, phaseLabel);
        };

        process.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                AppendLog($"{phaseLabel}: {args.Data}");
            }
        };

        if (!process.Start())
        {
            throw new InvalidOperationException("Could not start 7z extraction.");
        }

        // Both redirected streams are read asynchronously once the process has started, so 7z is
        // not left writing into full pipes.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await process.WaitForExitAsync();

        // A nonzero exit throws and fails the whole install, and the archive is kept.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"7z extraction failed with exit code {process.ExitCode}.");
        }

        // The bar is forced to 100 only after a clean exit, since 7z may not report a final 100%
        // line.
        UpdateProgress(100, $"{phaseLabel} complete");
    }

    /// <summary>
    /// Percentage lines update the bar and are kept out of the log; "  7% 3" sets progress to 7,
    /// while a line with no percentage is logged as it is.
    /// </summary>
    private void HandleSevenZipOutput(string line, string phaseLabel)
    {
        var match = PercentRegex.Match(line);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
        {
            UpdateProgress(percent, $"{phaseLabel}: {percent}%");
        }
        else
        {
            AppendLog($"{phaseLabel}: {line}");
        }
    }

    /// <summary>
    /// The package must be among the extracted client files. It is unpacked into a sibling folder
    /// of the same name, and DXSETUP then runs with /silent and no window. A missing file or a
    /// nonzero exit code throws, so the install is reported as failed.
    /// </summary>
    private async Task InstallDirectXAsync(string installPath)
    {
        var directXZipPath = Path.Combine(installPath, "UtilitiesSigned", "DirectX-Redist-Jun-2010.zip");
        if (!File.Exists(directXZipPath))
        {
            throw new FileNotFoundException("DirectX prerequisite package was not found after extraction.", directXZipPath);
        }

        var extractPath = Path.Combine(installPath, "UtilitiesSigned", "DirectX-Redist-Jun-2010");
        Directory.CreateDirectory(extractPath);

        SetStatus("Preparing DirectX runtime", "Extracting the June 2010 DirectX package.", 0);
        AppendLog($"Extracting DirectX package from {directXZipPath}");

        await ExtractArchiveAsync(directXZipPath, extractPath, phaseLabel: "DirectX extraction");

        var dxSetupPath = Path.Combine(extractPath, "DXSETUP.exe");
        if (!File.Exists(dxSetupPath))
        {
            throw new FileNotFoundException("DXSETUP.exe was not found after extracting the DirectX package.", dxSetupPath);
        }

        SetStatus("Installing DirectX runtime", "Running DXSETUP silently on the target machine.", 0);
        AppendLog("Launching DXSETUP.exe /silent");

        var startInfo = new ProcessStartInfo
        {
            FileName = dxSetupPath,
            Arguments = "/silent",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = extractPath
        };

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start DXSETUP.exe.");
        await process.WaitForExitAsync();

        AppendLog($"DXSETUP.exe exited with code {process.ExitCode}");

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"DXSETUP.exe failed with exit code {process.ExitCode}.");
        }
    }

    private static bool NeedsLegacyDirectX()
    {
        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var syswow64 = Path.Combine(systemRoot, "SysWOW64");
        var system32 = Path.Combine(systemRoot, "System32");

        // Needs the runtime only when neither folder holds all three DLLs; one complete folder is
        // enough to skip the DirectX step.
        return
            !HasLegacyDirectXFiles(syswow64) &&
            !HasLegacyDirectXFiles(system32);
    }

    private static bool HasLegacyDirectXFiles(string folder)
    {
        return
            File.Exists(Path.Combine(folder, "d3dx9_43.dll")) &&
            File.Exists(Path.Combine(folder, "XAudio2_7.dll")) &&
            File.Exists(Path.Combine(folder, "XInput1_3.dll"));
    }

    /// <summary>
    /// Prefers PribeRo.exe and falls back to Updater.atm. It returns null when neither exists,
    /// which keeps the launch button disabled.
    /// </summary>
    private static string? ResolveLaunchPath(string installPath)
    {
        var main = Path.Combine(installPath, "PribeRo.exe");
        if (File.Exists(main))
        {
            return main;
        }

        var updater = Path.Combine(installPath, "Updater.atm");
        return File.Exists(updater) ? updater : null;
    }

    private static void OpenExternalUrl(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Writes the details text to both the details block and the progress caption; later
    /// UpdateProgress calls replace only the caption.
    /// </summary>
    private void SetStatus(string title, string details, int progress)
    {
        StatusTextBlock.Text = title;
        DetailsTextBlock.Text = details;
        MainProgressBar.Value = progress;
        ProgressCaptionTextBlock.Text = details;
    }

    /// <summary>
    /// Clamps to 0–100, so a download larger than its Content-Length cannot push the bar past full.
    /// Invoke blocks the caller until the UI thread has applied the change.
    /// </summary>
    private void UpdateProgress(int progress, string caption)
    {
        Dispatcher.Invoke(() =>
        {
            MainProgressBar.Value = Math.Max(0, Math.Min(100, progress));
            ProgressCaptionTextBlock.Text = caption;
        });
    }

    /// <summary>
    /// Each line gets an HH:mm:ss timestamp and the box scrolls so the newest entry stays visible.
    /// </summary>
    private void AppendLog(string message)
    {
        Dispatcher.Invoke(() =>
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            LogTextBox.AppendText(line + Environment.NewLine);
            LogTextBox.ScrollToEnd();
        });
    }

    private void ToggleInputs(bool enabled)
    {
        InstallButton.IsEnabled = enabled;
        BrowseButton.IsEnabled = enabled;
        InstallPathTextBox.IsEnabled = enabled;
        // While busy, the close button reads "Cancel" but still calls Close, which goes through
        // the confirmation prompt in OnClosing.
        CloseButton.Content = enabled ? "Close" : "Cancel";
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or GB is reached. 1,572,864 → 1536 KB → 1.5,
    /// shown as "1.5 MB". Values beyond GB stay in GB, such as "2048 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffix = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;

        while (value >= 1024 && index < suffix.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {suffix[index]}";
    }
}
