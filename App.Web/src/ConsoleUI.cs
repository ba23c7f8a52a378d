/*
 * Builds a full-screen Terminal.Gui interface with Menu, Logs, Apps, Overrides and Upgrade tabs,
 * and sends Console output and error into the Logs tab. Log text can arrive from any thread: it is
 * stored in a capped list under a lock, then filtered, wrapped and redrawn on the UI main loop.
 * The Apps tab builds rows of apps and launchers from the proxy config, the app service and the
 * task manager, and starts or stops launchers through the task manager. The Overrides tab lists
 * config groups by section and changes their state, saving the config on a background task. Each
 * render rebuilds the content views from the selection and scroll fields; construct, call Run,
 * then Dispose.
 */
using System.Collections.Concurrent;

using Terminal.Gui;

using App.Service.System;

namespace App.Web.UI;

/// <summary>
/// The constructor calls Application.Init and Dispose calls Application.Shutdown, so one instance
/// spans the whole life of the static Terminal.Gui application.
/// </summary>
public class ConsoleUI : IDisposable
{
    private readonly TabView _tabView;
    private readonly TextView _logView;
    private readonly TextField _filterField;
    private readonly Label _filterLabel;
    private readonly View _logsContainer;
    /// <summary>
    /// Console.Out and Console.Error as they were before the constructor swaps them, kept so
    /// Dispose can put them back.
    /// </summary>
    private readonly TextWriter _originalConsoleOut;
    private readonly TextWriter _originalConsoleError;
    private readonly ColorScheme _colorScheme;
    private readonly ColorScheme _listColorScheme;
    
    /// <summary>
    /// Every log entry, oldest first, capped at 10000 by AppendLine; read and changed only under
    /// _logLock, because AppendLine runs on whatever thread writes to the console.
    /// </summary>
    private readonly List<LogEntry> _logLines = [];
    private readonly object _logLock = new();
    /// <summary>
    /// Filter text copied from the filter field by ApplyFilter; while it is empty, RefreshLogView
    /// shows every entry.
    /// </summary>
    private string _filter = string.Empty;
    private bool _disposed;

    /// <summary>
    /// One row per app from the most recent RefreshAppsList, each holding its launchers with
    /// running and managed flags; it is replaced as a whole, never edited in place.
    /// </summary>
    private List<AppRowItem> _appRows = [];

    private App.Service.Proxy.ProxyService? _proxyService;
    private TabView? _appOutputTabView;
    private View? _appsContentView;
    private TextView? _appsOutputView;
    private View? _overridesContentView;
    
    /// <summary>
    /// Index of the first row drawn in each content view; the ScrollToSelected methods move it and
    /// the render methods subtract it from each row index to get the screen row.
    /// </summary>
    private int _appsScrollOffset;
    private int _overridesScrollOffset;
    
    /// <summary>
    /// The app selection is a row index into _appRows plus a launcher index into that row's
    /// Launchers; both are clamped after every refresh and row move so they stay in range.
    /// </summary>
    private int _selectedAppRow;
    private int _selectedLauncherIndex;
    private int _selectedOverrideRow;
    /// <summary>
    /// When true, the output text view is shown in place of the app list, and the list is hidden.
    /// </summary>
    private bool _appsShowingOutput;
    private bool _appsSplitView;
    
    /// <summary>
    /// Flat list of section headers, each followed by its groups, or a single message item;
    /// _selectedOverrideRow indexes into it and is kept off header rows.
    /// </summary>
    private List<OverrideGroupItem> _overrideItems = [];
    private Dictionary<string, TextView> _appOutputViews = [];
    
    private Service.System.TaskManager? _taskManager;
    private Service.System.AppService? _appService;

    public ConsoleUI(
        Service.Proxy.ProxyService? proxyService = null,
        Service.System.TaskManager? taskManager = null,
        Service.System.AppService? appService = null)
    {
        _proxyService = proxyService;
        _taskManager = taskManager;
        _appService = appService;
        _originalConsoleOut = Console.Out;
        _originalConsoleError = Console.Error;

        // Cancelling the Ctrl+C event stops the runtime from ending the process; the quit request
        // is posted to the main loop, so Application.Run returns normally and Dispose can still
        // restore the console.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Application.MainLoop?.Invoke(() => RequestQuit());
        };

        // Init has to run before the color schemes below, because MakeAttribute goes through
        // Application.Driver, which Init sets up.
        Application.Init();
        var top = Application.Top;
        
        _colorScheme = new ColorScheme
        {
            Normal = Application.Driver.MakeAttribute(Color.White, Color.Black),
            Focus = Application.Driver.MakeAttribute(Color.White, Color.Black),
            HotNormal = Application.Driver.MakeAttribute(Color.Cyan, Color.Black),
            HotFocus = Application.Driver.MakeAttribute(Color.Cyan, Color.Black),
            Disabled = Application.Driver.MakeAttribute(Color.Gray, Color.Black)
        };
        
        // Same colors as the main scheme except for a blue background on focus; label colors are
        // chosen per render, and labels on the selected app or override row use this scheme to
        // mark the selection.
        _listColorScheme = new ColorScheme
        {
            Normal = Application.Driver.MakeAttribute(Color.White, Color.Black),
            Focus = Application.Driver.MakeAttribute(Color.White, Color.Blue),
            HotNormal = Application.Driver.MakeAttribute(Color.Cyan, Color.Black),
            HotFocus = Application.Driver.MakeAttribute(Color.Black, Color.Blue),
            Disabled = Application.Driver.MakeAttribute(Color.Gray, Color.Black)
        };
        
        top.ColorScheme = _colorScheme;

