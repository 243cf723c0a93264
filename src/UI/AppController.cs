/*
 * Runs the tray application: it loads settings and wires the settings store, archiver catalog,
 * archive service, window manager, operation tracker and tray controller. Start brings the app up:
 * it checks archiver choices, applies autostart and Send To entries, shows the tray, and restores
 * bucket windows once the dispatcher is idle. Most user actions come from tray or bucket context
 * menus. These menus are rebuilt on every state change, so check marks always come from the
 * current settings. After each change the settings are saved right away. Long copy and archive
 * jobs run through Begin/EndBucketOperation. That pair marks the bucket busy, routes progress to
 * its window or to a tray notice, and allows cancelling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using ZENBEVIK.Ingest.Models;
using ZENBEVIK.Ingest.Services;

namespace ZENBEVIK.Ingest.UI
{
    /// <summary>
    /// Owns every service it creates and disposes the window manager, operation tracker and tray
    /// controller in Dispose; settings are mutated in place on the shared _settings instance and
    /// persisted through SaveSettingsSafe after each change.
    /// </summary>
    public sealed class AppController : IDisposable
    {
        /// <summary>
        /// Loads and saves settings; its BaseDirectory also roots the window manager, image pickers
        /// and documentation lookup.
        /// </summary>
        private readonly SettingsStore _settingsStore;
        private readonly AppSettings _settings;
        /// <summary>
        /// Answers which archive tools are installed and what archive types, compression and
        /// splitting each supports; menus and NormalizeArchiveOptions query it.
        /// </summary>
        private readonly ArchiverCatalog _archivers;
        private readonly ArchiveService _archiveService;
        private readonly AutostartService _autostartService;
        private readonly ShellIntegrationService _shellIntegrationService;
        private readonly UserDialogService _dialogs;
        private readonly BucketWindowManager _windowManager;
        /// <summary>
        /// Tracks per-bucket busy state, cancellation sources and a separate archive-in-progress
        /// flag.
        /// </summary>
        private readonly BucketOperationController _operations;
        private readonly BucketMenuBuilder _menuBuilder;
        private readonly FolderPickerDialog _folderPicker;
        /// <summary>
        /// Ids of buckets hidden by temporary hide mode, compared case-insensitively, so only those
        /// are shown again when the mode is turned off.
        /// </summary>
        private readonly HashSet<string> _temporarilyHiddenBuckets;
        /// <summary>
        /// Last tray notice key per bucket id; a notice equal to the stored key is skipped, which
        /// keeps repeated progress reports from flooding the tray.
        /// </summary>
        private readonly Dictionary<string, string> _lastTrayOperationNotices;
        private readonly TrayController _trayController;
        private int _aboutMessageCount;
        private bool _temporaryHideMode;
        /// <summary>
        /// Set once by PrepareForShutdown and never cleared, so window state is captured and saved
        /// at most once by that path.
        /// </summary>
        private bool _isShuttingDown;
        private bool _disposed;

        public AppController()
        {
            // Settings are loaded first because the window manager below needs the taskbar option
            // and later steps read the bucket list.
            _settingsStore = new SettingsStore();
            _settings = _settingsStore.Load();
            _archivers = new ArchiverCatalog();
            _archiveService = new ArchiveService();
            _autostartService = new AutostartService();
            _shellIntegrationService = new ShellIntegrationService();
            _dialogs = UserDialogService.Default;
            // The window manager gets this controller so bucket windows can call back into it, for
            // example to save position or open menus.
            _windowManager = new BucketWindowManager(this, _settingsStore.BaseDirectory, _settings.ShowBucketWindowsInTaskbar);
            _operations = new BucketOperationController();
            _menuBuilder = new BucketMenuBuilder();
            _folderPicker = new FolderPickerDialog();
            // Bucket ids are compared case-insensitively here and in FindBucket, so ids differing
            // only in case count as the same bucket.
            _temporarilyHiddenBuckets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _lastTrayOperationNotices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The menu factory is a lambda, so the tray controller gets a freshly built menu
            // reflecting current settings whenever it asks; the third callback toggles temporary
            // hide mode.
            _trayController = new TrayController(LoadTrayIcon, () => BuildTrayMenu(), ToggleTemporaryHideMode);
        }

        public void Start()
        {
            // Visual styles must be enabled before any WinForms control, such as the tray menu, is
            // created.
            System.Windows.Forms.Application.EnableVisualStyles();
            // Archiver selections are normalized before anything shows menus or archives, so a
            // tool uninstalled since the last run is replaced with an available one.
            EnsureValidArchiverSelections();

            // Autostart is only reapplied when it is enabled; a disabled setting leaves the
            // startup registration as it is at launch.
            if (_settings.AutoStart)
            {
                ApplyAutostart();
            }

            SyncShellIntegration();
            _trayController.Start();
            // Documentation and the first-bucket offer come after the tray starts, so the tray
            // icon is present while these dialogs are open.
            OpenInstalledDocumentationOnFirstRun();
            OfferCreateFirstBucket();
            // Window restoration is queued last at idle priority instead of run inline, so it
            // happens after the startup dialogs and any remaining startup work on the dispatcher.
            RestoreVisibleBucketsDeferred();
        }

        public void Dispose()
        {
            // Guarded so repeated Dispose calls do nothing after the first.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Window states are captured before the window manager is disposed; after that the
            // windows would no longer be there to read from.
            PrepareForShutdown();
            _operations.Dispose();
            _windowManager.Dispose();
            _trayController.Dispose();
            // A final save after disposal persists anything changed while tearing down.
            SaveSettingsSafe();
        }

        public void ShowBucketMenu(BucketSettings bucket)
        {
            // A busy bucket gets a menu with only a cancel item, so no second operation can be
            // started from it.
            var menu = IsBucketBusy(bucket) ? BuildBusyBucketMenu(bucket) : BuildBucketContextMenu(bucket);
            menu.Closed += (_, __) =>
            {
                // Disposal waits 250 ms on the dispatcher instead of happening inside the Closed
                // handler itself; each menu gets its own one-shot timer that stops on its first
                // tick.
                var disposeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                disposeTimer.Tick += (___, ____) =>
                {
                    disposeTimer.Stop();
                    menu.Dispose();
                };
                disposeTimer.Start();
            };
            // Pops up at the current cursor position in screen coordinates.
            menu.Show(Control.MousePosition);
        }

        public void OpenBucketDirectory(BucketSettings bucket)
        {
            try
            {
                // A missing bucket folder is created before opening, so the user always lands in
                // the bucket's directory; creation or launch failures go to the error reporter.
                if (!Directory.Exists(bucket.Path))
                {
                    Directory.CreateDirectory(bucket.Path);
                }

                OpenDirectory(bucket.Path);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private static void OpenDirectory(string path)
        {
            // Blank or nonexistent paths are silently ignored and nothing is launched.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            // UseShellExecute lets the shell open a folder path with its default handler instead
            // of treating it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        public void CopyDroppedFiles(BucketSettings bucket, IEnumerable<string> paths)
        {
            // ErrorReporter.RunAsync takes the async work, so callers such as drop handlers can
            // stay synchronous.
            ErrorReporter.RunAsync(() => CopyDroppedFilesAsync(bucket, paths));
        }

        private async Task CopyDroppedFilesAsync(BucketSettings bucket, IEnumerable<string> paths)
        {
            // A bucket that is already copying or archiving refuses new drops with an information
            // message instead of queueing them.
            if (IsBucketBusy(bucket))
            {
                _dialogs.ShowInformation("Корзина занята текущей операцией.");
                return;
            }

            // Starts at 0 percent; the returned token source lets the busy menu's cancel item stop
            // the copy.
            var cancellation = BeginBucketOperation(bucket, BucketOperationKind.Copy, 0, "Копирование");
            var copied = 0;
            // Set only after the copy finishes without exception, so the added-count notice is
            // skipped on cancel or error.
            var completed = false;
            try
            {
                var progress = CreateProgress(bucket);
                // The copy runs on a thread-pool thread; progress reports come back through the
                // Progress instance created on the UI thread, and the token is also passed to
                // Task.Run so a copy cancelled before it starts never runs.
                copied = await Task.Run(() => FileOperations.CopyPathsToDirectory(paths, bucket.Path, progress, cancellation.Token), cancellation.Token);
                completed = true;
            }
            catch (OperationCanceledException)
            {
                _dialogs.ShowInformation("Операция отменена.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // Always clears busy state and the operation display, whatever the outcome.
                EndBucketOperation(bucket);
            }

            // The count is shown after EndBucketOperation has cleared the progress display, so the
            // result notice does not get mixed up with the progress display.
            if (completed)
            {
                ShowAddedCount(bucket, copied);
            }
        }

        public void SaveBucketPosition(BucketSettings bucket, double left, double top)
        {
            // Both position savers set HasPosition so later restores use the stored coordinates,
            // and they persist at once instead of waiting for shutdown.
            bucket.Left = left;
            bucket.Top = top;
            bucket.HasPosition = true;
            SaveSettingsSafe();
        }

        /// <summary>
        /// Same as SaveBucketPosition but also records visibility, which decides whether
        /// RestoreVisibleBuckets reopens the window on next start.
        /// </summary>
        public void SaveBucketWindowState(BucketSettings bucket, double left, double top, bool isVisible)
        {
            bucket.Left = left;
            bucket.Top = top;
            bucket.HasPosition = true;
            bucket.IsVisible = isVisible;
            SaveSettingsSafe();
        }

        public bool IsShuttingDown => _isShuttingDown;

        public void PrepareForShutdown()
        {
            // Idempotent: ShutdownApplication and Dispose both call this, and only the first call
            // captures and saves.
            if (_isShuttingDown)
            {
                return;
            }

            _isShuttingDown = true;
            // Every bucket window's current state is captured into settings before they are saved.
            _windowManager.CaptureAllStatesForShutdown();
            SaveSettingsSafe();
        }

        internal BucketSettings FindBucket(string bucketId)
        {
            // Returns null for a blank id or when no bucket matches; the match ignores case like
            // the other id lookups here.
            return string.IsNullOrWhiteSpace(bucketId)
                ? null
                : _settings.Buckets.FirstOrDefault(bucket =>
                    string.Equals(bucket.Id, bucketId, StringComparison.OrdinalIgnoreCase));
        }

        public void ArchiveBucketWithConfirmation(BucketSettings bucket)
        {
            // Entry point for non-async callers; confirmation and archiving run inside
            // ErrorReporter.RunAsync.
            ErrorReporter.RunAsync(() => ArchiveBucketWithConfirmationAsync(bucket));
        }

        private async Task ArchiveBucketWithConfirmationAsync(BucketSettings bucket)
        {
            // Checks run in a fixed order, each able to stop the job: archiving disabled, the
            // user's confirmation, an empty folder, and a warning for archivers that open windows.
            if (!bucket.Archive.Enabled)
            {
                _dialogs.ShowInformation("Архивирование выключено для этой корзины.");
                return;
            }

            // The folder is created before scanning so the entry check below reads an existing
            // directory even for a new or removed bucket folder.
            Directory.CreateDirectory(bucket.Path);
            if (!_dialogs.Confirm(
                $"Упаковать корзину \"{bucket.Name}\"?",
                MessageBoxImage.Question))
            {
                return;
            }

            // Empty source folders need a second, warning-level confirmation; archiving then
            // proceeds and may create an empty archive.
            var hasSourceEntries = SafeFileScanner.GetEntries(bucket.Path).Any();
            if (!hasSourceEntries
                && !_dialogs.Confirm("Папка корзины пуста. Создать пустой архив?", MessageBoxImage.Warning))
            {
                return;
            }

            // The warning appears only for tools whose window mode is Minimized, telling the user
            // that windows the tool opens will start minimized.
            if (_archivers.Get(bucket.Archive.Archiver).WindowMode == ArchiveProcessWindowMode.Minimized
                && !_dialogs.Confirm(
                    "Начинается обработка. Выбранный архиватор может автоматически показывать окна; они будут запускаться свёрнутыми. Продолжить?",
                    MessageBoxImage.Warning))
            {
                return;
            }

            await ArchiveBucketAsync(bucket);
        }

        private async Task ArchiveBucketAsync(BucketSettings bucket)
        {
            // The archive-in-progress flag is separate from the general busy state; a second
            // archive request for the same bucket stops here with a message.
            if (_operations.IsArchiveInProgress(bucket))
            {
                _dialogs.ShowInformation("Архивация этой корзины уже выполняется.");
                return;
            }

            // Marked before BeginBucketOperation and cleared in finally together with
            // EndBucketOperation, so both flags rise and fall as a pair.
            _operations.MarkArchiveInProgress(bucket);
            var cancellation = BeginBucketOperation(bucket, BucketOperationKind.Archive, 0, "Архивирование");
            try
            {
                Directory.CreateDirectory(bucket.Path);
                // The archive service reports its own progress through the same Progress wrapper,
                // so the bucket display follows each stage.
                var result = await _archiveService.ArchiveAsync(bucket, _archivers, CreateProgress(bucket), cancellation.Token);
                if (bucket.Archive.DeleteSourceAfterArchive)
                {
                    // The removal stage is shown at a fixed 95 percent.
                    SetBucketOperation(bucket, BucketOperationKind.Remove, 95, "Удаление");
                    // Archive and hash files may live inside the bucket folder, so they are passed
                    // as paths to keep while everything else goes to the recycle bin.
                    var preserve = result.ArchiveFiles.Concat(result.HashFiles).ToArray();
                    await Task.Run(() => FileOperations.ClearDirectoryToRecycleBin(bucket.Path, preserve), cancellation.Token);
                }

                // Refreshed after any deletion so the window reflects the now-emptied folder.
                RefreshBucketWindow(bucket);
                ShowBucketOperationInfo(bucket, "Архивирование", BuildArchiveSummary(result));
                var message = BuildArchiveResultMessage(result) + Environment.NewLine + Environment.NewLine + "Открыть директорию с архивом?";
                // The question is always asked; the folder opens only if the user agrees and at
                // least one archive was produced, taking the directory of the first archive.
                if (_dialogs.Confirm(message, MessageBoxImage.Information) && result.ArchiveFiles.Count > 0)
                {
                    OpenDirectory(Path.GetDirectoryName(result.ArchiveFiles[0]));
                }
            }
            catch (OperationCanceledException)
            {
                _dialogs.ShowInformation("Операция отменена.");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // Runs even on cancel or error, so neither the archive flag nor busy state stays
                // set.
                _operations.ClearArchiveInProgress(bucket);
                EndBucketOperation(bucket);
            }
        }

        private Icon LoadTrayIcon()
        {
            var executablePath = GetExecutablePath();
            // Uses the icon associated with the running executable and falls back to the generic
            // system application icon when none is returned.
            var icon = Icon.ExtractAssociatedIcon(executablePath);
            return icon ?? SystemIcons.Application;
        }

        private ContextMenuStrip BuildTrayMenu()
        {
            var menu = _menuBuilder.CreateContextMenu();
            // Buckets are listed by name, ignoring case under the current culture, each with its
            // full context menu as a submenu.
            foreach (var bucket in _settings.Buckets.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var item = new ToolStripMenuItem(bucket.Name)
                {
                    DropDown = BuildBucketContextMenu(bucket)
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_menuBuilder.CreateMenuItem("Скрыть всё", (_, __) => HideAllBuckets()));
            menu.Items.Add(_menuBuilder.CreateMenuItem("Создать", (_, __) => CreateBucket()));

            // Toggles autostart, applies it to the system, saves and rebuilds so the check mark
            // matches the new value.
            var autoStart = _menuBuilder.CreateMenuItem("Автозапуск", (_, __) =>
            {
                _settings.AutoStart = !_settings.AutoStart;
                ApplyAutostart();
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            autoStart.Checked = _settings.AutoStart;
            menu.Items.Add(autoStart);

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_menuBuilder.CreateMenuItem("О программе...", (_, __) => ShowAbout()));
            menu.Items.Add(_menuBuilder.CreateMenuItem("Выход", (_, __) => ShutdownApplication()));
            return menu;
        }

        private ContextMenuStrip BuildBucketContextMenu(BucketSettings bucket)
        {
            // Busy buckets get only the cancel menu here too, so tray submenus can't start a
            // second operation either.
            if (IsBucketBusy(bucket))
            {
                return BuildBusyBucketMenu(bucket);
            }

            var menu = _menuBuilder.CreateContextMenu();
            FillBucketMenuItems(menu.Items, bucket);
            return menu;
        }

        private ContextMenuStrip BuildBusyBucketMenu(BucketSettings bucket)
        {
            var menu = _menuBuilder.CreateContextMenu();
            menu.Items.Add(_menuBuilder.CreateMenuItem("Отменить", (_, __) => CancelBucketOperation(bucket)));
            return menu;
        }

        private void FillBucketMenuItems(ToolStripItemCollection items, BucketSettings bucket)
        {
            // The caption is chosen from visibility at build time; the handler checks visibility
            // again when clicked.
            items.Add(_menuBuilder.CreateMenuItem(bucket.IsVisible ? "Скрыть" : "Показать", (_, __) =>
            {
                if (bucket.IsVisible)
                {
                    HideBucket(bucket);
                }
                else
                {
                    // Showing a bucket that temporary hide mode hid instead offers to end the
                    // mode, which shows all buckets it hid; declining changes nothing.
                    if (_temporaryHideMode && _temporarilyHiddenBuckets.Contains(bucket.Id))
                    {
                        if (!_dialogs.Confirm("Включён режим скрытия корзин. Отключить его?", MessageBoxImage.Information))
                        {
                            return;
                        }

                        DisableTemporaryHideMode();
                        // Returns before the shared save because DisableTemporaryHideMode already
                        // saves and rebuilds the menu.
                        return;
                    }

                    ShowBucket(bucket);
                }

                SaveSettingsSafe();
                RebuildTrayMenu();
            }));
            items.Add(new ToolStripSeparator());

            // Uses the async variant so the confirmation flow is awaited from the menu; the item
            // is disabled when archiving is off for this bucket.
            var archiveItem = _menuBuilder.CreateAsyncMenuItem("Упаковать", () => ArchiveBucketWithConfirmationAsync(bucket));
            archiveItem.Enabled = bucket.Archive.Enabled;
            items.Add(archiveItem);
            items.Add(new ToolStripSeparator());
            items.Add(_menuBuilder.CreateMenuItem("Выбрать путь", (_, __) => SelectBucketPath(bucket)));
            items.Add(new ToolStripSeparator());
            items.Add(_menuBuilder.CreateMenuItem("Изменить вид", (_, __) => ChangeBucketImage(bucket)));

            var excludeFromSendTo = _menuBuilder.CreateMenuItem("Исключить из назначений", (_, __) =>
            {
                // Toggling Send To exclusion resyncs shell integration so the bucket's Send To
                // entry is added or removed immediately.
                bucket.ExcludeFromSendTo = !bucket.ExcludeFromSendTo;
                SaveSettingsSafe();
                SyncShellIntegration();
                RebuildTrayMenu();
            });
            excludeFromSendTo.Checked = bucket.ExcludeFromSendTo;
            items.Add(excludeFromSendTo);
            items.Add(BuildArchiveMenu(bucket));
            items.Add(new ToolStripSeparator());
            items.Add(_menuBuilder.CreateMenuItem("Удалить корзину", (_, __) => DeleteBucket(bucket)));
        }

        private ToolStripMenuItem BuildArchiveMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Архивирование");

            // Each submenu handler below changes one archive option, then saves and rebuilds the
            // menus so check marks track the new settings.
            var enabled = _menuBuilder.CreateMenuItem("Включить архивирование", (_, __) =>
            {
                bucket.Archive.Enabled = !bucket.Archive.Enabled;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            enabled.Checked = bucket.Archive.Enabled;
            menu.DropDownItems.Add(enabled);
            menu.DropDownItems.Add(new ToolStripSeparator());

            menu.DropDownItems.Add(_menuBuilder.CreateMenuItem("Суффикс имени", (_, __) => EditSuffix(bucket)));
            menu.DropDownItems.Add(BuildArchiveModeMenu(bucket));
            menu.DropDownItems.Add(BuildArchiverMenu(bucket));
            menu.DropDownItems.Add(BuildArchiveTypeMenu(bucket));
            menu.DropDownItems.Add(BuildCompressionMenu(bucket));
            menu.DropDownItems.Add(BuildSplitMenu(bucket));
            menu.DropDownItems.Add(BuildHashesMenu(bucket));
            menu.DropDownItems.Add(BuildAfterMenu(bucket));
            return menu;
        }

        private ToolStripMenuItem BuildArchiveModeMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Режим упаковки");
            var single = _menuBuilder.CreateMenuItem("Один архив", (_, __) =>
            {
                bucket.Archive.PerFileArchive = false;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            single.Checked = !bucket.Archive.PerFileArchive;

            var perFile = _menuBuilder.CreateMenuItem("Каждый файл отдельно", (_, __) =>
            {
                // Three-way answer: Yes selects bucket name plus file name, No selects file name
                // only, Cancel leaves the packing mode unchanged.
                var includePrefix = _dialogs.ConfirmWithCancel(
                    "Использовать имя корзины вместе с именем файла?\n\nДа — имя корзины + имя файла.\nНет — только имя файла.\nОтмена — не менять режим.",
                    MessageBoxImage.Question);
                if (includePrefix == MessageBoxResult.Cancel)
                {
                    return;
                }

                bucket.Archive.PerFileArchive = true;
                bucket.Archive.PerFileNameMode = includePrefix == MessageBoxResult.Yes
                    ? PerFileArchiveNameMode.BucketAndFileName
                    : PerFileArchiveNameMode.FileNameOnly;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            perFile.Checked = bucket.Archive.PerFileArchive;

            menu.DropDownItems.Add(single);
            menu.DropDownItems.Add(perFile);
            return menu;
        }

        private ToolStripMenuItem BuildArchiverMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Архиватор");
            // Every menu tool is listed; tools that are not installed are labelled and disabled
            // rather than hidden.
            foreach (var tool in ArchiverCatalog.GetMenuTools())
            {
                var info = _archivers.Get(tool);
                var item = _menuBuilder.CreateMenuItem(info.DisplayName + (info.Available ? string.Empty : " (не установлен)"), (_, __) =>
                {
                    bucket.Archive.Archiver = tool;
                    // Choosing a tool may make the current archive type, split mode or compression
                    // unsupported, so options are normalized before saving.
                    NormalizeArchiveOptions(bucket);
                    SaveSettingsSafe();
                    RebuildTrayMenu();
                });
                item.Checked = bucket.Archive.Archiver == tool;
                item.Enabled = info.Available;
                menu.DropDownItems.Add(item);
            }

            return menu;
        }

        private ToolStripMenuItem BuildArchiveTypeMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Тип архива");
            // Types with no installed tool are labelled and disabled; picking a type normalizes
            // the archiver so one that supports it is selected.
            foreach (var archiveType in ArchiverCatalog.GetMenuArchiveTypes())
            {
                var available = _archivers.IsArchiveTypeAvailable(archiveType);
                var item = _menuBuilder.CreateMenuItem(ArchiverCatalog.GetArchiveTypeDisplayName(archiveType) + (available ? string.Empty : " (отсутствует ПО)"), (_, __) =>
                {
                    bucket.Archive.ArchiveType = archiveType;
                    NormalizeArchiveOptions(bucket);
                    SaveSettingsSafe();
                    RebuildTrayMenu();
                });
                item.Checked = bucket.Archive.ArchiveType == archiveType;
                item.Enabled = available;
                menu.DropDownItems.Add(item);
            }

            return menu;
        }

        private ToolStripMenuItem BuildCompressionMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Сжатие");
            // Compression levels can only be chosen when the current archiver both supports
            // compression and is installed; the current level still shows as checked when
            // disabled.
            var enabled = _archivers.Get(bucket.Archive.Archiver).SupportsCompression && _archivers.IsAvailable(bucket.Archive.Archiver);
            AddCompressionItem(menu, bucket, CompressionLevel.High, "Сильно (медленно)", enabled);
            AddCompressionItem(menu, bucket, CompressionLevel.Standard, "Стандартно", enabled);
            AddCompressionItem(menu, bucket, CompressionLevel.Low, "Слабо (быстро)", enabled);
            return menu;
        }

        private void AddCompressionItem(ToolStripMenuItem menu, BucketSettings bucket, CompressionLevel level, string text, bool enabled)
        {
            var item = _menuBuilder.CreateMenuItem(text, (_, __) =>
            {
                bucket.Archive.Compression = level;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            item.Checked = bucket.Archive.Compression == level;
            item.Enabled = enabled;
            menu.DropDownItems.Add(item);
        }

        private ToolStripMenuItem BuildSplitMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Дробление");
            // Split choices follow the same rule as compression; "no splitting" stays enabled so
            // splitting can always be turned off.
            var enabled = _archivers.Get(bucket.Archive.Archiver).SupportsSplit && _archivers.IsAvailable(bucket.Archive.Archiver);

            var none = _menuBuilder.CreateMenuItem("Без дробления", (_, __) =>
            {
                bucket.Archive.SplitMode = SplitMode.None;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            none.Checked = bucket.Archive.SplitMode == SplitMode.None;
            menu.DropDownItems.Add(none);

            var size = _menuBuilder.CreateMenuItem("По размеру...", (_, __) =>
            {
                // A size is accepted only if the prompt succeeds and the value is positive;
                // otherwise mode and size stay unchanged.
                if (PromptInt("Размер части в МБ:", bucket.Archive.SplitSizeMb, out var sizeMb) && sizeMb > 0)
                {
                    bucket.Archive.SplitMode = SplitMode.BySize;
                    bucket.Archive.SplitSizeMb = sizeMb;
                    SaveSettingsSafe();
                    RebuildTrayMenu();
                }
            });
            size.Checked = bucket.Archive.SplitMode == SplitMode.BySize;
            size.Enabled = enabled;
            menu.DropDownItems.Add(size);

            var parts = _menuBuilder.CreateMenuItem("Количество частей...", (_, __) =>
            {
                // Part counts must be at least 2, since one part would mean no split; a refused or
                // invalid entry changes nothing.
                if (PromptInt("Количество частей:", bucket.Archive.SplitParts, out var value) && value > 1)
                {
                    bucket.Archive.SplitMode = SplitMode.ByParts;
                    bucket.Archive.SplitParts = value;
                    SaveSettingsSafe();
                    RebuildTrayMenu();
                }
            });
            parts.Checked = bucket.Archive.SplitMode == SplitMode.ByParts;
            parts.Enabled = enabled;
            menu.DropDownItems.Add(parts);
            return menu;
        }

        private ToolStripMenuItem BuildHashesMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Хэши");
            var replace = _menuBuilder.CreateMenuItem("Заменить расширение", (_, __) =>
            {
                bucket.Archive.ReplaceHashExtension = !bucket.Archive.ReplaceHashExtension;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            replace.Checked = bucket.Archive.ReplaceHashExtension;
            menu.DropDownItems.Add(replace);
            menu.DropDownItems.Add(new ToolStripSeparator());

            // One toggle per value of the hash enum; clicking adds the algorithm to the bucket's
            // set or removes it.
            foreach (HashAlgorithmKind hash in Enum.GetValues(typeof(HashAlgorithmKind)))
            {
                var item = _menuBuilder.CreateMenuItem(HashService.GetDisplayName(hash), (_, __) =>
                {
                    if (bucket.Archive.Hashes.Contains(hash))
                    {
                        bucket.Archive.Hashes.Remove(hash);
                    }
                    else
                    {
                        bucket.Archive.Hashes.Add(hash);
                    }

                    SaveSettingsSafe();
                    RebuildTrayMenu();
                });
                item.Checked = bucket.Archive.Hashes.Contains(hash);
                menu.DropDownItems.Add(item);
            }

            return menu;
        }

        private ToolStripMenuItem BuildAfterMenu(BucketSettings bucket)
        {
            var menu = new ToolStripMenuItem("Пост-операции");

            var move = _menuBuilder.CreateMenuItem("Перенести архив", (_, __) =>
            {
                // Turning the move off also clears its path; turning it on requires picking a
                // folder, which is created, and a cancelled picker exits without saving.
                if (bucket.Archive.MoveArchive)
                {
                    bucket.Archive.MoveArchive = false;
                    bucket.Archive.MoveArchivePath = string.Empty;
                }
                else if (SelectFolderPath("Директория назначения архива", bucket.Archive.MoveArchivePath, out var selectedPath))
                {
                    Directory.CreateDirectory(selectedPath);
                    bucket.Archive.MoveArchive = true;
                    bucket.Archive.MoveArchivePath = selectedPath;
                }
                else
                {
                    return;
                }

                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            move.Checked = bucket.Archive.MoveArchive;
            // Shows the destination as a tooltip only when moving is on and a path is set.
            if (bucket.Archive.MoveArchive && !string.IsNullOrWhiteSpace(bucket.Archive.MoveArchivePath))
            {
                move.ToolTipText = bucket.Archive.MoveArchivePath;
            }
            menu.DropDownItems.Add(move);

            var delete = _menuBuilder.CreateMenuItem("Удалить источник", (_, __) =>
            {
                // Only enabling deletion asks for confirmation, since archiving will then remove
                // bucket contents without asking; disabling happens without a prompt.
                if (!bucket.Archive.DeleteSourceAfterArchive
                    && !_dialogs.Confirm(
                        $"После успешной архивации содержимое корзины \"{bucket.Name}\" будет удалено без дополнительного запроса. Включить эту пост-операцию?",
                        MessageBoxImage.Warning))
                {
                    return;
                }

                bucket.Archive.DeleteSourceAfterArchive = !bucket.Archive.DeleteSourceAfterArchive;
                SaveSettingsSafe();
                RebuildTrayMenu();
            });
            delete.Checked = bucket.Archive.DeleteSourceAfterArchive;
            menu.DropDownItems.Add(delete);
            return menu;
        }

        private void CreateBucket()
        {
            if (!TryCreateBucketWithWizard(out var bucket))
            {
                return;
            }

            AddCreatedBucket(bucket, showWindow: true);
        }

        private void OfferCreateFirstBucket()
        {
            // Runs at startup and only offers setup when the settings hold no buckets at all.
            if (_settings.Buckets.Count != 0)
            {
                return;
            }

            if (!_dialogs.Confirm("Корзин пока нет. Настроить новую корзину?", MessageBoxImage.Question))
            {
                return;
            }

            if (!TryCreateBucketWithWizard(out var bucket))
            {
                return;
            }

            AddCreatedBucket(bucket, showWindow: true);
        }

        private bool TryCreateBucketWithWizard(out BucketSettings bucket)
        {
            bucket = null;
            // The wizard gets the archiver catalog, dialogs and folder picker, plus a factory for
            // an image picker preset to the default bucket icon, and an integer prompt that keeps
            // the current value on failure.
            var wizard = new FirstRunSetupWizard(
                _archivers,
                _dialogs,
                _folderPicker,
                (width, height) => new ImagePickerWindow(
                    _settingsStore.BaseDirectory,
                    ResourceImageService.CreateStandardIconReference(ResourceImageService.DefaultBucketIconName),
                    width,
                    height),
                PromptIntOrDefault);
            if (!wizard.TryCreateBucket(out bucket, out var imagePickerWidth, out var imagePickerHeight))
            {
                return false;
            }

            // Only positive picker sizes from the wizard are stored; they are saved later by
            // AddCreatedBucket, not here.
            if (imagePickerWidth > 0)
            {
                _settings.ImagePickerWidth = imagePickerWidth;
            }

            if (imagePickerHeight > 0)
            {
                _settings.ImagePickerHeight = imagePickerHeight;
            }

            return true;
        }

        private void AddCreatedBucket(BucketSettings bucket, bool showWindow)
        {
            // New buckets are normalized before being added, so their archiver matches what is
            // installed.
            NormalizeArchiveOptions(bucket);
            _settings.Buckets.Add(bucket);
            SaveSettingsSafe();
            // Send To entries are resynced so the new bucket gets one unless excluded.
            SyncShellIntegration();
            // A window is opened only when the caller asks for it and the bucket itself is marked
            // visible.
            if (showWindow && bucket.IsVisible)
            {
                ShowBucket(bucket);
            }

            RebuildTrayMenu();
        }

        private void OpenInstalledDocumentationOnFirstRun()
        {
            // Opens the documentation only when the settings store created default settings on its
            // last load, which in practice means a fresh install; a missing documentation file is
            // skipped quietly.
            if (!_settingsStore.CreatedDefaultSettingsOnLastLoad)
            {
                return;
            }

            var documentationPath = InstallationLayout.GetDocumentationPath(_settingsStore.BaseDirectory);
            if (documentationPath == null)
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = documentationPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ErrorReporter.Show(ex);
            }
        }

        private void ChangeBucketImage(BucketSettings bucket)
        {
            var picker = new ImagePickerWindow(_settingsStore.BaseDirectory, bucket.IconPath, _settings.ImagePickerWidth, _settings.ImagePickerHeight);
            var result = picker.ShowDialog();
            // The picker's size is kept even when it is cancelled, so the next picker opens at the
            // size the user left.
            _settings.ImagePickerWidth = picker.SavedWidth;
            _settings.ImagePickerHeight = picker.SavedHeight;
            if (!result.GetValueOrDefault() || string.IsNullOrWhiteSpace(picker.SelectedImagePath))
            {
                SaveSettingsSafe();
                return;
            }

            bucket.IconPath = picker.SelectedImagePath;
            // A newly chosen image also makes the bucket visible, so the user sees the change at
            // once.
            bucket.IsVisible = true;
            ShowBucket(bucket);
            RefreshBucketWindow(bucket);
            SaveSettingsSafe();
            RebuildTrayMenu();
        }

        private void SelectBucketPath(BucketSettings bucket)
        {
            if (!SelectFolderPath("Выберите директорию корзины", bucket.Path, out var selectedPath))
            {
                return;
            }

            // The chosen folder is created if missing; Send To is resynced because the bucket's
            // target path has changed.
            Directory.CreateDirectory(selectedPath);
            bucket.Path = selectedPath;
            SaveSettingsSafe();
            SyncShellIntegration();
            RefreshBucketWindow(bucket);
        }

        private bool SelectFolderPath(string title, string currentPath, out string selectedPath)
        {
            if (!_folderPicker.TrySelectFolder(title, currentPath, out selectedPath))
            {
                return false;
            }

            return true;
        }

        private void EditSuffix(BucketSettings bucket)
        {
            var value = _dialogs.PromptText("Шаблон суффикса имени архива:", bucket.Archive.SuffixTemplate);
            // A null prompt result is stored as an empty suffix template.
            bucket.Archive.SuffixTemplate = value ?? string.Empty;
            SaveSettingsSafe();
        }

        private bool PromptInt(string prompt, int currentValue, out int value)
        {
            return _dialogs.PromptInt(prompt, currentValue, out value);
        }

        private int PromptIntOrDefault(string prompt, int currentValue)
        {
            // Adapter for the wizard: a failed or cancelled prompt returns the current value
            // unchanged.
            return PromptInt(prompt, currentValue, out var value) ? value : currentValue;
        }

        private void ShowBucket(BucketSettings bucket)
        {
            _windowManager.Show(bucket);
        }

        private void RestoreVisibleBucketsDeferred()
        {
            // Uses the WPF application's dispatcher when one exists, otherwise the dispatcher of
            // the calling thread.
            Dispatcher dispatcher = System.Windows.Application.Current == null
                ? Dispatcher.CurrentDispatcher
                : System.Windows.Application.Current.Dispatcher;
            dispatcher.BeginInvoke(
                new Action(RestoreVisibleBuckets),
                DispatcherPriority.ApplicationIdle);
        }

        private void RestoreVisibleBuckets()
        {
            // Iterates a snapshot of visible buckets, then saves and rebuilds the menu so the
            // stored state matches the opened windows.
            foreach (var bucket in _settings.Buckets.Where(bucket => bucket.IsVisible).ToList())
            {
                ShowBucket(bucket);
            }

            SaveSettingsSafe();
            RebuildTrayMenu();
        }

        private void HideBucket(BucketSettings bucket)
        {
            _windowManager.Hide(bucket);
        }

        private void HideAllBuckets()
        {
            // Hides every bucket, visible or not, and does not record them for temporary hide
            // mode, so the restore path in DisableTemporaryHideMode does not bring them back.
            foreach (var bucket in _settings.Buckets)
            {
                HideBucket(bucket);
            }

            SaveSettingsSafe();
            RebuildTrayMenu();
        }

        private void ToggleTemporaryHideMode()
        {
            if (_temporaryHideMode)
            {
                DisableTemporaryHideMode();
                return;
            }

            _temporaryHideMode = true;
            // Only buckets visible at this moment are recorded; buckets already hidden stay hidden
            // when the mode is switched off.
            _temporarilyHiddenBuckets.Clear();
            foreach (var bucket in _settings.Buckets.Where(bucket => bucket.IsVisible).ToList())
            {
                _temporarilyHiddenBuckets.Add(bucket.Id);
                HideBucket(bucket);
            }

            SaveSettingsSafe();
            RebuildTrayMenu();
        }

        private void DisableTemporaryHideMode()
        {
            // Only recorded buckets that still exist in settings are shown again; deleted buckets
            // are also removed from the set in DeleteBucket.
            foreach (var bucket in _settings.Buckets.Where(bucket => _temporarilyHiddenBuckets.Contains(bucket.Id)).ToList())
            {
                ShowBucket(bucket);
            }

            _temporaryHideMode = false;
            _temporarilyHiddenBuckets.Clear();
            SaveSettingsSafe();
            RebuildTrayMenu();
        }

        private void ShowAbout()
        {
            _aboutMessageCount++;
            var copyright = "Copyright © 2026";
            if (_aboutMessageCount >= 5)
            {
                copyright += " Alex Sample";
            }

            _dialogs.ShowInformation(
                "«ZENBEVIK-Ingest»" + Environment.NewLine + Environment.NewLine +
                "Единая точка приземления для файлов." + Environment.NewLine +
                "Бросили в корзинку — получили в нужной папке." + Environment.NewLine +
                "Маршрут построен в BM, нейросеть несла багаж." + Environment.NewLine + Environment.NewLine +
                $"Версия {GetDisplayVersion()} · {copyright}");
        }

        private void ShutdownApplication()
        {
            PrepareForShutdown();
            // State is captured and saved before the WPF application shuts down; Dispose will
            // later skip that step because the shutdown flag is set.
            System.Windows.Application.Current.Shutdown();
        }

        private static string GetDisplayVersion()
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                if (!string.IsNullOrWhiteSpace(version))
                {
                    return System.Version.TryParse(version, out var fileVersion)
                        ? $"{fileVersion.Major}.{fileVersion.Minor}.{(fileVersion.Build < 0 ? 0 : fileVersion.Build)}"
                        : version;
                }
            }
            catch
            {
            }

            // Any failure above falls through to the assembly version, with a fixed fallback if
            // that is null; a negative build is shown as 0.
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(1, 1, 5, 0);
            return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";
        }

        private void DeleteBucket(BucketSettings bucket)
        {
            if (!_dialogs.Confirm(
                $"Удалить корзину \"{bucket.Name}\" со всем содержимым?",
                MessageBoxImage.Warning))
            {
                return;
            }

            // A second confirmation is required only when the bucket folder still has entries.
            if (FileOperations.HasEntries(bucket.Path)
                && !_dialogs.Confirm("Вы уверены? Директория не пуста!", MessageBoxImage.Warning))
            {
                return;
            }

            // The window is closed first, then the folder goes to the recycle bin if it exists.
            _windowManager.ForceClose(bucket);
            if (Directory.Exists(bucket.Path))
            {
                FileOperations.MoveDirectoryToRecycleBin(bucket.Path);
            }

            _settings.Buckets.Remove(bucket);
            // Removing the id keeps temporary hide mode from trying to reshow a deleted bucket.
            _temporarilyHiddenBuckets.Remove(bucket.Id);
            SaveSettingsSafe();
            SyncShellIntegration();
            RebuildTrayMenu();
        }

        private void RefreshBucketWindow(BucketSettings bucket)
        {
            _windowManager.Refresh(bucket);
        }

        private bool IsBucketBusy(BucketSettings bucket)
        {
            return _operations.IsBusy(bucket);
        }

        private CancellationTokenSource BeginBucketOperation(BucketSettings bucket, BucketOperationKind operation, int percent, string message)
        {
            // Clearing the last notice lets the first progress notice of this new operation appear
            // even if it equals one from an earlier run.
            _lastTrayOperationNotices.Remove(bucket.Id);
            var cancellation = _operations.Begin(bucket);
            SetBucketOperation(bucket, operation, percent, message);
            // Rebuilding the menu switches the bucket to its busy menu, which offers cancel.
            RebuildTrayMenu();
            return cancellation;
        }

        private void EndBucketOperation(BucketSettings bucket)
        {
            // Mirrors BeginBucketOperation: releases busy state, clears the window's progress and
            // notice memory, and restores the normal menu.
            _operations.End(bucket);
            _windowManager.ClearOperation(bucket);
            _lastTrayOperationNotices.Remove(bucket.Id);
            RebuildTrayMenu();
        }

        private void CancelBucketOperation(BucketSettings bucket)
        {
            _operations.Cancel(bucket);
        }

        private IProgress<OperationProgress> CreateProgress(BucketSettings bucket)
        {
            // Progress captures the synchronization context current at creation, so reports from
            // worker threads are posted back to it before touching windows or the tray.
            return new Progress<OperationProgress>(progress =>
            {
                SetBucketOperation(bucket, progress.Operation, progress.Percent, progress.Message);
            });
        }

        private void SetBucketOperation(BucketSettings bucket, BucketOperationKind operation, int percent, string message)
        {
            // When the window manager cannot show the progress (returns false), the update falls
            // back to a tray notification, throttled by the rounded key.
            if (!_windowManager.SetOperation(bucket, operation, percent, message))
            {
                ShowTrayOperationInfo(
                    bucket,
                    BuildOperationMessage(operation, percent, message),
                    GetProgressNotificationKey(operation, percent, message));
            }
        }

        private void ShowAddedCount(BucketSettings bucket, int addedCount)
        {
            // Negative counts are shown as 0; the count is part of the key, so a different count
            // for the same bucket gives a new notice.
            if (!_windowManager.ShowAddedCount(bucket, addedCount))
            {
                ShowTrayOperationInfo(
                    bucket,
                    "Добавлено файлов: " + Math.Max(0, addedCount),
                    "copy-added-" + Math.Max(0, addedCount));
            }
        }

        private void ShowBucketOperationInfo(BucketSettings bucket, string title, string message)
        {
            if (!_windowManager.ShowOperationInfo(bucket, title, message))
            {
                ShowTrayOperationInfo(
                    bucket,
                    title + Environment.NewLine + message,
                    title + "|" + message);
            }
        }

        private void ShowTrayOperationInfo(BucketSettings bucket, string message, string key)
        {
            // A null bucket is keyed under the empty id and notified under the application title.
            var bucketId = bucket == null ? string.Empty : bucket.Id;
            // The key falls back to the message, then to empty; e.g. for a bucket with id "b1" and
            // key "Copy||40" the stored key is "b1|Copy||40".
            var noticeKey = bucketId + "|" + (key ?? message ?? string.Empty);
            // Only the most recent notice per bucket is remembered, so a notice is suppressed just
            // when it repeats the immediately previous one for that bucket.
            if (_lastTrayOperationNotices.TryGetValue(bucketId, out var previous)
                && string.Equals(previous, noticeKey, StringComparison.Ordinal))
            {
                return;
            }

            _lastTrayOperationNotices[bucketId] = noticeKey;
            _trayController.ShowNotification(bucket == null ? "ZENBEVIK-Ingest" : bucket.Name, message);
        }

        private static string BuildOperationMessage(BucketOperationKind operation, int percent, string message)
        {
            // An empty message uses the operation's display name; percent is clamped to 0–100, so
            // 147 shows as 100% and -5 as 0%.
            var title = string.IsNullOrWhiteSpace(message) ? GetOperationDisplayName(operation) : message;
            return title + ": " + Math.Max(0, Math.Min(100, percent)).ToString("0") + "%";
        }

        private static string GetProgressNotificationKey(BucketOperationKind operation, int percent, string message)
        {
            // Below 100 the clamped percent is rounded down to tens, e.g. 47 gives 40 and 99 gives
            // 90, while 100 stays 100; tray notices therefore fire at most about once per ten
            // percent.
            var roundedPercent = Math.Max(0, Math.Min(100, percent));
            if (roundedPercent < 100)
            {
                roundedPercent = roundedPercent / 10 * 10;
            }

            return operation.ToString() + "|" + (message ?? string.Empty) + "|" + roundedPercent.ToString();
        }

        private static string GetOperationDisplayName(BucketOperationKind operation)
        {
            // Kinds without an entry here show a generic operation label.
            switch (operation)
            {
                case BucketOperationKind.Copy:
                    return "Копирование";
                case BucketOperationKind.Archive:
                    return "Архивирование";
                case BucketOperationKind.Export:
                    return "Перенос архива";
                case BucketOperationKind.Hash:
                    return "Хэши";
                case BucketOperationKind.Remove:
                    return "Удаление";
                default:
                    return "Операция";
            }
        }

        private void EnsureValidArchiverSelections()
        {
            foreach (var bucket in _settings.Buckets)
            {
                NormalizeArchiveOptions(bucket);
            }
        }

        private void NormalizeArchiveOptions(BucketSettings bucket)
        {
            // Finds the first installed tool for the chosen type; an unavailable archiver is
            // replaced by it, or by any installed tool when none supports the type.
            var preferred = _archivers.FirstAvailableForType(bucket.Archive.ArchiveType);
            if (!_archivers.IsAvailable(bucket.Archive.Archiver))
            {
                bucket.Archive.Archiver = preferred != ArchiveTool.Undefined
                    ? preferred
                    : _archivers.FirstAvailable();
            }

            // If the archiver still can't make the chosen type, either switch to the preferred
            // tool or keep the tool and change the type to its first supported one, with Zip as
            // the final fallback.
            if (!_archivers.Get(bucket.Archive.Archiver).Supports(bucket.Archive.ArchiveType))
            {
                if (preferred != ArchiveTool.Undefined)
                {
                    bucket.Archive.Archiver = preferred;
                }
                else
                {
                    var fallbackType = _archivers.FirstSupportedType(bucket.Archive.Archiver);
                    bucket.Archive.ArchiveType = fallbackType == ArchiveType.Undefined ? ArchiveType.Zip : fallbackType;
                }
            }

            var archiver = _archivers.Get(bucket.Archive.Archiver);
            // Options the final archiver can't honour are reset: splitting to none and compression
            // to standard, so menus and archiving never use them.
            if (!archiver.SupportsSplit)
            {
                bucket.Archive.SplitMode = SplitMode.None;
            }
            if (!archiver.SupportsCompression)
            {
                bucket.Archive.Compression = CompressionLevel.Standard;
            }
        }

        private void ApplyAutostart()
        {
            try
            {
                // Failures are reported but do not stop startup or the menu action.
                _autostartService.SetEnabled(_settings.AutoStart, GetExecutablePath());
            }
            catch (Exception ex)
            {
                ErrorReporter.Show(ex);
            }
        }

        private void SyncShellIntegration()
        {
            try
            {
                // Send To entries are rebuilt from the whole settings object, so they follow
                // bucket paths and exclusion flags after each relevant change.
                _shellIntegrationService.SyncSendTo(_settings, GetExecutablePath());
            }
            catch (Exception ex)
            {
                ErrorReporter.Show(ex);
            }
        }

        private string GetExecutablePath()
        {
            // The running process's main module path is used for the icon, autostart and Send To
            // targets.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        private void RebuildTrayMenu()
        {
            _trayController.RebuildMenu();
        }

        private void SaveSettingsSafe()
        {
            try
            {
                // Save errors are shown, not thrown, so a failed write does not break the action
                // that triggered it.
                _settingsStore.Save(_settings);
            }
            catch (Exception ex)
            {
                ErrorReporter.Show(ex);
            }
        }

        private static string BuildArchiveResultMessage(ArchiveResult result)
        {
            // Lists file names only, one per line, with fixed texts when no archives or hash files
            // were produced.
            var archives = result.ArchiveFiles.Count == 0
                ? "Архивы не созданы."
                : string.Join(Environment.NewLine, result.ArchiveFiles.Select(Path.GetFileName));
            var hashes = result.HashFiles.Count == 0
                ? "Хэши не выбраны."
                : "Файлы хэшей:" + Environment.NewLine + string.Join(Environment.NewLine, result.HashFiles.Select(Path.GetFileName));
            return "Готово." + Environment.NewLine + Environment.NewLine +
                   "Архивы:" + Environment.NewLine + archives + Environment.NewLine + Environment.NewLine +
                   hashes;
        }

        private static string BuildArchiveSummary(ArchiveResult result)
        {
            // A null result counts as zero archives and zero hash files.
            var archiveCount = result == null ? 0 : result.ArchiveFiles.Count;
            var hashCount = result == null ? 0 : result.HashFiles.Count;
            return "Сжато архивов: " + archiveCount + Environment.NewLine +
                   "Файлов хэшей: " + hashCount;
        }

        private static void ShowError(Exception ex)
        {
            ErrorReporter.Show(ex);
        }
    }
}