        _tabView = new TabView
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            ColorScheme = _colorScheme
        };

        _logsContainer = new View
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            ColorScheme = _colorScheme
        };

        // One column and one row smaller than the container, which leaves room below for the
        // filter label and field, placed with Pos.Bottom of this view.
        _logView = new TextView
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill() - 1,
            Height = Dim.Fill() - 1,
            ReadOnly = true,
            WordWrap = false,
            ColorScheme = _colorScheme
        };
        
        _filterLabel = new Label("Filter: ")
        {
            X = 0,
            Y = Pos.Bottom(_logView),
            Width = 8,
            ColorScheme = _colorScheme
        };
        
        _filterField = new TextField
        {
            X = Pos.Right(_filterLabel),
            Y = Pos.Bottom(_logView),
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        // The filter is applied again on every keystroke, so the log view always matches the
        // current field text.
        _filterField.TextChanged += _ => ApplyFilter();
        
        _logsContainer.Add(_logView, _filterLabel, _filterField);
        
        var scrollBar = new ScrollBarView(_logView, true, true)
        {
            ColorScheme = _colorScheme
        };
        // Dragging the scroll bar moves the text; if the TextView does not take the requested
        // TopRow, the bar is moved back to the row the view actually shows.
        scrollBar.ChangedPosition += () =>
        {
            _logView.TopRow = scrollBar.Position;
            if (_logView.TopRow != scrollBar.Position)
            {
                scrollBar.Position = _logView.TopRow;
            }
            _logView.SetNeedsDisplay();
        };
        // On each redraw the bar takes its size and position from the text view, so it stays in
        // step when new log text or MoveEnd changes the view.
        _logView.DrawContent += _ =>
        {
            scrollBar.Size = _logView.Lines;
            scrollBar.Position = _logView.TopRow;
        };
        _logsContainer.Add(scrollBar);

        // Wrapping depends on the view width (see FormatLogLine), so every log entry is wrapped
        // again after a terminal resize.
        Application.Resized += _ => RefreshLogView();

        _tabView.SelectedTabChanged += (_, _) =>
        {
            if (_tabView.SelectedTab?.View == _logsContainer)
            {
                _logsContainer.SetFocus();
            }
        };

        // The Apps, Overrides and Upgrade views refresh while they are being built, so building
        // them already calls the services passed to the constructor.
        var menuTab = new TabView.Tab(" Menu ", CreateMenuView());
        var logsTab = new TabView.Tab(" Logs ", _logsContainer);
        var appsTab = new TabView.Tab(" Apps ", CreateAppsView());
        var overridesTab = new TabView.Tab(" Overrides ", CreateOverridesView());
        var upgradeTab = new TabView.Tab(" Upgrade ", CreateUpgradeView());

        // Menu is selected when the tabs are added; the timeout below switches to Logs once the
        // main loop is running.
        _tabView.AddTab(menuTab, true);
        _tabView.AddTab(logsTab, false);
        _tabView.AddTab(appsTab, false);
        _tabView.AddTab(overridesTab, false);
        _tabView.AddTab(upgradeTab, false);
        
        // Returning false removes the timeout after its first run, so Logs is selected once and
        // the user's later tab choices are left alone.
        Application.MainLoop?.AddTimeout(TimeSpan.FromMilliseconds(100), _ =>
        {
            _tabView.SelectedTab = logsTab;
            _logsContainer.SetFocus();
            return false;
        });

        // Left and right arrows are marked handled at the tab view, since the Apps tab uses them
        // to move between launchers; Tab and Shift+Tab handlers in the content views change tabs
        // instead.
        _tabView.KeyDown += args =>
        {
            if (args.KeyEvent.Key == Key.CursorLeft || args.KeyEvent.Key == Key.CursorRight)
            {
                args.Handled = true;
            }
        };

        top.Add(_tabView);

        // The redirect comes last, after the UI is built; from here on, Console writes go through
        // ConsoleUIWriter instances that hold this object.
        Console.SetOut(new ConsoleUIWriter(this, false));
        Console.SetError(new ConsoleUIWriter(this, true));
    }

    /// <summary>
    /// Ends Application.Run; called directly by the Close button, and through the main loop by
    /// Ctrl+C and Stop.
    /// </summary>
    private void RequestQuit()
    {
        Application.RequestStop();
    }

    /// <summary>
    /// Stacks the app list and the output text view in the same area above a help line;
    /// ToggleAppsOutput chooses which of the two is visible, and RenderAppsContent fills the list.
    /// </summary>
    private View CreateAppsView()
    {
        var container = new View
        {
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        // CanFocus is needed on the container and the content view so the content view can hold
        // focus and receive the KeyPress events that drive selection.
        container.CanFocus = true;
        
        _appsContentView = new View
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill() - 1,
            ColorScheme = _colorScheme
        };
        _appsContentView.CanFocus = true;
        
        // Hidden at first; it takes the same space as the app list and is shown only when the
        // output toggle is on.
        _appsOutputView = new TextView
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill() - 1,
            ReadOnly = true,
            ColorScheme = _colorScheme,
            Visible = false,
            Text = "Select a running app to see output..."
        };
        
        var helpLabel = new Label(" Enter: Run/Stop | R: Refresh | ←/→: Select launcher | ↑/↓: Select app | T: Toggle output | Tab: Next tab")
        {
            X = 0,
            Y = Pos.AnchorEnd(1),
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        container.Add(_appsContentView, _appsOutputView, helpLabel);
        
        // Both views share one handler, so the arrows, Enter, R and T work whether the list or the
        // output is on screen.
        _appsContentView.KeyPress += OnAppsViewKeyPress;
        _appsOutputView.KeyPress += OnAppsViewKeyPress;
        
        RefreshAppsList();
        
        return container;
    }
    
    /// <summary>
    /// Keyboard handler for the Apps tab; every branch marks the key handled, even when the
    /// selection is already at an edge, so a key that reaches it never passes on to other views.
    /// </summary>
    private void OnAppsViewKeyPress(View.KeyEventEventArgs args)
    {
        // A key already handled elsewhere is not processed again.
        if (args.Handled) return;
        
        switch (args.KeyEvent.Key)
        {
            case Key.r:
            case Key.R:
                RefreshAppsList();
                UpdateAppOutputTab();
                args.Handled = true;
                break;
                
            case Key.Tab:
                if (_appsSplitView)
                {
                    ToggleAppsOutput();
                    args.Handled = true;
                }
                else
                {
                    NavigateToNextTab();
                    args.Handled = true;
                }
                break;
                
            case Key.Tab | Key.ShiftMask:
            case Key.BackTab:
                if (_appsSplitView)
                {
                    ToggleAppsOutput();
                    args.Handled = true;
                }
                else
                {
                    NavigateToPreviousTab();
                    args.Handled = true;
                }
                break;
                
            case Key.CursorUp:
                if (_selectedAppRow > 0)
                {
                    _selectedAppRow--;
                    // The launcher index is clamped to the new row's launcher count; for example,
                    // index 2 on a row with three launchers becomes 0 when the new row has one
                    // launcher, and 0 when it has none.
                    _selectedLauncherIndex = Math.Min(_selectedLauncherIndex, Math.Max(0, GetCurrentRowLauncherCount() - 1));
                    RefreshAppsDisplay();
                    UpdateAppOutputTab();
                    ScrollToSelectedApp();
                }
                args.Handled = true;
                break;
                
            case Key.CursorDown:
                if (_selectedAppRow < _appRows.Count - 1)
                {
                    _selectedAppRow++;
                    _selectedLauncherIndex = Math.Min(_selectedLauncherIndex, Math.Max(0, GetCurrentRowLauncherCount() - 1));
                    RefreshAppsDisplay();
                    UpdateAppOutputTab();
                    ScrollToSelectedApp();
                }
                args.Handled = true;
                break;
                
            case Key.CursorLeft:
                if (_selectedLauncherIndex > 0)
                {
                    _selectedLauncherIndex--;
                    RefreshAppsDisplay();
                    UpdateAppOutputTab();
                }
                args.Handled = true;
                break;
                
            case Key.CursorRight:
                // GetCurrentRowLauncherCount gives 0 when nothing is selected, so the upper bound
                // is -1 and the index cannot move right.
                if (_selectedLauncherIndex < GetCurrentRowLauncherCount() - 1)
                {
                    _selectedLauncherIndex++;
                    RefreshAppsDisplay();
                    UpdateAppOutputTab();
                }
                args.Handled = true;
                break;
                
            case Key.Enter:
                ToggleSelectedLauncher();
                args.Handled = true;
                break;
                
            case Key.T:
            case Key.t:
                ToggleAppsOutput();
                args.Handled = true;
                break;
        }
    }
    
    /// <summary>
    /// Flips between list and output; the output text is updated first, so the view already shows
    /// the current launcher when it appears.
    /// </summary>
    private void ToggleAppsOutput()
    {
        _appsShowingOutput = !_appsShowingOutput;
        UpdateAppOutputTab();
        UpdateAppsLayout();
    }
    
    /// <summary>
    /// Shows exactly one of the two views and gives it focus, so key presses keep reaching
    /// OnAppsViewKeyPress; it does nothing if the Apps view has not been built.
    /// </summary>
    private void UpdateAppsLayout()
    {
        if (_appsContentView == null || _appsOutputView == null)
            return;
            
        _appsContentView.Visible = !_appsShowingOutput;
        _appsOutputView.Visible = _appsShowingOutput;
        
        if (_appsShowingOutput)
        {
            _appsOutputView.SetFocus();
        }
        else
        {
            _appsContentView.SetFocus();
        }
    }
    
    /// <summary>
    /// Moves to the next tab in order and stops at the last one instead of wrapping round; the
    /// previous-tab method below stops at the first one in the same way.
    /// </summary>
    private void NavigateToNextTab()
    {
        var currentIndex = _tabView.Tabs.ToList().IndexOf(_tabView.SelectedTab);
        if (currentIndex < _tabView.Tabs.Count() - 1)
        {
            _tabView.SelectedTab = _tabView.Tabs.ElementAt(currentIndex + 1);
        }
    }
    
    private void NavigateToPreviousTab()
    {
        var currentIndex = _tabView.Tabs.ToList().IndexOf(_tabView.SelectedTab);
        if (currentIndex > 0)
        {
            _tabView.SelectedTab = _tabView.Tabs.ElementAt(currentIndex - 1);
        }
    }
    
    /// <summary>
    /// Changes the offset only when the selection is outside the visible rows; for example, with 10
    /// visible rows, offset 0 and row 12 selected, the offset becomes 3, so rows 3 to 12 are shown.
    /// </summary>
    private void ScrollToSelectedApp()
    {
        if (_appsContentView == null)
            return;
            
        var visibleHeight = _appsContentView.Bounds.Height;
        // The view has no height before its first layout, and the offset is left unchanged until
        // it does.
        if (visibleHeight <= 0)
            return;
            
        if (_selectedAppRow < _appsScrollOffset)
        {
            _appsScrollOffset = _selectedAppRow;
        }
        else if (_selectedAppRow >= _appsScrollOffset + visibleHeight)
        {
            _appsScrollOffset = _selectedAppRow - visibleHeight + 1;
        }
    }
    
    /// <summary>
    /// Launcher count of the selected row, or 0 when the row index is out of range, as it is when
    /// the list is empty.
    /// </summary>
    private int GetCurrentRowLauncherCount()
    {
        if (_selectedAppRow < 0 || _selectedAppRow >= _appRows.Count)
            return 0;
        return _appRows[_selectedAppRow].Launchers.Count;
    }
    
    /// <summary>
    /// Stops the selected launcher if it is flagged as running, otherwise starts it; it does
    /// nothing unless both indexes are in range, and any exception from the task manager is
    /// reported through AppendToOutput and not thrown.
    /// </summary>
    private void ToggleSelectedLauncher()
    {
        if (_selectedAppRow < 0 || _selectedAppRow >= _appRows.Count)
            return;
            
        var row = _appRows[_selectedAppRow];
        if (_selectedLauncherIndex < 0 || _selectedLauncherIndex >= row.Launchers.Count)
            return;
            
        var entry = row.Launchers[_selectedLauncherIndex];
        
        try
        {
            if (entry.IsRunning)
            {
                StopApp(row.App, entry.Launcher);
            }
            else
            {
                LaunchApp(row.App, entry.Launcher);
            }
        }
        catch (Exception ex)
        {
            AppendToOutput($"Error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Fills the output view for the selected launcher: the captured process output when the
    /// launcher is running, has a process id and that id is managed by the task manager, otherwise
    /// a two-line status message.
    /// </summary>
    private void UpdateAppOutputTab()
    {
        if (_appsOutputView == null)
            return;
            
        if (_selectedAppRow < 0 || _selectedAppRow >= _appRows.Count)
            return;
            
        var row = _appRows[_selectedAppRow];
        if (_selectedLauncherIndex < 0 || _selectedLauncherIndex >= row.Launchers.Count)
            return;
        
        var launcherInfo = row.Launchers[_selectedLauncherIndex];
        if (launcherInfo.IsRunning && launcherInfo.Launcher.ProcessId.HasValue && launcherInfo.IsManagedByApp)
        {
            // With no task manager, or an empty result, the view shows "No output available"; the
            // output entries are joined one per line.
            var outputEntries = _taskManager?.GetAppOutput(launcherInfo.Launcher.ProcessId.Value);
            var output = outputEntries != null && outputEntries.Any()
                ? string.Join("\n", outputEntries.Select(e => e.Output))
                : "No output available";
            
            // The text is set on the main loop, since this can run from a refresh started by a key
            // press or a click; MoveEnd scrolls to the newest output.
            Application.MainLoop?.Invoke(() =>
            {
                _appsOutputView.Text = output;
                _appsOutputView.MoveEnd();
            });
        }
        else
        {
            var statusText = launcherInfo.IsRunning
                ? (launcherInfo.IsManagedByApp ? "Managed by app - press R to refresh" : "External process - no output")
                : "Not running";
            
            Application.MainLoop?.Invoke(() =>
            {
                _appsOutputView.Text = $"{row.App.Name} / {launcherInfo.Launcher.Name}\n{statusText}";
            });
        }
    }

    /// <summary>
    /// Pushes the latest proxy config to the task manager before launching, starts the launcher
    /// under the app's name, and then rebuilds the rows; it does nothing without a task manager.
    /// </summary>
    private void LaunchApp(App.Model.Config.ConfigAppModel app, App.Model.Config.ConfigAppLauncherModel launcher)
    {
        if (_taskManager == null) return;
        
        var config = _proxyService?.GetConfig();
        if (config != null)
        {
            _taskManager.SetConfig(config);
        }
        
        AppendToOutput($"Starting {app.Name} / {launcher.Name}...");
        
        var processId = _taskManager.LaunchApp(launcher, app.Name);
        
        // The returned process id and the running flag are written onto the launcher model itself,
        // so the state is known before the list is read again.
        launcher.ProcessId = processId;
        launcher.IsRunning = true;
        
        AppendToOutput($"Started with PID {processId}");
        
        // Rebuilding the rows picks up the new process id as managed, so the launcher draws as
        // running and its output can be shown.
        RefreshAppsList();
    }

    /// <summary>
    /// Mirrors LaunchApp: it syncs the config, asks the task manager to stop the launcher, logs the
    /// step, and then rebuilds the rows.
    /// </summary>
    private void StopApp(App.Model.Config.ConfigAppModel app, App.Model.Config.ConfigAppLauncherModel launcher)
    {
        if (_taskManager == null) return;
        
        var config = _proxyService?.GetConfig();
        if (config != null)
        {
            _taskManager.SetConfig(config);
        }
        
        AppendToOutput($"Stopping {app.Name} / {launcher.Name}...");
        
        _taskManager.StopApp(launcher, app.Name);
        
        AppendToOutput("Stopped");
        
        RefreshAppsList();
    }

    /// <summary>
    /// Posted to the main loop; when an output tab view with at least one tab is set and its first
    /// tab holds a TextView, the message is added there with an HH:mm:ss stamp, otherwise it goes
    /// to the log through AppendLine.
    /// </summary>
    private void AppendToOutput(string message)
    {
        Application.MainLoop?.Invoke(() =>
        {
            if (_appOutputTabView != null && _appOutputTabView.Tabs.Any())
            {
                var tab = _appOutputTabView.Tabs.First();
                if (tab.View is TextView textView)
                {
                    var timestamp = DateTime.Now.ToString("HH:mm:ss");
                    var currentText = textView.Text?.ToString() ?? "";
                    textView.Text = $"{currentText}{timestamp} {message}\n";
                    textView.MoveEnd();
                }
            }
            else
            {
                AppendLine(message);
            }
        });
    }

    /// <summary>
    /// Rebuilds _appRows from the running-app data for the configured apps, marking each launcher
    /// as managed when its process id is among the task manager's managed ids; the old selection is
    /// kept where it still fits.
    /// </summary>
    private void RefreshAppsList()
    {
        // If any of the three services is missing, the list is emptied and drawn as "No apps
        // configured".
        if (_proxyService == null || _taskManager == null || _appService == null)
        {
            _appRows = [];
            RefreshAppsDisplay();
            return;
        }

        var previousRow = _selectedAppRow;
        var previousLauncher = _selectedLauncherIndex;

        try
        {
            var config = _proxyService.GetConfig();
            // The task manager gets the config before it is queried, so its view of the apps
            // matches the rows built here.
            _taskManager.SetConfig(config);

            var runningApps = _appService.GetRunningApps(config.Apps);
            var managedPids = _taskManager.GetManagedPids();
            
            _appRows = new List<AppRowItem>();
            
            foreach (var app in runningApps)
            {
                var launcherInfos = app.Launchers.Select(launcher =>
                {
                    // A null running flag counts as not running; a launcher without a process id
                    // is never counted as managed.
                    var isRunning = launcher.IsRunning ?? false;
                    var hasPid = launcher.ProcessId.HasValue;
                    var isManaged = hasPid && managedPids.Contains(launcher.ProcessId!.Value);
                    return new LauncherInfo
                    {
                        Launcher = launcher,
                        IsRunning = isRunning,
                        IsManagedByApp = isManaged
                    };
                }).ToList();
                
                _appRows.Add(new AppRowItem 
                { 
                    App = app, 
                    Launchers = launcherInfos
                });
            }

            // Clamps the old selection to the new list; for example, row 5 becomes row 2 when
            // three rows remain, and row 0 when none remain.
            _selectedAppRow = Math.Min(previousRow, Math.Max(0, _appRows.Count - 1));
            _selectedLauncherIndex = Math.Min(previousLauncher, Math.Max(0, GetCurrentRowLauncherCount() - 1));
        }
        catch (Exception ex)
        {
            AppendToOutput($"Error refreshing apps: {ex.Message}");
        }
        
        RefreshAppsDisplay();
    }

    /// <summary>
    /// Renders on the main loop when there is one and inline otherwise, so RenderAppsContent always
    /// runs on the UI thread or before the loop exists.
    /// </summary>
    private void RefreshAppsDisplay()
    {
        if (Application.MainLoop != null)
        {
            Application.MainLoop.Invoke(RenderAppsContent);
        }
        else
        {
            RenderAppsContent();
        }
    }
    
    /// <summary>
    /// Clears the content view and adds one label and a row of launcher buttons for each app row
    /// that falls inside the visible range, placed by the scroll offset.
    /// </summary>
    private void RenderAppsContent()
    {
        if (_appsContentView == null) return;
        
        _appsContentView.RemoveAll();
        
        var visibleHeight = _appsContentView.Bounds.Height;
        // Bounds are empty before the first layout; a height of 100 is used then, so rows still
        // get drawn on the first pass.
        if (visibleHeight <= 0) visibleHeight = 100;
        
        for (int rowIndex = 0; rowIndex < _appRows.Count; rowIndex++)
        {
            var row = _appRows[rowIndex];
            var isAppRowSelected = rowIndex == _selectedAppRow;
            
            // Screen row is the list index minus the scroll offset; with offset 3, list row 5 is
            // drawn on screen row 2, and rows 0 to 2 are skipped.
            var displayRow = rowIndex - _appsScrollOffset;
            if (displayRow >= 0 && displayRow < visibleHeight)
            {
                var appNameLabel = new Label(row.App.Name)
                {
                    X = 1,
                    Y = displayRow,
                    Width = 20,
                    ColorScheme = isAppRowSelected ? _listColorScheme : _colorScheme
                };
                _appsContentView.Add(appNameLabel);
                
                // Launcher buttons begin at column 22, just right of the 20-wide app name label,
                // and each following button starts the label's length plus 6 columns further on;
                // for example, a 6-character label at 22 puts the next button at 34.
                var launcherPosX = 22;
                for (int li = 0; li < row.Launchers.Count; li++)
                {
                    var launcherInfo = row.Launchers[li];
                    var isLauncherSelected = isAppRowSelected && li == _selectedLauncherIndex;
                    
                    // The play or stop glyph and the two spaces are part of the label text, so
                    // they count toward the spacing step at the end of the loop.
                    var label = launcherInfo.IsRunning ? $"▶  {launcherInfo.Launcher.Name}" : $"■  {launcherInfo.Launcher.Name}";
                    
                    // A selected launcher is white on dark gray when running and black on cyan
                    // when stopped; an unselected running launcher is green, and an unselected
                    // stopped one uses the main scheme.
                    var launcherColorScheme = isLauncherSelected
                        ? (launcherInfo.IsRunning ? new ColorScheme
                        {
                            Normal = Application.Driver.MakeAttribute(Color.White, Color.DarkGray),
                            Focus = Application.Driver.MakeAttribute(Color.White, Color.DarkGray),
                            HotNormal = Application.Driver.MakeAttribute(Color.White, Color.DarkGray),
                            HotFocus = Application.Driver.MakeAttribute(Color.White, Color.DarkGray)
                        } : new ColorScheme
                        {
                            Normal = Application.Driver.MakeAttribute(Color.Black, Color.Cyan),
                            Focus = Application.Driver.MakeAttribute(Color.Black, Color.Cyan),
                            HotNormal = Application.Driver.MakeAttribute(Color.Black, Color.Cyan),
                            HotFocus = Application.Driver.MakeAttribute(Color.Black, Color.Cyan)
                        })
                        : (launcherInfo.IsRunning ? new ColorScheme
                        {
                            Normal = Application.Driver.MakeAttribute(Color.Green, Color.Black),
                            Focus = Application.Driver.MakeAttribute(Color.Green, Color.Black),
                            HotNormal = Application.Driver.MakeAttribute(Color.Green, Color.Black),
                            HotFocus = Application.Driver.MakeAttribute(Color.Green, Color.Black)
                        } : _colorScheme);
                    
                    var button = new Button(label)
                    {
                        X = launcherPosX,
                        Y = displayRow,
                        ColorScheme = launcherColorScheme
                    };
                    // Buttons do not take focus, so arrow keys and Enter keep going to the content
                    // view's handler; they still react to mouse clicks.
                    button.CanFocus = false;
                    
                    // The loop indexes are copied before the lambda captures them, so each button
                    // keeps its own row and launcher instead of the final loop values.
                    var capturedRowIndex = rowIndex;
                    var capturedLauncherIndex = li;
                    button.Clicked += () =>
                    {
                        _selectedAppRow = capturedRowIndex;
                        _selectedLauncherIndex = capturedLauncherIndex;
                        ToggleSelectedLauncher();
                    };
                    _appsContentView.Add(button);
                    
                    launcherPosX += label.Length + 6;
                }
            }
        }
        
        // With no rows, a single message takes the top line.
        if (_appRows.Count == 0)
        {
            var noAppsLabel = new Label("No apps configured")
            {
                X = 1,
                Y = 0,
                ColorScheme = _colorScheme
            };
            _appsContentView.Add(noAppsLabel);
        }
        
        _appsContentView.SetNeedsDisplay();
    }

    /// <summary>
    /// Builds the Overrides tab: a focusable content view above a help line, with the key handler
    /// attached and the list filled once before the view is returned.
    /// </summary>
    private View CreateOverridesView()
    {
        var container = new View
        {
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        _overridesContentView = new View
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            Height = Dim.Fill() - 1,
            ColorScheme = _colorScheme
        };
        _overridesContentView.CanFocus = true;
        
        var helpLabel = new Label(" Enter/Space: Toggle | A: Auto | R: Refresh | ↑/↓: Navigate | Tab: Next tab")
        {
            X = 0,
            Y = Pos.AnchorEnd(1),
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        container.Add(_overridesContentView, helpLabel);
        
        _overridesContentView.KeyPress += OnOverridesKeyPress;
        
        RefreshOverridesList();
        
        return container;
    }
    
    /// <summary>
    /// Keyboard handler for the Overrides tab; Enter and Space toggle On and Off, A toggles Auto,
    /// arrows move between group rows, Tab changes tabs.
    /// </summary>
    private void OnOverridesKeyPress(View.KeyEventEventArgs args)
    {
        if (args.Handled) return;
        
        switch (args.KeyEvent.Key)
        {
            case Key.r:
            case Key.R:
                RefreshOverridesList();
                args.Handled = true;
                break;
                
            case Key.Tab:
                NavigateToNextTab();
                args.Handled = true;
                break;
                
            case Key.Tab | Key.ShiftMask:
            case Key.BackTab:
                NavigateToPreviousTab();
                args.Handled = true;
                break;
                
            case Key.CursorUp:
                args.Handled = true;
                NavigateOverrides(-1);
                break;
                
            case Key.CursorDown:
                args.Handled = true;
                NavigateOverrides(1);
                break;
                
            case Key.Enter:
            case Key.Space:
                ToggleCurrentOverride(auto: false);
                args.Handled = true;
                break;
                
            case Key.a:
            case Key.A:
                ToggleCurrentOverride(auto: true);
                args.Handled = true;
                break;
        }
    }
    
    /// <summary>
    /// Moves one step in the given direction and skips section headers; for example, in [header,
    /// g1, g2, header, g3] going down from g2 lands on g3, and going up from g1 reaches -1, so the
    /// selection stays on g1.
    /// </summary>
    private void NavigateOverrides(int direction)
    {
        var newRow = _selectedOverrideRow + direction;
        
        while (newRow >= 0 && newRow < _overrideItems.Count && _overrideItems[newRow].IsSection)
        {
            newRow += direction;
        }
        
        if (newRow >= 0 && newRow < _overrideItems.Count)
        {
            _selectedOverrideRow = newRow;
            ScrollToSelectedOverride();
            DoRenderOverridesContent();
        }
    }
    
    /// <summary>
    /// Same rule as ScrollToSelectedApp, applied to the overrides list and its own offset.
    /// </summary>
    private void ScrollToSelectedOverride()
    {
        if (_overridesContentView == null)
            return;
            
        var visibleHeight = _overridesContentView.Bounds.Height;
        if (visibleHeight <= 0)
            return;
            
        if (_selectedOverrideRow < _overridesScrollOffset)
        {
            _overridesScrollOffset = _selectedOverrideRow;
        }
        else if (_selectedOverrideRow >= _overridesScrollOffset + visibleHeight)
        {
            _overridesScrollOffset = _selectedOverrideRow - visibleHeight + 1;
        }
    }
    
    /// <summary>
    /// Only a group row can be toggled; header and message rows, and an out-of-range index, are
    /// ignored.
    /// </summary>
    private void ToggleCurrentOverride(bool auto)
    {
        if (_selectedOverrideRow < 0 || _selectedOverrideRow >= _overrideItems.Count)
            return;
            
        var item = _overrideItems[_selectedOverrideRow];
        if (item.Group == null || item.IsSection)
            return;
            
        ToggleOverrideState(item, auto);
    }

    /// <summary>
    /// Changes the group's state on a background task: the config is loaded again and the group is
    /// found by id, so the stored config is what gets edited, not the displayed item.
    /// </summary>
    private void ToggleOverrideState(OverrideGroupItem item, bool auto)
    {
        if (_proxyService == null || item.Group == null)
            return;
        
        // The service and the id are copied into locals before Task.Run, so the background work
        // uses these values even if the fields change later.
        var proxyService = _proxyService;
        var groupId = item.Group.Id;
        
        Task.Run(async () =>
        {
            try
            {
                var config = proxyService.GetConfig();
                var group = config.Groups.FirstOrDefault(g => g.Id == groupId);
                // A group that is no longer in the config is skipped silently, with no error
                // logged.
                if (group == null)
                    return;
                
                // In auto mode, Auto becomes On and any other state becomes Auto; in normal mode,
                // On becomes Off and any other state, Auto included, becomes On.
                if (auto)
                {
                    group.State = group.State == Core.Enums.GroupStateEnum.Auto
                        ? Core.Enums.GroupStateEnum.On
                        : Core.Enums.GroupStateEnum.Auto;
                }
                else
                {
                    group.State = group.State == Core.Enums.GroupStateEnum.On
                        ? Core.Enums.GroupStateEnum.Off
                        : Core.Enums.GroupStateEnum.On;
                }
                
                // The list is refreshed only after the save completes, and that refresh is posted
                // to the main loop because this code runs on a thread-pool thread.
                await proxyService.Save(config);
                
                Application.MainLoop?.Invoke(() =>
                {
                    RefreshOverridesList();
                });
            }
            catch (Exception ex)
            {
                // Failures from loading, finding or saving the config are written to the log on
                // the main loop.
                Application.MainLoop?.Invoke(() =>
                {
                    AppendLine($"Error toggling override: {ex.Message}");
                });
            }
        });
    }

    /// <summary>
    /// Rebuilds _overrideItems from the config's groups and then draws them; without a proxy
    /// service it shows one message row.
    /// </summary>
    private void RefreshOverridesList()
    {
        if (_proxyService == null)
        {
            _overrideItems = new List<OverrideGroupItem>
            {
                new() { DisplayText = "Services not available" }
            };
            RenderOverridesContent();
            return;
        }

        var previousRow = _selectedOverrideRow;

        try
        {
            var config = _proxyService.GetConfig();
            // Groups without a section go under "Other", and sections are ordered by how many
            // groups they hold, largest first.
            var grouped = config.Groups
                .GroupBy(g => g.Section ?? "Other")
                .OrderByDescending(g => g.Count());

            _overrideItems = new List<OverrideGroupItem>();

            foreach (var section in grouped)
            {
                _overrideItems.Add(new OverrideGroupItem
                {
                    DisplayText = $"── {section.Key} ({section.Count()}) ──",
                    IsSection = true
                });

                foreach (var group in section)
                {
                    _overrideItems.Add(new OverrideGroupItem
                    {
                        Group = group,
                        IsSection = false
                    });
                }
            }
            
            // Every section from GroupBy has at least one group, so the list is empty only when
            // the config has no groups at all; a message row then takes its place.
            if (_overrideItems.Count == 0)
            {
                _overrideItems.Add(new OverrideGroupItem { DisplayText = "No override groups configured" });
            }

            // The old row is clamped to the new list and then moved forward past any header; since
            // each header is followed by a group, it ends on a group or on the single message row.
            _selectedOverrideRow = Math.Min(previousRow, Math.Max(0, _overrideItems.Count - 1));
            while (_selectedOverrideRow < _overrideItems.Count && _overrideItems[_selectedOverrideRow].IsSection)
            {
                _selectedOverrideRow++;
            }
        }
        catch (Exception ex)
        {
            // On error the list becomes a single message row carrying the exception text.
            _overrideItems = new List<OverrideGroupItem>
            {
                new() { DisplayText = $"Error: {ex.Message}" }
            };
        }
        
        RenderOverridesContent();
    }
    
    /// <summary>
    /// Same main-loop dispatch as RefreshAppsDisplay, for the overrides view.
    /// </summary>
    private void RenderOverridesContent()
    {
        if (Application.MainLoop != null)
        {
            Application.MainLoop.Invoke(DoRenderOverridesContent);
        }
        else
        {
            DoRenderOverridesContent();
        }
    }
    
    /// <summary>
    /// Clears the overrides view and draws each visible item: headers and messages as plain labels,
    /// groups as a state button at column 3 followed by a name label at column 13.
    /// </summary>
    private void DoRenderOverridesContent()
    {
        if (_overridesContentView == null) return;
        
        _overridesContentView.RemoveAll();
        
        var visibleHeight = _overridesContentView.Bounds.Height;
        if (visibleHeight <= 0) visibleHeight = 100;
        
        for (int rowIndex = 0; rowIndex < _overrideItems.Count; rowIndex++)
        {
            var item = _overrideItems[rowIndex];
            var isSelected = rowIndex == _selectedOverrideRow;
            
            var displayRow = rowIndex - _overridesScrollOffset;
            if (displayRow >= 0 && displayRow < visibleHeight)
            {
                if (item.IsSection)
                {
                    var sectionLabel = new Label(item.DisplayText)
                    {
                        X = 1,
                        Y = displayRow,
                        ColorScheme = _colorScheme
                    };
                    _overridesContentView.Add(sectionLabel);
                }
                else if (item.Group != null)
                {
                    var group = item.Group;
                    
                    // Off shows blank text, and any state outside On, Off and Auto shows question
                    // marks.
                    var stateIcon = group.State switch
                    {
                        Core.Enums.GroupStateEnum.On => "ON",
                        Core.Enums.GroupStateEnum.Off => "  ",
                        Core.Enums.GroupStateEnum.Auto => "auto",
                        _ => "????"
                    };
                    
                    // The colors follow the launcher buttons: On counts as running, while Off and
                    // Auto are drawn like a stopped launcher.
                    var buttonColorScheme = isSelected
                        ? (group.State == Core.Enums.GroupStateEnum.On
                            ? new ColorScheme
                            {
                                Normal = Application.Driver.MakeAttribute(Color.White, Color.DarkGray),
                                Focus = Application.Driver.MakeAttribute(Color.White, Color.DarkGray),
                                HotNormal = Application.Driver.MakeAttribute(Color.White, Color.DarkGray),
                                HotFocus = Application.Driver.MakeAttribute(Color.White, Color.DarkGray)
                            }
                            : new ColorScheme
                            {
                                Normal = Application.Driver.MakeAttribute(Color.Black, Color.Cyan),
                                Focus = Application.Driver.MakeAttribute(Color.Black, Color.Cyan),
                                HotNormal = Application.Driver.MakeAttribute(Color.Black, Color.Cyan),
                                HotFocus = Application.Driver.MakeAttribute(Color.Black, Color.Cyan)
                            })
                        : (group.State == Core.Enums.GroupStateEnum.On
                            ? new ColorScheme
                            {
                                Normal = Application.Driver.MakeAttribute(Color.Green, Color.Black),
                                Focus = Application.Driver.MakeAttribute(Color.Green, Color.Black),
                                HotNormal = Application.Driver.MakeAttribute(Color.Green, Color.Black),
                                HotFocus = Application.Driver.MakeAttribute(Color.Green, Color.Black)
                            }
                            : _colorScheme);
                    
                    var stateButton = new Button(stateIcon)
                    {
                        X = 3,
                        Y = displayRow,
                        ColorScheme = buttonColorScheme
                    };
                    // The button does not take focus, so keys stay with the content view; a click
                    // selects its row and makes the same On or Off toggle as Enter.
                    stateButton.CanFocus = false;
                    
                    var capturedRowIndex = rowIndex;
                    stateButton.Clicked += () =>
                    {
                        _selectedOverrideRow = capturedRowIndex;
                        ToggleCurrentOverride(auto: false);
                    };
                    _overridesContentView.Add(stateButton);

                    // The group id is shown when the name is null, and a related app, if set,
                    // follows the name after an arrow.
                    var name = group.Name ?? group.Id;
                    var relatedApp = !string.IsNullOrEmpty(group.RelatedApp) ? $"  -> {group.RelatedApp}" : "";
                    var fullLabel = $"{name}{relatedApp}";
                    var groupLabel = new Label(fullLabel)
                    {
                        X = 13,
                        Y = displayRow,
                        ColorScheme = isSelected ? _listColorScheme : _colorScheme
                    };
                    _overridesContentView.Add(groupLabel);
                }
                else
                {
                    var itemLabel = new Label(item.DisplayText)
                    {
                        X = 1,
                        Y = displayRow,
                        ColorScheme = _colorScheme
                    };
                    _overridesContentView.Add(itemLabel);
                }
            }
        }
        
        _overridesContentView.SetNeedsDisplay();
    }

    /// <summary>
    /// Builds the Upgrade tab: version and status labels that RefreshVersionInfo fills, and a
    /// header label that takes the R and O keys.
    /// </summary>
    private View CreateUpgradeView()
    {
        var container = new View
        {
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        var headerLabel = new Label(" Version Information - press R to refresh")
        {
            X = 0,
            Y = 0,
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        var currentVersionLabel = new Label("Current version: checking...")
        {
            X = 2,
            Y = 2,
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        var latestVersionLabel = new Label("Latest version: checking...")
        {
            X = 2,
            Y = 3,
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        var statusLabel = new Label("")
        {
            X = 2,
            Y = 5,
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        var urlLabel = new Label("Download: https://downloads.example/app-proxy")
        {
            X = 2,
            Y = 7,
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        var keyLabel = new Label("Press O to open download page in browser")
        {
            X = 2,
            Y = 9,
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        
        container.Add(headerLabel, currentVersionLabel, latestVersionLabel, statusLabel, urlLabel, keyLabel);
        // The header is the only focusable control here, so its KeyPress handler is what receives
        // R and O.
        headerLabel.CanFocus = true;
        
        headerLabel.KeyPress += (args) =>
        {
            switch (args.KeyEvent.Key)
            {
                case Key.r:
                case Key.R:
                    RefreshVersionInfo(currentVersionLabel, latestVersionLabel, statusLabel);
                    args.Handled = true;
                    break;
                case Key.o:
                case Key.O:
                    OpenDownloadPage();
                    args.Handled = true;
                    break;
            }
        };
        
        // The first version check starts while the view is being built and finishes in the
        // background.
        RefreshVersionInfo(currentVersionLabel, latestVersionLabel, statusLabel);
        
        return container;
    }
    
    /// <summary>
    /// Fetches the current version and then the latest version on a background task, and sets each
    /// label on the main loop as soon as its value is known.
    /// </summary>
    private void RefreshVersionInfo(Label currentVersionLabel, Label latestVersionLabel, Label statusLabel)
    {
        if (_proxyService == null)
        {
            Application.MainLoop?.Invoke(() =>
            {
                currentVersionLabel.Text = "Current version: service not available";
                latestVersionLabel.Text = "Latest version: service not available";
                statusLabel.Text = "";
            });
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                var currentVersion = await _proxyService.GetVersion();
                // Versions are shown as major.minor.patch only, so any other parts of the version
                // value are left out.
                var currentFormatted = $"{currentVersion.Version.Major}.{currentVersion.Version.Minor}.{currentVersion.Version.Patch}";
                
                Application.MainLoop?.Invoke(() =>
                {
                    currentVersionLabel.Text = $"Current version: {currentFormatted}";
                });

                // A separate inner try keeps the current version on screen when only the check for
                // the latest version fails.
                try
                {
                    var latestVersion = await _proxyService.GetLatestVersion();
                    var latestFormatted = $"{latestVersion.Version.Major}.{latestVersion.Version.Minor}.{latestVersion.Version.Patch}";
                    
                    // Compares major, then minor, then patch, and treats equal versions as up to
                    // date; for example, 1.4.2 against 1.4.3 is behind, and 2.0.0 against 1.9.9 is
                    // up to date.
                    var isUpToDate = currentVersion.Version.Major != latestVersion.Version.Major
                        ? currentVersion.Version.Major > latestVersion.Version.Major
                        : currentVersion.Version.Minor != latestVersion.Version.Minor
                            ? currentVersion.Version.Minor > latestVersion.Version.Minor
                            : currentVersion.Version.Patch >= latestVersion.Version.Patch;
                    
                    Application.MainLoop?.Invoke(() =>
                    {
                        latestVersionLabel.Text = $"Latest version: {latestFormatted}";
                        statusLabel.Text = isUpToDate 
                            ? "✓ You have the latest version" 
                            : "⚠ New version available! Press O to download";
                    });
                }
                catch
                {
                    Application.MainLoop?.Invoke(() =>
                    {
                        latestVersionLabel.Text = "Latest version: unable to check (network error)";
                        statusLabel.Text = "";
                    });
                }
            }
            catch (Exception ex)
            {
                Application.MainLoop?.Invoke(() =>
                {
                    currentVersionLabel.Text = $"Current version: error - {ex.Message}";
                    latestVersionLabel.Text = "Latest version: -";
                    statusLabel.Text = "";
                });
            }
        });
    }
    
    /// <summary>
    /// Opens the download page with the platform's usual launcher: shell execute on Windows, open
    /// on macOS, and xdg-open elsewhere; any failure is written to the log.
    /// </summary>
    private void OpenDownloadPage()
    {
        try
        {
            var url = "https://downloads.example/app-proxy";
            
            // On Windows, UseShellExecute lets the shell pass the address to the default browser,
            // since the address is not an executable file.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
            }
            else
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }
        catch (Exception ex)
        {
            AppendLine($"Error opening browser: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the Menu tab with a button that clears the logs and a button that quits, above a help
    /// line.
    /// </summary>
    private View CreateMenuView()
    {
        var container = new View
        {
            Width = Dim.Fill(),
            Height = Dim.Fill(),
            ColorScheme = _colorScheme
        };
        container.CanFocus = true;

        var clearButton = new Button("Clear Logs")
        {
            X = 1,
            Y = 0,
            ColorScheme = _colorScheme
        };
        clearButton.Clicked += () =>
        {
            // Clearing takes _logLock, so it cannot interleave with AppendLine adding an entry or
            // RefreshLogView reading the list.
            lock (_logLock)
            {
                _logLines.Clear();
                _logView.Text = string.Empty;
            }
        };

        var quitButton = new Button("Close Application")
        {
            X = 1,
            Y = 1,
            ColorScheme = _colorScheme
        };
        quitButton.Clicked += RequestQuit;
        
        var helpLabel = new Label(" Enter: Select | ↑/↓: Navigate | Tab: Next tab")
        {
            X = 0,
            Y = Pos.AnchorEnd(1),
            Width = Dim.Fill(),
            ColorScheme = _colorScheme
        };

        container.Add(clearButton, quitButton, helpLabel);
        
        return container;
    }
    
    /// <summary>
    /// Can be called from any thread: the entry is stamped with the current time, the list is
    /// changed under the lock, and the redraw is posted to the main loop.
    /// </summary>
    public void AppendLine(string line)
    {
        var entry = new LogEntry(DateTime.Now, line);
        
        lock (_logLock)
        {
            _logLines.Add(entry);
            
            // Trims from the front, so the oldest entries go first and the list never holds more
            // than 10000 entries.
            while (_logLines.Count > 10000)
            {
                _logLines.RemoveAt(0);
            }
        }

        // Without a main loop the entry is only stored; it appears on the next refresh, such as a
        // resize or a filter change.
        Application.MainLoop?.Invoke(RefreshLogView);
    }

    private void ApplyFilter()
    {
        _filter = _filterField.Text.ToString() ?? string.Empty;
        RefreshLogView();
    }

    /// <summary>
    /// Rebuilds the whole log text from the stored entries under the lock, applying the filter and
    /// wrapping each entry, then scrolls to the end.
    /// </summary>
    private void RefreshLogView()
    {
        lock (_logLock)
        {
            var viewWidth = _logView.Bounds.Width;
            // A view without width has not been laid out yet; the resize handler draws again once
            // it has a size.
            if (viewWidth <= 0) return;
            
            // Wrap width is one column less than the view, but never below 20; for example, a
            // width of 5 still wraps at 20.
            var availableWidth = Math.Max(20, viewWidth - 1);
            
            var filteredEntries = _logLines.AsEnumerable();
            if (!string.IsNullOrEmpty(_filter))
            {
                // The filter is split on spaces and an entry is kept if its message contains any
                // one of the words, ignoring case; for example, "error timeout" keeps lines with
                // either word.
                var words = _filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                filteredEntries = _logLines.Where(entry =>
                    words.Any(word => entry.Message.Contains(word, StringComparison.OrdinalIgnoreCase)));
            }
            
            var formattedLines = filteredEntries.SelectMany(entry =>
                FormatLogLine(entry, availableWidth));
            
            _logView.Text = string.Join("\n", formattedLines);
            _logView.MoveEnd();
        }
    }
    
    /// <summary>
    /// Splits a message into fixed-width chunks after an HH:mm:ss stamp of 9 characters; for
    /// example, width 49 gives 40-character chunks, so a 95-character message becomes three lines
    /// of 40, 40 and 15.
    /// </summary>
    private IEnumerable<string> FormatLogLine(LogEntry entry, int availableWidth)
    {
        var timestamp = entry.Timestamp.ToString("HH:mm:ss") + " ";
        var timestampLen = timestamp.Length;
        var contentWidth = availableWidth - timestampLen;
        // The content width is at least 10, so very narrow views still make progress and lines may
        // run past the view.
        if (contentWidth < 10) contentWidth = 10;
        
        var remaining = entry.Message;
        var lines = new List<string>();
        var isFirst = true;
        
        while (remaining.Length > contentWidth)
        {
            var chunk = remaining[..contentWidth];
            if (isFirst)
            {
                lines.Add(timestamp + chunk);
                isFirst = false;
            }
            else
            {
                // Continuation lines are indented by the stamp's width, so wrapped text lines up
                // under the first line's message.
                lines.Add(new string(' ', timestampLen) + chunk);
            }
            remaining = remaining[contentWidth..];
        }
        
        // If no chunk was cut, the whole message, possibly empty, goes on the stamped first line;
        // otherwise the rest goes on an indented line.
        if (isFirst)
        {
            lines.Add(timestamp + remaining);
        }
        else
        {
            lines.Add(new string(' ', timestampLen) + remaining);
        }
        
        return lines;
    }

    /// <summary>
    /// Blocks the calling thread until RequestQuit stops the application.
    /// </summary>
    public void Run() => Application.Run();

    /// <summary>
    /// Repeated calls do nothing after the first; the console writers are restored before
    /// Application.Shutdown so that later Console writes reach the real terminal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        
        Console.SetOut(_originalConsoleOut);
        Console.SetError(_originalConsoleError);
        
        Application.Shutdown();
        Console.Clear();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Posts the quit request to the main loop, so other threads can end Run; it does nothing when
    /// no main loop exists.
    /// </summary>
    public void Stop() => Application.MainLoop?.Invoke(RequestQuit);
}
