/*
 * Runs a full-screen terminal monitor. A loop drains keyboard input, takes a fresh snapshot from
 * the sampler when the interval has elapsed, and redraws the whole screen from that snapshot about
 * every 60 ms. Each page keeps its own filter, selection index and scroll offset in fields. Its
 * Get-visible method filters and sorts the current snapshot again on every key press and every
 * draw. Risky operations take two steps: an Arm method records a PendingAction and a prompt, and
 * only a later Enter runs it in ExecutePendingAction, which then forces an immediate resample.
 * Export, copy and save commands read the same visible lists and report through the status line
 * and a bounded in-memory log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace WinBtop;

/// <summary>
/// Owns the sampler and all UI state. Key handling, sampler calls and drawing all happen inside the
/// Run loop on the calling thread, so the fields here are read and written without any locking.
/// </summary>
internal sealed class MonitorApp : IDisposable
{
    /// <summary>
    /// Dispose forwards to this sampler, which is the only disposable field of the class. It is
    /// created with synchronousInventory set to false.
    /// </summary>
    private readonly Sampler sampler = new(synchronousInventory: false);
    /// <summary>
    /// Set by q, Esc or Ctrl+C. Run tests it only at the top of each pass, so after the key the
    /// current pass still samples, draws and sleeps before the loop exits.
    /// </summary>
    private bool quit;
    /// <summary>
    /// While true, Run stops calling the sampler but keeps reading keys and redrawing the last
    /// snapshot. The header shows PAUSED in place of the interval.
    /// </summary>
    private bool paused;
    /// <summary>
    /// Toggled by h or F1. Draw paints the help box after everything else, so while this is set it
    /// covers the page and the log.
    /// </summary>
    private bool showHelp;
    /// <summary>
    /// While true, DrainInput sends every key to the filter editor. Global shortcuts, including q,
    /// have no effect until Enter or Esc ends editing.
    /// </summary>
    private bool filtering;
    /// <summary>
    /// Changes the order that GetVisibleProcesses returns, and makes DrawProcesses indent each name
    /// by the depth from GetTreeDepth.
    /// </summary>
    private bool treeMode;
    /// <summary>
    /// Picks which page Draw paints, which page handler receives keys, and which filter and
    /// selection fields the shared helpers touch. Any value that a switch does not list falls to
    /// its monitor/process branch.
    /// </summary>
    private ViewMode viewMode;
    /// <summary>
    /// Each page has a selected-row index and a scroll offset. The index points into that page's
    /// filtered and sorted list, not into the raw snapshot, so it names a different item whenever
    /// filter, sort or data change. The draw and GetSelected methods clamp it back into range.
    /// </summary>
    private int selectedProcess;
    /// <summary>
    /// Scroll offset of the process list: the index of the first process row drawn.
    /// </summary>
    private int scrollOffset;
    private int selectedUsbDevice;
    private int usbScrollOffset;
    private int selectedService;
    private int serviceScrollOffset;
    private int selectedNetworkConnection;
    private int networkScrollOffset;
    private int selectedStartupItem;
    private int startupScrollOffset;
    private int selectedEvent;
    private int eventScrollOffset;
    private int selectedDriver;
    private int driverScrollOffset;
    private int selectedTask;
    private int taskScrollOffset;
    private int selectedFirewallRule;
    private int firewallScrollOffset;
    private int selectedUser;
    private int userScrollOffset;
    /// <summary>
    /// Process sort key. Tab cycles through cpu, mem, threads, pid and name, and SortProcesses
    /// treats any other string as cpu.
    /// </summary>
    private string sortColumn = "cpu";
    /// <summary>
    /// Per-page filters: case-insensitive substring matches against several fields. Empty or
    /// whitespace-only means no filtering, because the visible-list methods test
    /// IsNullOrWhiteSpace.
    /// </summary>
    private string processFilter = "";
    private string usbFilter = "";
    private string serviceFilter = "";
    private string networkFilter = "";
    private string startupFilter = "";
    private string eventFilter = "";
    private string driverFilter = "";
    private string taskFilter = "";
    private string firewallFilter = "";
    private string userFilter = "";
    /// <summary>
    /// Copy of the active page's filter, taken when editing starts. Esc writes it back, discarding
    /// the characters typed since.
    /// </summary>
    private string filterBeforeEditing = "";
    /// <summary>
    /// Text drawn at the right end of the header row. Code assigns it directly for transient hints,
    /// and uses SetStatus when the message should also reach the live log.
    /// </summary>
    private string statusMessage = "";
    /// <summary>
    /// Backing list of the live-log box. Log trims it so that it never holds more than the newest
    /// 80 entries.
    /// </summary>
    private readonly List<LogEntry> logEntries = [];
    /// <summary>
    /// Sort direction flag. True means descending, so the process list starts with the highest CPU
    /// users.
    /// </summary>
    private bool reverseSort = true;
    /// <summary>
    /// Sampling period in milliseconds. The + and - keys move it in 250 ms steps and keep it within
    /// 250 to 10,000.
    /// </summary>
    private int intervalMs = 1000;
    /// <summary>
    /// Deadline for the next sample. DateTime.MinValue means the next loop pass samples at once;
    /// refresh keys and executed actions use this to skip the wait.
    /// </summary>
    private DateTime nextSample = DateTime.MinValue;
    /// <summary>
    /// Fixed when the object is constructed, not when Run starts. Any delay between the two
    /// shortens the roughly 2.2 second splash.
    /// </summary>
    private readonly DateTime splashUntil = DateTime.UtcNow.AddSeconds(2.2);
    /// <summary>
    /// Latest result of sampler.Read. It starts as Snapshot.Empty so every page can draw before the
    /// first sample, and it is always replaced whole.
    /// </summary>
    private Snapshot snapshot = Snapshot.Empty;
    /// <summary>
    /// Armed action waiting for confirmation. While it is non-null, DrainInput accepts only Enter
    /// (run), Esc or N (cancel), and drops every other key.
    /// </summary>
    private PendingAction? pendingAction;

    /// <summary>
    /// Returns 0 after a normal quit. Exceptions not caught by the helpers leave Run, but the
    /// finally block still restores the terminal first.
    /// </summary>
    public int Run()
    {
        // Ctrl+C is handled here so the process stays alive long enough for the finally block to
        // leave the alternate screen.
        Console.CancelKeyPress += OnCancelKeyPress;
        Console.CursorVisible = false;
        // Switches to the alternate screen buffer (?1049h), clears it (2J) and homes the cursor
        // (H). The user's normal screen and scrollback stay untouched until exit.
        Terminal.Write("\u001b[?1049h\u001b[2J\u001b[H");
        // This first log line shows in the live log once the splash ends.
        Log("PellazoTop v0.7 started");
        try
        {
            while (!quit)
            {
                // Keys are handled before sampling. A refresh key or a confirmed action that set
                // nextSample to MinValue therefore gets its fresh sample in the same pass, before
                // the draw.
                DrainInput();
                // The DateTime.UtcNow comparison keeps scheduling free of local clock changes.
                // Pausing skips reads entirely rather than moving the deadline.
                if (!paused && DateTime.UtcNow >= nextSample)
                {
                    // The sampler is told the active page before each read.
                    sampler.SetActiveView(viewMode);
                    snapshot = sampler.Read();
                    // The deadline counts from after the read returns, so a slow read stretches
                    // the real period. For example, a 1000 ms interval with a 300 ms read starts
                    // reads about 1.3 s apart.
                    nextSample = DateTime.UtcNow.AddMilliseconds(intervalMs);
                }
                // Draw runs on every pass, even without new data, so selection moves and status
                // changes appear within one loop pass.
                Draw();
                // The sleep caps the loop at roughly sixteen passes a second. It also sets how
                // late a key or a due sample can be noticed.
                Thread.Sleep(60);
            }
            return 0;
        }
        finally
        {
            // Leaves the alternate screen (?1049l), resets colors and attributes (0m) and shows
            // the cursor (?25h), undoing what Run wrote at start.
            Terminal.Write("\u001b[?1049l\u001b[0m\u001b[?25h");
            Console.CursorVisible = true;
            Console.CancelKeyPress -= OnCancelKeyPress;
        }
    }

    /// <summary>
    /// Disposes only the sampler. Terminal state is restored inside Run, not here.
    /// </summary>
    public void Dispose() => sampler.Dispose();

    /// <summary>
    /// Ctrl+C handler attached for the lifetime of Run.
    /// </summary>
    private void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        // Setting Cancel stops the runtime from ending the process, so the loop exits through quit
        // and the finally block runs.
        e.Cancel = true;
        quit = true;
    }

    /// <summary>
    /// Shows a message and also records it in the live log at the given level. Direct assignments
    /// to statusMessage elsewhere show text without logging it.
    /// </summary>
    private void SetStatus(string message, LogLevel level = LogLevel.Info)
    {
        statusMessage = message;
        Log(message, level);
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        // Log times use local time for display, while the scheduling fields use UTC.
        logEntries.Add(new LogEntry(DateTime.Now, level, message));
        // Keeps only the newest 80 entries. With 83 entries, RemoveRange(0, 3) drops the three
        // oldest, so the list behaves as a small ring.
        if (logEntries.Count > 80)
            logEntries.RemoveRange(0, logEntries.Count - 80);
    }

    /// <summary>
    /// Reads every key already buffered without blocking, so a burst of keys is applied in one pass
    /// before the next draw. Precedence: filter editing first, then a pending confirmation, then
    /// global keys, then the active page's handler.
    /// </summary>
    private void DrainInput()
    {
        while (Console.KeyAvailable)
        {
            // intercept: true keeps the pressed character from being echoed over the drawn screen.
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (filtering)
            {
                // Read once per key, because each branch below edits the filter of whichever page
                // is active.
                string currentFilter = GetCurrentFilter();
                if (key.Key == ConsoleKey.Escape)
                {
                    // Esc restores the value saved when editing began, then resets the selection
                    // so the index fits the restored list.
                    SetCurrentFilter(filterBeforeEditing);
                    filtering = false;
                    // The selection is reset on every filter change, because the old index would
                    // point at a different row of the new list.
                    ResetSelectionForCurrentView();
                    statusMessage = "Filter editing canceled";
                }
                else if (key.Key == ConsoleKey.Enter)
                {
                    // Enter keeps the text exactly as typed.
                    filtering = false;
                    ResetSelectionForCurrentView();
                    // Whitespace-only text is reported as cleared, because the list methods ignore
                    // it just like an empty filter.
                    statusMessage = string.IsNullOrWhiteSpace(GetCurrentFilter()) ? "Filter cleared" : $"Filter: {GetCurrentFilter()}";
                }
                else if (key.Key == ConsoleKey.Backspace && currentFilter.Length > 0)
                {
                    // [..^1] drops the last character: "svch" becomes "svc".
                    SetCurrentFilter(currentFilter[..^1]);
                    ResetSelectionForCurrentView();
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    SetCurrentFilter(currentFilter + key.KeyChar);
                    ResetSelectionForCurrentView();
                }
                // Skips the global and page handlers, so letters typed into a filter are never
                // treated as commands.
                continue;
            }
            // While an action is armed, every key is consumed here. Navigation therefore cannot
            // move the selection away from the armed item before the user confirms or cancels.
            if (pendingAction is not null)
            {
                if (key.Key == ConsoleKey.Enter)
                {
                    // ExecutePendingAction clears pendingAction itself before acting, so a failed
                    // action does not stay armed.
                    ExecutePendingAction();
                }
                else if (key.Key is ConsoleKey.Escape or ConsoleKey.N)
                {
                    SetStatus("Action canceled", LogLevel.Warn);
                    // The cancel message is logged at Warn level through SetStatus above.
                    pendingAction = null;
                }
                continue;
            }

            // Global keys are matched before page keys, so a page handler never sees a key that
            // one of these cases takes.
            switch (key.Key)
            {
                // Esc quits only from here. During filter editing or a pending action, it was
                // already consumed above.
                case ConsoleKey.Q or ConsoleKey.Escape: quit = true; break;
                case ConsoleKey.H or ConsoleKey.F1: showHelp = !showHelp; break;
                case ConsoleKey.Spacebar: paused = !paused; break;
                // Saves the raw snapshot, not any filtered view.
                case ConsoleKey.S: SaveSnapshot(); break;
                // Switching pages keeps each page's own filter, selection and scroll position,
                // since those are separate fields.
                case ConsoleKey.D1 or ConsoleKey.NumPad1: viewMode = ViewMode.Monitor; statusMessage = "Monitor page"; break;
                case ConsoleKey.D2 or ConsoleKey.NumPad2: viewMode = ViewMode.Usb; statusMessage = "USB page"; break;
                case ConsoleKey.D3 or ConsoleKey.NumPad3: viewMode = ViewMode.Services; statusMessage = "Services page"; break;
                case ConsoleKey.D4 or ConsoleKey.NumPad4: viewMode = ViewMode.Network; statusMessage = "Network page"; break;
                case ConsoleKey.D5 or ConsoleKey.NumPad5: viewMode = ViewMode.Startup; statusMessage = "Startup page"; break;
                case ConsoleKey.D6 or ConsoleKey.NumPad6: viewMode = ViewMode.Events; statusMessage = "Eventlog page"; break;
                case ConsoleKey.D7 or ConsoleKey.NumPad7: viewMode = ViewMode.Drivers; statusMessage = "Drivers page"; break;
                // From this case on, page switches go through SetStatus and also appear in the
                // live log. The earlier cases only set the status text.
                case ConsoleKey.D8 or ConsoleKey.NumPad8: viewMode = ViewMode.Security; SetStatus("Security page"); break;
                case ConsoleKey.D9 or ConsoleKey.NumPad9: viewMode = ViewMode.Tasks; SetStatus("Task Scheduler page"); break;
                // F9 and F10 reach the two pages beyond the nine digit keys; 0 is taken by filter
                // clearing.
                case ConsoleKey.F9: viewMode = ViewMode.Firewall; SetStatus("Firewall page"); break;
                case ConsoleKey.F10: viewMode = ViewMode.Users; SetStatus("Users/groups page"); break;
                // Clears only the active page's filter and resets that page's selection. Other
                // pages keep their filters.
                case ConsoleKey.D0 or ConsoleKey.NumPad0: SetCurrentFilter(""); ResetSelectionForCurrentView(); statusMessage = "Filter cleared"; break;
                // f, keypad Divide or the Oem2 key start editing the active page's filter.
                case ConsoleKey.F or ConsoleKey.Divide or ConsoleKey.Oem2:
                    // Saved so that Esc can restore it exactly.
                    filterBeforeEditing = GetCurrentFilter();
                    filtering = true;
                    statusMessage = "Type filter, Enter to apply, Esc to cancel";
                    break;
                // Example: 9,900 ms plus 250 would be 10,150 and is capped at 10,000. The minus
                // case floors at 250. The new interval is used from the next read onward, not for
                // the wait already scheduled.
                case ConsoleKey.Add or ConsoleKey.OemPlus: intervalMs = Math.Min(10_000, intervalMs + 250); break;
                case ConsoleKey.Subtract or ConsoleKey.OemMinus: intervalMs = Math.Max(250, intervalMs - 250); break;
                // Any key left unmatched goes to the active page's own handler.
                default: HandleViewKey(key); break;
            }
        }
    }

    /// <summary>
    /// Routes a key by page. Any view not listed, Monitor included, goes to HandleMonitorKey.
    /// </summary>
    private void HandleViewKey(ConsoleKeyInfo key)
    {
        switch (viewMode)
        {
            case ViewMode.Usb: HandleUsbKey(key); break;
            case ViewMode.Services: HandleServicesKey(key); break;
            case ViewMode.Network: HandleNetworkKey(key); break;
            case ViewMode.Startup: HandleStartupKey(key); break;
            case ViewMode.Events: HandleEventsKey(key); break;
            case ViewMode.Drivers: HandleDriversKey(key); break;
            case ViewMode.Security: HandleSecurityKey(key); break;
            case ViewMode.Tasks: HandleTasksKey(key); break;
            case ViewMode.Firewall: HandleFirewallKey(key); break;
            case ViewMode.Users: HandleUsersKey(key); break;
            default: HandleMonitorKey(key); break;
        }
    }

    /// <summary>
    /// Process-list keys. The priority, kill, kill-tree, suspend and resume keys only arm an
    /// action; nothing happens to a process until Enter reaches ExecutePendingAction.
    /// </summary>
    private void HandleMonitorKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.Tab:
                // Cycle: cpu, mem, threads, pid, name, then back to cpu. An unexpected value also
                // restarts at cpu.
                sortColumn = sortColumn switch
                {
                    "cpu" => "mem",
                    "mem" => "threads",
                    "threads" => "pid",
                    "pid" => "name",
                    _ => "cpu"
                };
                // Selection and scroll return to the top because the same index would name a
                // different process in the new order. The R reverse key below does not reset them.
                selectedProcess = 0;
                scrollOffset = 0;
                break;
            case ConsoleKey.R: reverseSort = !reverseSort; break;
            case ConsoleKey.E: ExportProcessesCsv(); break;
            case ConsoleKey.C: CopySelectedProcess(); break;
            case ConsoleKey.T:
                // Toggling the tree reorders the whole list, so the selection goes back to the
                // first row here as well.
                treeMode = !treeMode;
                selectedProcess = 0;
                scrollOffset = 0;
                statusMessage = treeMode ? "Process tree enabled" : "Process tree disabled";
                break;
            case ConsoleKey.P: ArmPriorityChange("AboveNormal"); break;
            case ConsoleKey.N: ArmPriorityChange("Normal"); break;
            case ConsoleKey.B: ArmProcessAction(PendingActionKind.KillProcessTree); break;
            case ConsoleKey.Z: ArmProcessAction(PendingActionKind.SuspendProcess); break;
            case ConsoleKey.U: ArmProcessAction(PendingActionKind.ResumeProcess); break;
            case ConsoleKey.Delete or ConsoleKey.X: ArmKillForSelectedProcess(); break;
            // K and J mirror Up and Down. Up stops at row 0.
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedProcess = Math.Max(0, selectedProcess - 1); break;
            // Max(0, Count - 1) keeps the upper bound at 0 when the list is empty. Example: with 5
            // visible rows and index 4, Down leaves it at 4.
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedProcess = Math.Min(Math.Max(0, GetVisibleProcesses().Count - 1), selectedProcess + 1); break;
            case ConsoleKey.Home: selectedProcess = 0; break;
            // Each of these keys rebuilds the visible list, which filters and sorts the whole
            // snapshot again just to find the count.
            case ConsoleKey.End: selectedProcess = Math.Max(0, GetVisibleProcesses().Count - 1); break;
            // PageUp and PageDown move ten rows regardless of how many rows the window shows.
            case ConsoleKey.PageUp: selectedProcess = Math.Max(0, selectedProcess - 10); break;
            case ConsoleKey.PageDown: selectedProcess = Math.Min(Math.Max(0, GetVisibleProcesses().Count - 1), selectedProcess + 10); break;
        }
    }

    /// <summary>
    /// Network keys. X and Delete arm killing the process that owns the selected connection; the
    /// connection itself is not closed separately.
    /// </summary>
    private void HandleNetworkKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportNetworkCsv(); break;
            case ConsoleKey.C: CopySelectedNetworkConnection(); break;
            case ConsoleKey.X or ConsoleKey.Delete: ArmKillForSelectedNetworkConnection(); break;
            case ConsoleKey.R:
                // Asks the sampler to refresh its inventory and sets nextSample to MinValue, so
                // Run reads again on its next pass.
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "Network refresh queued";
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedNetworkConnection = Math.Max(0, selectedNetworkConnection - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedNetworkConnection = Math.Min(Math.Max(0, GetVisibleNetworkConnections().Count - 1), selectedNetworkConnection + 1); break;
            case ConsoleKey.Home: selectedNetworkConnection = 0; break;
            case ConsoleKey.End: selectedNetworkConnection = Math.Max(0, GetVisibleNetworkConnections().Count - 1); break;
            case ConsoleKey.PageUp: selectedNetworkConnection = Math.Max(0, selectedNetworkConnection - 10); break;
            case ConsoleKey.PageDown: selectedNetworkConnection = Math.Min(Math.Max(0, GetVisibleNetworkConnections().Count - 1), selectedNetworkConnection + 10); break;
        }
    }

    /// <summary>
    /// Startup entries offer navigation, copy, export and refresh only; no action can be armed on
    /// this page.
    /// </summary>
    private void HandleStartupKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportStartupCsv(); break;
            case ConsoleKey.C: CopySelectedStartupItem(); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "Startup refresh queued";
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedStartupItem = Math.Max(0, selectedStartupItem - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedStartupItem = Math.Min(Math.Max(0, GetVisibleStartupItems().Count - 1), selectedStartupItem + 1); break;
            case ConsoleKey.Home: selectedStartupItem = 0; break;
            case ConsoleKey.End: selectedStartupItem = Math.Max(0, GetVisibleStartupItems().Count - 1); break;
            case ConsoleKey.PageUp: selectedStartupItem = Math.Max(0, selectedStartupItem - 10); break;
            case ConsoleKey.PageDown: selectedStartupItem = Math.Min(Math.Max(0, GetVisibleStartupItems().Count - 1), selectedStartupItem + 10); break;
        }
    }

    /// <summary>
    /// Event entries offer navigation, copy, export and refresh only; no action can be armed on
    /// this page.
    /// </summary>
    private void HandleEventsKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportEventsCsv(); break;
            case ConsoleKey.C: CopySelectedEvent(); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "Eventlog refresh queued";
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedEvent = Math.Max(0, selectedEvent - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedEvent = Math.Min(Math.Max(0, GetVisibleEvents().Count - 1), selectedEvent + 1); break;
            case ConsoleKey.Home: selectedEvent = 0; break;
            case ConsoleKey.End: selectedEvent = Math.Max(0, GetVisibleEvents().Count - 1); break;
            case ConsoleKey.PageUp: selectedEvent = Math.Max(0, selectedEvent - 10); break;
            case ConsoleKey.PageDown: selectedEvent = Math.Min(Math.Max(0, GetVisibleEvents().Count - 1), selectedEvent + 10); break;
        }
    }

    /// <summary>
    /// Driver start and stop reuse the service action kinds, so ExecutePendingAction sends the
    /// driver name through StartService and StopService.
    /// </summary>
    private void HandleDriversKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportDriversCsv(); break;
            case ConsoleKey.C: CopySelectedDriver(); break;
            case ConsoleKey.O or ConsoleKey.X or ConsoleKey.Delete: ArmDriverAction(PendingActionKind.StopService); break;
            case ConsoleKey.A: ArmDriverAction(PendingActionKind.StartService); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "Driver refresh queued";
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedDriver = Math.Max(0, selectedDriver - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedDriver = Math.Min(Math.Max(0, GetVisibleDrivers().Count - 1), selectedDriver + 1); break;
            case ConsoleKey.Home: selectedDriver = 0; break;
            case ConsoleKey.End: selectedDriver = Math.Max(0, GetVisibleDrivers().Count - 1); break;
            case ConsoleKey.PageUp: selectedDriver = Math.Max(0, selectedDriver - 10); break;
            case ConsoleKey.PageDown: selectedDriver = Math.Min(Math.Max(0, GetVisibleDrivers().Count - 1), selectedDriver + 10); break;
        }
    }

    /// <summary>
    /// The security page has no selection. C copies the whole summary text that the snapshot
    /// formats with ToDisplayText.
    /// </summary>
    private void HandleSecurityKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportSecurityCsv(); break;
            case ConsoleKey.C: CopyToClipboard(snapshot.Security.ToDisplayText(), "Copied security summary"); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "Security refresh queued";
                break;
        }
    }

    /// <summary>
    /// Tasks can be started, enabled or disabled, each only after confirmation with Enter.
    /// </summary>
    private void HandleTasksKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportTasksCsv(); break;
            case ConsoleKey.C: CopySelectedTask(); break;
            case ConsoleKey.X or ConsoleKey.S: ArmTaskAction(PendingActionKind.StartTask); break;
            case ConsoleKey.A: ArmTaskAction(PendingActionKind.EnableTask); break;
            case ConsoleKey.D or ConsoleKey.Delete: ArmTaskAction(PendingActionKind.DisableTask); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                // Unlike most other pages, these refresh messages go through SetStatus and are
                // logged.
                SetStatus("Task refresh queued");
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedTask = Math.Max(0, selectedTask - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedTask = Math.Min(Math.Max(0, GetVisibleTasks().Count - 1), selectedTask + 1); break;
            case ConsoleKey.Home: selectedTask = 0; break;
            case ConsoleKey.End: selectedTask = Math.Max(0, GetVisibleTasks().Count - 1); break;
            case ConsoleKey.PageUp: selectedTask = Math.Max(0, selectedTask - 10); break;
            case ConsoleKey.PageDown: selectedTask = Math.Min(Math.Max(0, GetVisibleTasks().Count - 1), selectedTask + 10); break;
        }
    }

    /// <summary>
    /// A arms enabling the selected rule; D, X and Delete arm disabling it. The rule is identified
    /// by its Name.
    /// </summary>
    private void HandleFirewallKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportFirewallCsv(); break;
            case ConsoleKey.C: CopySelectedFirewallRule(); break;
            case ConsoleKey.A: ArmFirewallAction(PendingActionKind.EnableFirewallRule); break;
            case ConsoleKey.D or ConsoleKey.X or ConsoleKey.Delete: ArmFirewallAction(PendingActionKind.DisableFirewallRule); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                SetStatus("Firewall refresh queued");
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedFirewallRule = Math.Max(0, selectedFirewallRule - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedFirewallRule = Math.Min(Math.Max(0, GetVisibleFirewallRules().Count - 1), selectedFirewallRule + 1); break;
            case ConsoleKey.Home: selectedFirewallRule = 0; break;
            case ConsoleKey.End: selectedFirewallRule = Math.Max(0, GetVisibleFirewallRules().Count - 1); break;
            case ConsoleKey.PageUp: selectedFirewallRule = Math.Max(0, selectedFirewallRule - 10); break;
            case ConsoleKey.PageDown: selectedFirewallRule = Math.Min(Math.Max(0, GetVisibleFirewallRules().Count - 1), selectedFirewallRule + 10); break;
        }
    }

    /// <summary>
    /// The users page only reads: navigation, copy, export and refresh.
    /// </summary>
    private void HandleUsersKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.E: ExportUsersCsv(); break;
            case ConsoleKey.C: CopySelectedUser(); break;
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                SetStatus("Users refresh queued");
                break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedUser = Math.Max(0, selectedUser - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedUser = Math.Min(Math.Max(0, GetVisibleUsers().Count - 1), selectedUser + 1); break;
            case ConsoleKey.Home: selectedUser = 0; break;
            case ConsoleKey.End: selectedUser = Math.Max(0, GetVisibleUsers().Count - 1); break;
            case ConsoleKey.PageUp: selectedUser = Math.Max(0, selectedUser - 10); break;
            case ConsoleKey.PageDown: selectedUser = Math.Min(Math.Max(0, GetVisibleUsers().Count - 1), selectedUser + 10); break;
        }
    }

    /// <summary>
    /// D, X and Delete arm disabling the selected device; A arms enabling it. Both use the device's
    /// InstanceId.
    /// </summary>
    private void HandleUsbKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.R:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "USB inventory refresh queued";
                break;
            case ConsoleKey.E: ExportUsbCsv(); break;
            case ConsoleKey.C: CopySelectedUsbDevice(); break;
            case ConsoleKey.D or ConsoleKey.X or ConsoleKey.Delete: ArmDeviceAction(PendingActionKind.DisableDevice); break;
            case ConsoleKey.A: ArmDeviceAction(PendingActionKind.EnableDevice); break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedUsbDevice = Math.Max(0, selectedUsbDevice - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedUsbDevice = Math.Min(Math.Max(0, GetVisibleUsbDevices().Count - 1), selectedUsbDevice + 1); break;
            case ConsoleKey.Home: selectedUsbDevice = 0; break;
            case ConsoleKey.End: selectedUsbDevice = Math.Max(0, GetVisibleUsbDevices().Count - 1); break;
            case ConsoleKey.PageUp: selectedUsbDevice = Math.Max(0, selectedUsbDevice - 10); break;
            case ConsoleKey.PageDown: selectedUsbDevice = Math.Min(Math.Max(0, GetVisibleUsbDevices().Count - 1), selectedUsbDevice + 10); break;
        }
    }

    /// <summary>
    /// Tab refreshes on this page because R is taken by restart, unlike the other pages where R
    /// refreshes.
    /// </summary>
    private void HandleServicesKey(ConsoleKeyInfo key)
    {
        switch (key.Key)
        {
            case ConsoleKey.Tab:
                sampler.RefreshInventory();
                nextSample = DateTime.MinValue;
                statusMessage = "Service refresh queued";
                break;
            // O, X and Delete all arm a stop of the selected service.
            case ConsoleKey.O or ConsoleKey.X or ConsoleKey.Delete: ArmServiceAction(PendingActionKind.StopService); break;
            case ConsoleKey.R: ArmServiceAction(PendingActionKind.RestartService); break;
            case ConsoleKey.A: ArmServiceAction(PendingActionKind.StartService); break;
            case ConsoleKey.E: ExportServicesCsv(); break;
            case ConsoleKey.C: CopySelectedService(); break;
            case ConsoleKey.K or ConsoleKey.UpArrow: selectedService = Math.Max(0, selectedService - 1); break;
            case ConsoleKey.J or ConsoleKey.DownArrow: selectedService = Math.Min(Math.Max(0, GetVisibleServices().Count - 1), selectedService + 1); break;
            case ConsoleKey.Home: selectedService = 0; break;
            case ConsoleKey.End: selectedService = Math.Max(0, GetVisibleServices().Count - 1); break;
            case ConsoleKey.PageUp: selectedService = Math.Max(0, selectedService - 10); break;
            case ConsoleKey.PageDown: selectedService = Math.Min(Math.Max(0, GetVisibleServices().Count - 1), selectedService + 10); break;
        }
    }

    /// <summary>
    /// Maps the active page to its filter field. Monitor and any page without its own field,
    /// Security among them, use processFilter.
    /// </summary>
    private string GetCurrentFilter() => viewMode switch
    {
        ViewMode.Usb => usbFilter,
        ViewMode.Services => serviceFilter,
        ViewMode.Network => networkFilter,
        ViewMode.Startup => startupFilter,
        ViewMode.Events => eventFilter,
        ViewMode.Drivers => driverFilter,
        ViewMode.Tasks => taskFilter,
        ViewMode.Firewall => firewallFilter,
        ViewMode.Users => userFilter,
        _ => processFilter
    };

    /// <summary>
    /// Must map pages exactly as GetCurrentFilter does, so that Esc restores the same field that
    /// editing changed.
    /// </summary>
    private void SetCurrentFilter(string value)
    {
        switch (viewMode)
        {
            case ViewMode.Usb: usbFilter = value; break;
            case ViewMode.Services: serviceFilter = value; break;
            case ViewMode.Network: networkFilter = value; break;
            case ViewMode.Startup: startupFilter = value; break;
            case ViewMode.Events: eventFilter = value; break;
            case ViewMode.Drivers: driverFilter = value; break;
            case ViewMode.Tasks: taskFilter = value; break;
            case ViewMode.Firewall: firewallFilter = value; break;
            case ViewMode.Users: userFilter = value; break;
            default: processFilter = value; break;
        }
    }

    /// <summary>
    /// Zeroes only the active page's selection index and scroll offset, with the same page mapping
    /// as the filter helpers.
    /// </summary>
    private void ResetSelectionForCurrentView()
    {
        switch (viewMode)
        {
            case ViewMode.Usb: selectedUsbDevice = 0; usbScrollOffset = 0; break;
            case ViewMode.Services: selectedService = 0; serviceScrollOffset = 0; break;
            case ViewMode.Network: selectedNetworkConnection = 0; networkScrollOffset = 0; break;
            case ViewMode.Startup: selectedStartupItem = 0; startupScrollOffset = 0; break;
            case ViewMode.Events: selectedEvent = 0; eventScrollOffset = 0; break;
            case ViewMode.Drivers: selectedDriver = 0; driverScrollOffset = 0; break;
            case ViewMode.Tasks: selectedTask = 0; taskScrollOffset = 0; break;
            case ViewMode.Firewall: selectedFirewallRule = 0; firewallScrollOffset = 0; break;
            case ViewMode.Users: selectedUser = 0; userScrollOffset = 0; break;
            default: selectedProcess = 0; scrollOffset = 0; break;
        }
    }

    /// <summary>
    /// Serializes the whole current snapshot with System.Text.Json, indented. The file goes into
    /// the current working directory, named by local time to the second.
    /// </summary>
    private void SaveSnapshot()
    {
        try
        {
            string path = $"winbtop-snapshot-{DateTime.Now:yyyyMMdd-HHmmss}.json";
            JsonSerializerOptions options = new() { WriteIndented = true };
            // WriteAllText replaces an existing file of that name, so two saves within the same
            // second write the same path.
            File.WriteAllText(path, JsonSerializer.Serialize(snapshot, options));
            SetStatus($"Saved {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            SetStatus($"Could not save snapshot: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Exports the visible list in on-screen order, so the active filter, sort direction and tree
    /// ordering all apply.
    /// </summary>
    private void ExportProcessesCsv()
    {
        try
        {
            string path = $"winbtop-processes-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            // The header and each row must keep the same column order. Text fields are quoted
            // through Csv, while numbers and booleans are written bare.
            List<string> rows = ["PID,ParentPID,Name,CPUPercent,MemoryBytes,Threads,Handles,Priority,Responding,StartTime,Path"];
            // CPU is formatted with the invariant culture, so the decimal separator is always a
            // dot and cannot clash with the comma delimiter.
            rows.AddRange(GetVisibleProcesses().Select(p => string.Join(',',
                p.Pid, p.ParentPid, Csv(p.Name), p.CpuPercent.ToString("0.00", CultureInfo.InvariantCulture),
                p.MemoryBytes, p.ThreadCount, p.HandleCount, Csv(p.Priority), p.Responding,
                Csv(p.StartTime?.ToString("O") ?? ""), Csv(p.Path ?? ""))));
            // Written as UTF-8 with a byte-order mark at the start of the file.
            File.WriteAllLines(path, rows, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            SetStatus($"Exported {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            SetStatus($"Could not export CSV: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Devices and drivers share one file, told apart by the Kind column. Columns that do not apply
    /// to a kind are left empty so both fit the same header.
    /// </summary>
    private void ExportUsbCsv()
    {
        try
        {
            string path = $"winbtop-usb-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            List<string> rows = ["Kind,Name,Status,Class,Present,Provider,Version,InfName,InstanceOrDeviceId"];
            // Device rows follow the USB filter and the on-screen order.
            rows.AddRange(GetVisibleUsbDevices().Select(d => string.Join(',', "Device", Csv(d.Name), Csv(d.Status), Csv(d.Class), d.Present, "", "", "", Csv(d.InstanceId))));
            // Driver rows are not filtered: every entry of snapshot.UsbDrivers is written,
            // whatever the USB filter.
            rows.AddRange(snapshot.UsbDrivers.Select(d => string.Join(',', "Driver", Csv(d.DeviceName), "", Csv(d.DeviceClass), "", Csv(d.Provider), Csv(d.Version), Csv(d.InfName), Csv(d.DeviceId))));
            File.WriteAllLines(path, rows, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            SetStatus($"Exported {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            SetStatus($"Could not export USB CSV: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// One row per visible service. DependsOn and DependedOnBy each go into a single quoted field.
    /// </summary>
    private void ExportServicesCsv()
    {
        try
        {
            string path = $"mandytop-services-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            List<string> rows = ["Name,DisplayName,State,StartMode,AcceptStop,ProcessId,DependsOn,DependedOnBy,Path"];
            rows.AddRange(GetVisibleServices().Select(s => string.Join(',', Csv(s.Name), Csv(s.DisplayName), Csv(s.State), Csv(s.StartMode), s.AcceptStop, s.ProcessId, Csv(s.DependsOn), Csv(s.DependedOnBy), Csv(s.Path ?? ""))));
            File.WriteAllLines(path, rows, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            SetStatus($"Exported {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            SetStatus($"Could not export services CSV: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Same pattern as the other single-list exports: a name prefix, a header and one
    /// already-joined line per visible item, handed to ExportCsv.
    /// </summary>
    private void ExportNetworkCsv() => ExportCsv("mandytop-network",
        "Protocol,State,Local,Remote,PID,Process",
        GetVisibleNetworkConnections().Select(c => string.Join(',', Csv(c.Protocol), Csv(c.State),
            Csv(c.LocalEndpoint), Csv(c.RemoteEndpoint), c.ProcessId, Csv(c.ProcessName))));

    /// <summary>
    /// One row per visible startup entry, in the page's source-then-name order.
    /// </summary>
    private void ExportStartupCsv() => ExportCsv("mandytop-startup",
        "Name,Source,Location,Command",
        GetVisibleStartupItems().Select(i => string.Join(',', Csv(i.Name), Csv(i.Source),
            Csv(i.Location), Csv(i.Command))));

    /// <summary>
    /// Event times use the round-trip "O" format; a missing time becomes a quoted empty field.
    /// </summary>
    private void ExportEventsCsv() => ExportCsv("mandytop-events",
        "TimeCreated,LogName,Level,Provider,Id,Message",
        GetVisibleEvents().Select(e => string.Join(',', Csv(e.TimeCreated?.ToString("O") ?? ""),
            Csv(e.LogName), Csv(e.Level), Csv(e.Provider), e.Id, Csv(e.Message))));

    /// <summary>
    /// A null driver path becomes a quoted empty field.
    /// </summary>
    private void ExportDriversCsv() => ExportCsv("mandytop-drivers",
        "Name,DisplayName,State,StartMode,Path",
        GetVisibleDrivers().Select(d => string.Join(',', Csv(d.Name), Csv(d.DisplayName),
            Csv(d.State), Csv(d.StartMode), Csv(d.Path ?? ""))));

    /// <summary>
    /// Writes one name/value line per summary field. The signature age and the pending-reboot flag
    /// are unquoted; the other values go through Csv.
    /// </summary>
    private void ExportSecurityCsv()
    {
        SecuritySnapshot security = snapshot.Security;
        string[] rows =
        [
            "DefenderRealTime," + Csv(security.DefenderRealTime),
            "DefenderAntivirus," + Csv(security.DefenderAntivirus),
            $"DefenderSignatureAge,{security.DefenderSignatureAgeDays}",
            "FirewallDomain," + Csv(security.FirewallDomain),
            "FirewallPrivate," + Csv(security.FirewallPrivate),
            "FirewallPublic," + Csv(security.FirewallPublic),
            "LatestHotFix," + Csv(security.LatestHotFix),
            $"PendingReboot,{security.PendingReboot}",
            "GpuSummary," + Csv(security.GpuSummary),
            "ThermalSummary," + Csv(security.ThermalSummary)
        ];
        // The array goes through the same writer, which adds the Name,Value header.
        ExportCsv("mandytop-security", "Name,Value", rows);
    }

    /// <summary>
    /// LastRunTime and NextRunTime use "O" format, and missing times become empty quoted fields.
    /// </summary>
    private void ExportTasksCsv() => ExportCsv("mandytop-tasks",
        "TaskPath,TaskName,State,Enabled,LastRunTime,NextRunTime,Action",
        GetVisibleTasks().Select(t => string.Join(',', Csv(t.TaskPath), Csv(t.TaskName),
            Csv(t.State), t.Enabled, Csv(t.LastRunTime?.ToString("O") ?? ""),
            Csv(t.NextRunTime?.ToString("O") ?? ""), Csv(t.Action))));

    /// <summary>
    /// One row per visible rule. Enabled is written as a bare boolean.
    /// </summary>
    private void ExportFirewallCsv() => ExportCsv("mandytop-firewall",
        "Name,DisplayName,Enabled,Direction,Action,Profile,Group",
        GetVisibleFirewallRules().Select(r => string.Join(',', Csv(r.Name), Csv(r.DisplayName),
            r.Enabled, Csv(r.Direction), Csv(r.Action), Csv(r.Profile), Csv(r.Group))));

    /// <summary>
    /// One row per visible user or group. Missing LastLogon and Description values become empty
    /// quoted fields.
    /// </summary>
    private void ExportUsersCsv() => ExportCsv("mandytop-users",
        "Kind,Name,Enabled,IsAdmin,LastLogon,Description,Members",
        GetVisibleUsers().Select(u => string.Join(',', Csv(u.Kind), Csv(u.Name), u.Enabled,
            u.IsAdmin, Csv(u.LastLogon?.ToString("O") ?? ""), Csv(u.Description ?? ""),
            Csv(u.Members))));

    /// <summary>
    /// Shared writer. Concat puts the header before the rows without copying them, and the row
    /// projections run while WriteAllLines enumerates them. The file name is the prefix plus local
    /// time to the second, in the working directory.
    /// </summary>
    private void ExportCsv(string prefix, string header, IEnumerable<string> rows)
    {
        try
        {
            string path = $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
            // new UTF8Encoding(true) emits the same byte-order mark as the explicit
            // encoderShouldEmitUTF8Identifier form above.
            File.WriteAllLines(path, new[] { header }.Concat(rows), new UTF8Encoding(true));
            SetStatus($"Exported {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            SetStatus($"Could not export CSV: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Copies the executable path by piping it into clip.exe, with the same steps as
    /// CopyToClipboard. It reports only through statusMessage, so neither success nor failure is
    /// logged.
    /// </summary>
    private void CopySelectedProcess()
    {
        ProcessSnapshot? maybeProcess = GetSelectedProcess();
        if (maybeProcess is null)
        {
            statusMessage = "No process selected";
            return;
        }

        try
        {
            ProcessSnapshot process = maybeProcess.Value;
            // Falls back to name and PID when the path is null. For example, a process named
            // worker with PID 912 copies "worker (PID 912)".
            string text = process.Path ?? $"{process.Name} (PID {process.Pid})";
            using Process clip = Process.Start(new ProcessStartInfo("clip.exe")
            {
                RedirectStandardInput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("clip.exe could not be started");
            clip.StandardInput.Write(text);
            // Closing standard input marks the end of the text so clip.exe can finish.
            // WaitForExit(2000) then waits at most two seconds and returns either way.
            clip.StandardInput.Close();
            clip.WaitForExit(2000);
            statusMessage = $"Copied PID {process.Pid} details";
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            statusMessage = $"Could not copy: {ex.Message}";
        }
    }

    /// <summary>
    /// Copies the InstanceId, the same value that device actions use as their Id.
    /// </summary>
    private void CopySelectedUsbDevice()
    {
        UsbDeviceSnapshot? device = GetSelectedUsbDevice();
        if (device is null)
        {
            statusMessage = "No USB device selected";
            return;
        }
        CopyToClipboard(device.Value.InstanceId, "Copied USB instance ID");
    }

    /// <summary>
    /// Copies the service key Name, which is also what service actions use as their Id.
    /// </summary>
    private void CopySelectedService()
    {
        ServiceSnapshot? service = GetSelectedService();
        if (service is null)
        {
            statusMessage = "No service selected";
            return;
        }
        CopyToClipboard(service.Value.Name, $"Copied service name {service.Value.Name}");
    }

    /// <summary>
    /// Copies one line in the form "Protocol Local -&gt; Remote PID n".
    /// </summary>
    private void CopySelectedNetworkConnection()
    {
        NetworkConnectionSnapshot? connection = GetSelectedNetworkConnection();
        if (connection is null)
        {
            statusMessage = "No network connection selected";
            return;
        }
        CopyToClipboard($"{connection.Value.Protocol} {connection.Value.LocalEndpoint} -> {connection.Value.RemoteEndpoint} PID {connection.Value.ProcessId}",
            "Copied network connection");
    }

    /// <summary>
    /// Copies the startup command line, not the entry's name.
    /// </summary>
    private void CopySelectedStartupItem()
    {
        StartupItemSnapshot? item = GetSelectedStartupItem();
        if (item is null)
        {
            statusMessage = "No startup item selected";
            return;
        }
        CopyToClipboard(item.Value.Command, $"Copied startup command {item.Value.Name}");
    }

    /// <summary>
    /// Builds one line: time in "O" format, log, level, provider, id and message. A null time
    /// formats as empty, so the line then starts with a space.
    /// </summary>
    private void CopySelectedEvent()
    {
        EventSnapshot? eventEntry = GetSelectedEvent();
        if (eventEntry is null)
        {
            statusMessage = "No event selected";
            return;
        }
        CopyToClipboard($"{eventEntry.Value.TimeCreated:O} {eventEntry.Value.LogName} {eventEntry.Value.Level} {eventEntry.Value.Provider} {eventEntry.Value.Id}: {eventEntry.Value.Message}",
            "Copied event");
    }

    /// <summary>
    /// Copies the driver Name, the same value that driver actions use as their Id.
    /// </summary>
    private void CopySelectedDriver()
    {
        DriverSnapshot? driver = GetSelectedDriver();
        if (driver is null)
        {
            statusMessage = "No driver selected";
            return;
        }
        CopyToClipboard(driver.Value.Name, $"Copied driver name {driver.Value.Name}");
    }

    /// <summary>
    /// Path and name are joined without a separator, the same way the tasks page shows them.
    /// </summary>
    private void CopySelectedTask()
    {
        ScheduledTaskSnapshot? task = GetSelectedTask();
        if (task is null)
        {
            SetStatus("No task selected", LogLevel.Warn);
            return;
        }
        CopyToClipboard(task.Value.TaskPath + task.Value.TaskName, $"Copied task {task.Value.TaskName}");
    }

    /// <summary>
    /// Copies the rule's Name, while the status message shows its DisplayName.
    /// </summary>
    private void CopySelectedFirewallRule()
    {
        FirewallRuleSnapshot? rule = GetSelectedFirewallRule();
        if (rule is null)
        {
            SetStatus("No firewall rule selected", LogLevel.Warn);
            return;
        }
        CopyToClipboard(rule.Value.Name, $"Copied firewall rule {rule.Value.DisplayName}");
    }

    /// <summary>
    /// A null LastLogon prints as "lastLogon=" with nothing after it.
    /// </summary>
    private void CopySelectedUser()
    {
        LocalUserSnapshot? user = GetSelectedUser();
        if (user is null)
        {
            SetStatus("No user/group selected", LogLevel.Warn);
            return;
        }
        CopyToClipboard($"{user.Value.Kind} {user.Value.Name} admin={user.Value.IsAdmin} enabled={user.Value.Enabled} lastLogon={user.Value.LastLogon}",
            $"Copied {user.Value.Name}");
    }

    /// <summary>
    /// Starts clip.exe with no window and with redirected standard input. A null from Process.Start
    /// becomes InvalidOperationException, so one catch handles that and the Win32Exception thrown
    /// when the program cannot be started.
    /// </summary>
    private void CopyToClipboard(string value, string successMessage)
    {
        try
        {
            using Process clip = Process.Start(new ProcessStartInfo("clip.exe") { RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true })
                ?? throw new InvalidOperationException("clip.exe could not be started");
            clip.StandardInput.Write(value);
            clip.StandardInput.Close();
            clip.WaitForExit(2000);
            // Success and failure both go through SetStatus, so clipboard results appear in the
            // live log.
            SetStatus(successMessage);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetStatus($"Could not copy: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Always quotes the field and doubles any embedded quote. For example, He said "hi" becomes
    /// "He said ""hi""". Commas and line breaks then stay inside one field.
    /// </summary>
    private static string Csv(string value) => $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    /// <summary>
    /// Shows "none" for empty or whitespace-only text in the detail lines.
    /// </summary>
    private static string Blank(string value) => string.IsNullOrWhiteSpace(value) ? "none" : value;

    /// <summary>
    /// Each call builds a new list from the current snapshot. The filter checks name, status, class
    /// and instance id.
    /// </summary>
    private List<UsbDeviceSnapshot> GetVisibleUsbDevices()
    {
        IEnumerable<UsbDeviceSnapshot> filtered = snapshot.UsbDevices;
        if (!string.IsNullOrWhiteSpace(usbFilter))
        {
            filtered = filtered.Where(d =>
                d.Name.Contains(usbFilter, StringComparison.OrdinalIgnoreCase)
                || d.Status.Contains(usbFilter, StringComparison.OrdinalIgnoreCase)
                || d.Class.Contains(usbFilter, StringComparison.OrdinalIgnoreCase)
                || d.InstanceId.Contains(usbFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Present devices come first (descending puts true before false), then class and name.
        // String ordering uses the default comparer, which is culture-sensitive.
        return filtered
            .OrderByDescending(d => d.Present)
            .ThenBy(d => d.Class)
            .ThenBy(d => d.Name)
            .ToList();
    }

    /// <summary>
    /// The filter checks name, display name, state and start mode.
    /// </summary>
    private List<ServiceSnapshot> GetVisibleServices()
    {
        IEnumerable<ServiceSnapshot> filtered = snapshot.Services;
        if (!string.IsNullOrWhiteSpace(serviceFilter))
        {
            filtered = filtered.Where(s =>
                s.Name.Contains(serviceFilter, StringComparison.OrdinalIgnoreCase)
                || s.DisplayName.Contains(serviceFilter, StringComparison.OrdinalIgnoreCase)
                || s.State.Contains(serviceFilter, StringComparison.OrdinalIgnoreCase)
                || s.StartMode.Contains(serviceFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Running services come first, with the state compared case-insensitively, then by name.
        return filtered
            .OrderByDescending(s => string.Equals(s.State, "Running", StringComparison.OrdinalIgnoreCase))
            .ThenBy(s => s.Name)
            .ToList();
    }

    /// <summary>
    /// Besides the text fields, the filter also matches the PID as invariant text. For example,
    /// "44" matches PIDs 44, 1440 and 8844.
    /// </summary>
    private List<NetworkConnectionSnapshot> GetVisibleNetworkConnections()
    {
        IEnumerable<NetworkConnectionSnapshot> filtered = snapshot.NetworkConnections;
        if (!string.IsNullOrWhiteSpace(networkFilter))
        {
            filtered = filtered.Where(c =>
                c.Protocol.Contains(networkFilter, StringComparison.OrdinalIgnoreCase)
                || c.State.Contains(networkFilter, StringComparison.OrdinalIgnoreCase)
                || c.LocalEndpoint.Contains(networkFilter, StringComparison.OrdinalIgnoreCase)
                || c.RemoteEndpoint.Contains(networkFilter, StringComparison.OrdinalIgnoreCase)
                || c.ProcessName.Contains(networkFilter, StringComparison.OrdinalIgnoreCase)
                || c.ProcessId.ToString(CultureInfo.InvariantCulture).Contains(networkFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Established connections come first, then by process name and remote endpoint.
        return filtered
            .OrderByDescending(c => string.Equals(c.State, "Established", StringComparison.OrdinalIgnoreCase))
            .ThenBy(c => c.ProcessName)
            .ThenBy(c => c.RemoteEndpoint)
            .ToList();
    }

    /// <summary>
    /// The filter checks name, source, location and command.
    /// </summary>
    private List<StartupItemSnapshot> GetVisibleStartupItems()
    {
        IEnumerable<StartupItemSnapshot> filtered = snapshot.StartupItems;
        if (!string.IsNullOrWhiteSpace(startupFilter))
        {
            filtered = filtered.Where(i =>
                i.Name.Contains(startupFilter, StringComparison.OrdinalIgnoreCase)
                || i.Source.Contains(startupFilter, StringComparison.OrdinalIgnoreCase)
                || i.Location.Contains(startupFilter, StringComparison.OrdinalIgnoreCase)
                || i.Command.Contains(startupFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Grouped by source, then by name within each source.
        return filtered.OrderBy(i => i.Source).ThenBy(i => i.Name).ToList();
    }

    /// <summary>
    /// The filter also matches the numeric event id as text.
    /// </summary>
    private List<EventSnapshot> GetVisibleEvents()
    {
        IEnumerable<EventSnapshot> filtered = snapshot.Events;
        if (!string.IsNullOrWhiteSpace(eventFilter))
        {
            filtered = filtered.Where(e =>
                e.LogName.Contains(eventFilter, StringComparison.OrdinalIgnoreCase)
                || e.Level.Contains(eventFilter, StringComparison.OrdinalIgnoreCase)
                || e.Provider.Contains(eventFilter, StringComparison.OrdinalIgnoreCase)
                || e.Message.Contains(eventFilter, StringComparison.OrdinalIgnoreCase)
                || e.Id.ToString(CultureInfo.InvariantCulture).Contains(eventFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Newest first. Events without a time sort as DateTime.MinValue and sink to the end.
        return filtered.OrderByDescending(e => e.TimeCreated ?? DateTime.MinValue).ToList();
    }

    /// <summary>
    /// Path may be null and counts as empty text when matching.
    /// </summary>
    private List<DriverSnapshot> GetVisibleDrivers()
    {
        IEnumerable<DriverSnapshot> filtered = snapshot.Drivers;
        if (!string.IsNullOrWhiteSpace(driverFilter))
        {
            filtered = filtered.Where(d =>
                d.Name.Contains(driverFilter, StringComparison.OrdinalIgnoreCase)
                || d.DisplayName.Contains(driverFilter, StringComparison.OrdinalIgnoreCase)
                || d.State.Contains(driverFilter, StringComparison.OrdinalIgnoreCase)
                || d.StartMode.Contains(driverFilter, StringComparison.OrdinalIgnoreCase)
                || (d.Path ?? "").Contains(driverFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Running drivers come first, then by name.
        return filtered.OrderByDescending(d => string.Equals(d.State, "Running", StringComparison.OrdinalIgnoreCase)).ThenBy(d => d.Name).ToList();
    }

    /// <summary>
    /// The filter checks name, path, state and action.
    /// </summary>
    private List<ScheduledTaskSnapshot> GetVisibleTasks()
    {
        IEnumerable<ScheduledTaskSnapshot> filtered = snapshot.ScheduledTasks;
        if (!string.IsNullOrWhiteSpace(taskFilter))
        {
            filtered = filtered.Where(t =>
                t.TaskName.Contains(taskFilter, StringComparison.OrdinalIgnoreCase)
                || t.TaskPath.Contains(taskFilter, StringComparison.OrdinalIgnoreCase)
                || t.State.Contains(taskFilter, StringComparison.OrdinalIgnoreCase)
                || t.Action.Contains(taskFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Running tasks come first, then by path and name, so tasks in one folder stay together.
        return filtered
            .OrderByDescending(t => string.Equals(t.State, "Running", StringComparison.OrdinalIgnoreCase))
            .ThenBy(t => t.TaskPath)
            .ThenBy(t => t.TaskName)
            .ToList();
    }

    /// <summary>
    /// The filter checks six text fields but not the Enabled flag.
    /// </summary>
    private List<FirewallRuleSnapshot> GetVisibleFirewallRules()
    {
        IEnumerable<FirewallRuleSnapshot> filtered = snapshot.FirewallRules;
        if (!string.IsNullOrWhiteSpace(firewallFilter))
        {
            filtered = filtered.Where(r =>
                r.Name.Contains(firewallFilter, StringComparison.OrdinalIgnoreCase)
                || r.DisplayName.Contains(firewallFilter, StringComparison.OrdinalIgnoreCase)
                || r.Direction.Contains(firewallFilter, StringComparison.OrdinalIgnoreCase)
                || r.Action.Contains(firewallFilter, StringComparison.OrdinalIgnoreCase)
                || r.Profile.Contains(firewallFilter, StringComparison.OrdinalIgnoreCase)
                || r.Group.Contains(firewallFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Enabled rules come first, then by direction, then by display name.
        return filtered
            .OrderByDescending(r => r.Enabled)
            .ThenBy(r => r.Direction)
            .ThenBy(r => r.DisplayName)
            .ToList();
    }

    /// <summary>
    /// Description may be null and counts as empty text. Members is searched as one string.
    /// </summary>
    private List<LocalUserSnapshot> GetVisibleUsers()
    {
        IEnumerable<LocalUserSnapshot> filtered = snapshot.LocalUsers;
        if (!string.IsNullOrWhiteSpace(userFilter))
        {
            filtered = filtered.Where(u =>
                u.Kind.Contains(userFilter, StringComparison.OrdinalIgnoreCase)
                || u.Name.Contains(userFilter, StringComparison.OrdinalIgnoreCase)
                || (u.Description ?? "").Contains(userFilter, StringComparison.OrdinalIgnoreCase)
                || u.Members.Contains(userFilter, StringComparison.OrdinalIgnoreCase));
        }
        // Admin entries come first, then by kind and name.
        return filtered
            .OrderByDescending(u => u.IsAdmin)
            .ThenBy(u => u.Kind)
            .ThenBy(u => u.Name)
            .ToList();
    }

    /// <summary>
    /// Returns null when nothing is visible. Otherwise it clamps the stored index into range and
    /// writes it back, so a list that shrank moves the selection to its last row: index 9 with 4
    /// matches becomes 3.
    /// </summary>
    private UsbDeviceSnapshot? GetSelectedUsbDevice()
    {
        List<UsbDeviceSnapshot> devices = GetVisibleUsbDevices();
        if (devices.Count is 0)
            return null;
        selectedUsbDevice = Math.Clamp(selectedUsbDevice, 0, devices.Count - 1);
        return devices[selectedUsbDevice];
    }

    /// <summary>
    /// Same clamp-and-store pattern as GetSelectedUsbDevice, over the visible services.
    /// </summary>
    private ServiceSnapshot? GetSelectedService()
    {
        List<ServiceSnapshot> services = GetVisibleServices();
        if (services.Count is 0)
            return null;
        selectedService = Math.Clamp(selectedService, 0, services.Count - 1);
        return services[selectedService];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible connections.
    /// </summary>
    private NetworkConnectionSnapshot? GetSelectedNetworkConnection()
    {
        List<NetworkConnectionSnapshot> connections = GetVisibleNetworkConnections();
        if (connections.Count is 0)
            return null;
        selectedNetworkConnection = Math.Clamp(selectedNetworkConnection, 0, connections.Count - 1);
        return connections[selectedNetworkConnection];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible startup entries.
    /// </summary>
    private StartupItemSnapshot? GetSelectedStartupItem()
    {
        List<StartupItemSnapshot> items = GetVisibleStartupItems();
        if (items.Count is 0)
            return null;
        selectedStartupItem = Math.Clamp(selectedStartupItem, 0, items.Count - 1);
        return items[selectedStartupItem];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible events.
    /// </summary>
    private EventSnapshot? GetSelectedEvent()
    {
        List<EventSnapshot> events = GetVisibleEvents();
        if (events.Count is 0)
            return null;
        selectedEvent = Math.Clamp(selectedEvent, 0, events.Count - 1);
        return events[selectedEvent];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible drivers.
    /// </summary>
    private DriverSnapshot? GetSelectedDriver()
    {
        List<DriverSnapshot> drivers = GetVisibleDrivers();
        if (drivers.Count is 0)
            return null;
        selectedDriver = Math.Clamp(selectedDriver, 0, drivers.Count - 1);
        return drivers[selectedDriver];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible tasks.
    /// </summary>
    private ScheduledTaskSnapshot? GetSelectedTask()
    {
        List<ScheduledTaskSnapshot> tasks = GetVisibleTasks();
        if (tasks.Count is 0)
            return null;
        selectedTask = Math.Clamp(selectedTask, 0, tasks.Count - 1);
        return tasks[selectedTask];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible firewall rules.
    /// </summary>
    private FirewallRuleSnapshot? GetSelectedFirewallRule()
    {
        List<FirewallRuleSnapshot> rules = GetVisibleFirewallRules();
        if (rules.Count is 0)
            return null;
        selectedFirewallRule = Math.Clamp(selectedFirewallRule, 0, rules.Count - 1);
        return rules[selectedFirewallRule];
    }

    /// <summary>
    /// Same clamp-and-store pattern, over the visible users and groups.
    /// </summary>
    private LocalUserSnapshot? GetSelectedUser()
    {
        List<LocalUserSnapshot> users = GetVisibleUsers();
        if (users.Count is 0)
            return null;
        selectedUser = Math.Clamp(selectedUser, 0, users.Count - 1);
        return users[selectedUser];
    }

    /// <summary>
    /// Without tree mode this is a plain sort. With it, the order is depth-first: each parent is
    /// followed by its visible descendants, and siblings are kept in the chosen sort order.
    /// </summary>
    private List<ProcessSnapshot> GetVisibleProcesses()
    {
        IEnumerable<ProcessSnapshot> filtered = snapshot.Processes;
        // Matches the name or the PID text, so the filter "12" also keeps PID 312.
        if (!string.IsNullOrWhiteSpace(processFilter))
            filtered = filtered.Where(p => p.Name.Contains(processFilter, StringComparison.OrdinalIgnoreCase) || p.Pid.ToString().Contains(processFilter, StringComparison.OrdinalIgnoreCase));

        List<ProcessSnapshot> visible = filtered.ToList();
        if (!treeMode)
            return SortProcesses(visible).ToList();

        // PIDs in the filtered set. A child whose parent was filtered out therefore becomes a root
        // below.
        HashSet<int> included = visible.Select(p => p.Pid).ToHashSet();
        // Children are grouped by parent PID and pre-sorted. Self-parented entries are excluded so
        // a process is never listed as its own child.
        Dictionary<int, List<ProcessSnapshot>> children = visible
            .Where(p => p.ParentPid != p.Pid && included.Contains(p.ParentPid))
            .GroupBy(p => p.ParentPid)
            .ToDictionary(group => group.Key, group => SortProcesses(group).ToList());

        // Roots are processes whose parent is not visible or whose parent is themselves. For
        // example, if the filter hides PID 4, its child PID 100 starts its own subtree.
        IOrderedEnumerable<ProcessSnapshot> roots = SortProcesses(visible.Where(p => !included.Contains(p.ParentPid) || p.ParentPid == p.Pid));
        List<ProcessSnapshot> flattened = new(visible.Count);
        // Ensures each PID is emitted once and stops recursion when parent links form a loop.
        HashSet<int> visited = [];
        // Emits the process, then each child's subtree in sort order. Recursion depth equals the
        // tree depth.
        void Walk(ProcessSnapshot process)
        {
            if (!visited.Add(process.Pid))
                return;
            flattened.Add(process);
            if (children.TryGetValue(process.Pid, out List<ProcessSnapshot>? childProcesses))
            {
                foreach (ProcessSnapshot child in childProcesses)
                    Walk(child);
            }
        }
        foreach (ProcessSnapshot root in roots)
            Walk(root);
        // Processes caught in a parent loop (A is B's parent and B is A's) never descend from a
        // root, so they are collected here, still in sort order.
        foreach (ProcessSnapshot leftover in SortProcesses(visible.Where(p => !visited.Contains(p.Pid))))
            Walk(leftover);
        return flattened;
    }

    /// <summary>
    /// One direction flag applies to every column. The IOrderedEnumerable return type lets tree
    /// building reuse the same ordering for roots, children and leftovers.
    /// </summary>
    private IOrderedEnumerable<ProcessSnapshot> SortProcesses(IEnumerable<ProcessSnapshot> processes) => sortColumn switch
    {
        "mem" => reverseSort ? processes.OrderByDescending(p => p.MemoryBytes) : processes.OrderBy(p => p.MemoryBytes),
        "threads" => reverseSort ? processes.OrderByDescending(p => p.ThreadCount) : processes.OrderBy(p => p.ThreadCount),
        "pid" => reverseSort ? processes.OrderByDescending(p => p.Pid) : processes.OrderBy(p => p.Pid),
        "name" => reverseSort ? processes.OrderByDescending(p => p.Name) : processes.OrderBy(p => p.Name),
        _ => reverseSort ? processes.OrderByDescending(p => p.CpuPercent) : processes.OrderBy(p => p.CpuPercent)
    };

    /// <summary>
    /// Counts ancestors by following ParentPid through all processes in the snapshot, not only the
    /// visible ones. A process that is a root of the filtered tree can therefore still be indented.
    /// </summary>
    private int GetTreeDepth(ProcessSnapshot process)
    {
        if (!treeMode)
            return 0;
        // The PID map is rebuilt on each call, and DrawProcesses calls this once per drawn row.
        Dictionary<int, ProcessSnapshot> byPid = snapshot.Processes.ToDictionary(p => p.Pid);
        HashSet<int> seen = [process.Pid];
        int depth = 0;
        int parent = process.ParentPid;
        // Stops at 8 levels, at a parent missing from the snapshot, or when a PID repeats.
        // Example: 500 with parent 300, then 4, then a missing 0 gives depth 2.
        while (depth < 8 && byPid.TryGetValue(parent, out ProcessSnapshot parentProcess) && seen.Add(parent))
        {
            depth++;
            parent = parentProcess.ParentPid;
        }
        return depth;
    }

    /// <summary>
    /// Same clamp-and-store pattern as the other selection getters, over the visible processes in
    /// their current order.
    /// </summary>
    private ProcessSnapshot? GetSelectedProcess()
    {
        List<ProcessSnapshot> processes = GetVisibleProcesses();
        if (processes.Count is 0)
            return null;
        selectedProcess = Math.Clamp(selectedProcess, 0, processes.Count - 1);
        return processes[selectedProcess];
    }

    /// <summary>
    /// Stores the PID as invariant text in PendingAction.Id and the name for messages. The kill
    /// itself happens only in ExecutePendingAction.
    /// </summary>
    private void ArmKillForSelectedProcess()
    {
        ProcessSnapshot? process = GetSelectedProcess();
        if (process is null)
        {
            statusMessage = "No process selected";
            return;
        }

        // The PID is captured now, so Enter targets this process even if the list order changes
        // before confirmation.
        pendingAction = new PendingAction(PendingActionKind.KillProcess, process.Value.Pid.ToString(CultureInfo.InvariantCulture), process.Value.Name);
        statusMessage = $"Press Enter to kill PID {process.Value.Pid} ({process.Value.Name}), Esc to cancel";
    }

    /// <summary>
    /// For this kind the Name slot carries the priority string, AboveNormal or Normal.
    /// ExecutePendingAction passes it to SetProcessPriority.
    /// </summary>
    private void ArmPriorityChange(string priority)
    {
        ProcessSnapshot? process = GetSelectedProcess();
        if (process is null) { statusMessage = "No process selected"; return; }
        pendingAction = new PendingAction(PendingActionKind.SetProcessPriority, process.Value.Pid.ToString(CultureInfo.InvariantCulture), priority);
        statusMessage = $"Press Enter to set PID {process.Value.Pid} priority to {priority}, Esc to cancel";
    }

    /// <summary>
    /// Used for kill-tree, suspend and resume. The verb falls back to "act on" for any other kind;
    /// the prompt is logged at Warn level.
    /// </summary>
    private void ArmProcessAction(PendingActionKind kind)
    {
        ProcessSnapshot? process = GetSelectedProcess();
        if (process is null) { SetStatus("No process selected", LogLevel.Warn); return; }
        pendingAction = new PendingAction(kind, process.Value.Pid.ToString(CultureInfo.InvariantCulture), process.Value.Name);
        string verb = kind switch { PendingActionKind.KillProcessTree => "kill process tree for", PendingActionKind.SuspendProcess => "suspend", PendingActionKind.ResumeProcess => "resume", _ => "act on" };
        SetStatus($"Press Enter to {verb} PID {process.Value.Pid} ({process.Value.Name}), Esc to cancel", LogLevel.Warn);
    }

    /// <summary>
    /// Rejects connections whose PID is 0 or below as having no owning process. Otherwise it arms
    /// the same KillProcess kind that the monitor page uses.
    /// </summary>
    private void ArmKillForSelectedNetworkConnection()
    {
        NetworkConnectionSnapshot? connection = GetSelectedNetworkConnection();
        if (connection is null || connection.Value.ProcessId <= 0)
        {
            statusMessage = "No owning process for selected connection";
            return;
        }

        pendingAction = new PendingAction(PendingActionKind.KillProcess, connection.Value.ProcessId.ToString(CultureInfo.InvariantCulture), connection.Value.ProcessName);
        statusMessage = $"Press Enter to kill network owner PID {connection.Value.ProcessId} ({connection.Value.ProcessName}), Esc to cancel";
    }

    /// <summary>
    /// The Id is the device's InstanceId. Any kind other than EnableDevice is worded as disable in
    /// the prompt.
    /// </summary>
    private void ArmDeviceAction(PendingActionKind kind)
    {
        UsbDeviceSnapshot? device = GetSelectedUsbDevice();
        if (device is null)
        {
            statusMessage = "No USB device selected";
            return;
        }

        pendingAction = new PendingAction(kind, device.Value.InstanceId, device.Value.Name);
        string action = kind == PendingActionKind.EnableDevice ? "enable" : "disable";
        statusMessage = $"Press Enter to {action} USB device ({device.Value.Name}), Esc to cancel";
    }

    /// <summary>
    /// The Id is the service key Name, and DisplayName is kept only for messages. Any kind other
    /// than restart or start is worded as stop.
    /// </summary>
    private void ArmServiceAction(PendingActionKind kind)
    {
        ServiceSnapshot? service = GetSelectedService();
        if (service is null)
        {
            statusMessage = "No service selected";
            return;
        }

        pendingAction = new PendingAction(kind, service.Value.Name, service.Value.DisplayName);
        string action = kind switch
        {
            PendingActionKind.RestartService => "restart",
            PendingActionKind.StartService => "start",
            _ => "stop"
        };
        statusMessage = $"Press Enter to {action} service {service.Value.Name}, Esc to cancel";
    }

    /// <summary>
    /// Driver actions reuse the service kinds, with the driver Name as Id.
    /// </summary>
    private void ArmDriverAction(PendingActionKind kind)
    {
        DriverSnapshot? driver = GetSelectedDriver();
        if (driver is null)
        {
            statusMessage = "No driver selected";
            return;
        }
        pendingAction = new PendingAction(kind, driver.Value.Name, driver.Value.DisplayName);
        string action = kind == PendingActionKind.StartService ? "start" : "stop";
        statusMessage = $"Press Enter to {action} driver {driver.Value.Name}, Esc to cancel";
    }

    /// <summary>
    /// The Id is the task's Id field. DrawTasksPage compares the same field to switch its hint to
    /// the confirmation prompt.
    /// </summary>
    private void ArmTaskAction(PendingActionKind kind)
    {
        ScheduledTaskSnapshot? task = GetSelectedTask();
        if (task is null)
        {
            SetStatus("No task selected", LogLevel.Warn);
            return;
        }
        pendingAction = new PendingAction(kind, task.Value.Id, task.Value.TaskName);
        string action = kind switch { PendingActionKind.EnableTask => "enable", PendingActionKind.DisableTask => "disable", _ => "start" };
        SetStatus($"Press Enter to {action} task {task.Value.TaskPath}{task.Value.TaskName}, Esc to cancel", LogLevel.Warn);
    }

    /// <summary>
    /// The Id is the rule's Name, not its DisplayName.
    /// </summary>
    private void ArmFirewallAction(PendingActionKind kind)
    {
        FirewallRuleSnapshot? rule = GetSelectedFirewallRule();
        if (rule is null)
        {
            SetStatus("No firewall rule selected", LogLevel.Warn);
            return;
        }
        pendingAction = new PendingAction(kind, rule.Value.Name, rule.Value.DisplayName);
        string action = kind == PendingActionKind.EnableFirewallRule ? "enable" : "disable";
        SetStatus($"Press Enter to {action} firewall rule {rule.Value.DisplayName}, Esc to cancel", LogLevel.Warn);
    }

    /// <summary>
    /// Takes the pending action and clears it first, so it runs at most once and a failure does not
    /// leave it armed. Process kinds parse the PID back from Id with the invariant culture.
    /// </summary>
    private void ExecutePendingAction()
    {
        if (pendingAction is null)
            return;
        PendingAction action = pendingAction.Value;
        pendingAction = null;

        try
        {
            switch (action.Kind)
            {
                case PendingActionKind.KillProcess:
                    // GetProcessById throws ArgumentException when the PID no longer exists, which
                    // is reported as "Action failed". entireProcessTree: false ends only this
                    // process.
                    using (Process process = Process.GetProcessById(int.Parse(action.Id, CultureInfo.InvariantCulture)))
                        process.Kill(entireProcessTree: false);
                    SetStatus($"Kill signal sent to PID {action.Id}", LogLevel.Warn);
                    break;
                case PendingActionKind.KillProcessTree:
                    // The tree kill goes through WindowsActions instead of Process.Kill.
                    WindowsActions.KillProcessTree(int.Parse(action.Id, CultureInfo.InvariantCulture));
                    SetStatus($"Kill tree signal sent to PID {action.Id}", LogLevel.Warn);
                    break;
                case PendingActionKind.SuspendProcess:
                    WindowsActions.SuspendProcess(int.Parse(action.Id, CultureInfo.InvariantCulture));
                    SetStatus($"Suspended PID {action.Id}", LogLevel.Warn);
                    break;
                case PendingActionKind.ResumeProcess:
                    WindowsActions.ResumeProcess(int.Parse(action.Id, CultureInfo.InvariantCulture));
                    SetStatus($"Resumed PID {action.Id}");
                    break;
                case PendingActionKind.SetProcessPriority:
                    // Here action.Name is the priority string stored by ArmPriorityChange, not a
                    // process name.
                    WindowsActions.SetProcessPriority(int.Parse(action.Id, CultureInfo.InvariantCulture), action.Name);
                    SetStatus($"Priority for PID {action.Id} set to {action.Name}");
                    break;
                case PendingActionKind.DisableDevice:
                    WindowsActions.DisablePnpDevice(action.Id);
                    SetStatus("Disable requested for USB device", LogLevel.Warn);
                    // Inventory-backed actions also queue RefreshInventory so the changed state
                    // shows up. Process actions rely on the forced sample below.
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.EnableDevice:
                    WindowsActions.EnablePnpDevice(action.Id);
                    SetStatus("Enable requested for USB device");
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.StopService:
                    WindowsActions.StopService(action.Id);
                    SetStatus($"Stop requested for service {action.Id}", LogLevel.Warn);
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.RestartService:
                    WindowsActions.RestartService(action.Id);
                    SetStatus($"Restart requested for service {action.Id}", LogLevel.Warn);
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.StartService:
                    WindowsActions.StartService(action.Id);
                    SetStatus($"Start requested for service {action.Id}");
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.EnableTask:
                    WindowsActions.EnableScheduledTask(action.Id);
                    SetStatus($"Enabled task {action.Name}");
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.DisableTask:
                    WindowsActions.DisableScheduledTask(action.Id);
                    SetStatus($"Disabled task {action.Name}", LogLevel.Warn);
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.StartTask:
                    WindowsActions.StartScheduledTask(action.Id);
                    SetStatus($"Started task {action.Name}");
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.EnableFirewallRule:
                    WindowsActions.SetFirewallRule(action.Id, enabled: true);
                    SetStatus($"Enabled firewall rule {action.Name}");
                    sampler.RefreshInventory();
                    break;
                case PendingActionKind.DisableFirewallRule:
                    WindowsActions.SetFirewallRule(action.Id, enabled: false);
                    SetStatus($"Disabled firewall rule {action.Name}", LogLevel.Warn);
                    sampler.RefreshInventory();
                    break;
            }
            // Reached only on success. After a failure there is no forced resample, and the next
            // sample comes at its normal time.
            nextSample = DateTime.MinValue;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these three exception types are reported here; any other type leaves the
            // method.
            SetStatus($"Action failed: {ex.Message}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Builds a fresh canvas sized to the window each frame and writes it in one call, so every
    /// frame replaces the whole screen. Order: size check, splash, header, status, page body, live
    /// log, then the help overlay.
    /// </summary>
    private void Draw()
    {
        // Max(1, ...) keeps the canvas at least one cell when the console reports no size.
        int width = Math.Max(1, Console.WindowWidth);
        int height = Math.Max(1, Console.WindowHeight);
        Canvas canvas = new(width, height);

        // Below 80x24 only a notice is drawn. Input still works, so q can quit.
        if (width < 80 || height < 24)
        {
            canvas.Text(1, 1, Theme.Error, "winbtop needs at least 80x24 cells.");
            canvas.Text(2, 1, Theme.Muted, $"Current: {width}x{height}. Press q to quit.");
            Terminal.Write(canvas.Render());
            return;
        }

        // The splash covers the screen until its deadline, whatever keys are pressed. Sampling
        // carries on behind it.
        if (DateTime.UtcNow < splashUntil)
        {
            DrawSplash(canvas, width, height);
            Terminal.Write(canvas.Render());
            return;
        }

        DateTime now = DateTime.Now;
        string header = " PellazoTop v0.7 ";
        string mode = paused ? "PAUSED" : $"{intervalMs} ms";
        // Header mode precedence: filter editor, then pending confirmation, then paused or
        // interval. The trailing underscore stands for the text cursor.
        string headerMode = filtering
            ? "FILTER:" + GetCurrentFilter() + "_"
            : pendingAction is not null
                ? "CONFIRM ACTION"
                : mode;
        // Health is recomputed every frame from the current snapshot.
        HealthScore health = ComputeHealthScore();
        string headerText = $"{header} health {health.Score:0}% {health.Label}  {now:yyyy-MM-dd HH:mm:ss}  {headerMode}  1 mon 2 usb 3 svc 4 net 5 start 6 events 7 drv 8 sec 9 tasks F9 fw F10 users";
        // Text.Fit cuts the header to the window width, so on narrower windows the page key list
        // at its end is lost first.
        canvas.Text(1, 1, Theme.Title, Text.Fit(headerText, width));
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            // Right-aligned over the end of the header. Width 120 and a 30-character message give
            // column 120 - 32 = 88. The highlight color is used normally, the warning color while
            // an action is armed.
            canvas.Text(1, Math.Max(1, width - Math.Min(width - 1, statusMessage.Length + 2)), pendingAction is null ? Theme.Highlight : Theme.Warn, Text.Fit(statusMessage, Math.Min(width - 2, statusMessage.Length)));
        }

        // The log box gets one sixth of the height, kept between 4 and 6 rows. Height 30 gives 5
        // rows and upper 25, so pages use rows 2 to 25 and the log rows 26 to 30.
        int logH = Math.Clamp(height / 6, 4, 6);
        int upper = height - logH;
        if (viewMode == ViewMode.Usb)
        {
            DrawUsbPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Services)
        {
            DrawServicesPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Network)
        {
            DrawNetworkPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Startup)
        {
            DrawStartupPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Events)
        {
            DrawEventsPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Drivers)
        {
            DrawDriversPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Security)
        {
            DrawSecurityPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Tasks)
        {
            DrawTasksPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Firewall)
        {
            DrawFirewallPage(canvas, 1, 2, width, upper - 1);
        }
        else if (viewMode == ViewMode.Users)
        {
            DrawUsersPage(canvas, 1, 2, width, upper - 1);
        }
        else
        {
            // Example with upper 25: the cpu box uses rows 2 to 8 (topH 7), mem and disks rows 9
            // to 15, and processes rows 17 to 25 (procH 9), leaving row 16 empty.
            int topH = Math.Clamp(upper / 4, 7, 11);
            int memTop = topH + 2;
            int memH = Math.Clamp(upper / 4, 7, 11);
            int procTop = memTop + memH + 1;
            int procH = upper - procTop + 1;
            // An odd width gives the extra column to the right panel: width 101 makes half 50 and
            // right 51.
            int half = width / 2;
            int right = width - half;
            DrawCpu(canvas, 1, 2, width, topH);
            DrawMemNet(canvas, 1, memTop, half, memH);
            DrawSystemDisks(canvas, half + 1, memTop, right, memH);
            DrawProcesses(canvas, 1, procTop, width, procH);
        }

        // The log is drawn on every page. Help comes last so it overlays everything else.
        DrawLiveLog(canvas, 1, upper + 1, width, logH);
        if (showHelp)
            DrawHelp(canvas, width, height);

        Terminal.Write(canvas.Render());
    }

    /// <summary>
    /// Centers a six-line ASCII-art banner, each line in its own theme color, with two caption
    /// lines below it.
    /// </summary>
    private void DrawSplash(Canvas canvas, int width, int height)
    {
        string[] title =
        [
            " __  __                 _       _____          ",
            "|  \\/  | __ _ _ __   __| |_   _|_   _|__  _ __ ",
            "| |\\/| |/ _` | '_ \\ / _` | | | | | |/ _ \\| '_ \\",
            "| |  | | (_| | | | | (_| | |_| | | | (_) | |_) |",
            "|_|  |_|\\__,_|_| |_|\\__,_|\\__, | |_|\\___/| .__/",
            "                          |___/          |_|   "
        ];
        // The top sits two rows above true center but never above row 2, below the header.
        int top = Math.Max(2, (height - title.Length) / 2 - 2);
        int left = Math.Max(1, (width - title[0].Length) / 2 + 1);
        string[] colors =
        [
            Theme.TransBlue,
            Theme.TransPink,
            Theme.TransWhite,
            Theme.TransPink,
            Theme.TransBlue,
            Theme.TransWhite
        ];
        for (int i = 0; i < title.Length; i++)
            canvas.Text(top + i, left, colors[i], title[i]);
        canvas.Text(top + title.Length + 2, Math.Max(1, (width - 36) / 2), Theme.Highlight, "Windows Terminal system cockpit v0.7");
        canvas.Text(top + title.Length + 3, Math.Max(1, (width - 30) / 2), Theme.SoftText, "trans colors, admin powers, logs");
    }

    /// <summary>
    /// Starts at 100 and subtracts capped penalties. Example: CPU 90% gives 10.5, truncated to 10;
    /// memory 85% gives 4; the fullest disk at 95% gives 7; 2 errors and 5 warnings give 11. That
    /// is 68, "watch", if every security check passes.
    /// </summary>
    private HealthScore ComputeHealthScore()
    {
        int score = 100;
        // Each load penalty begins only above its threshold (CPU 75, memory 80, disk 88). It is
        // clamped to its cap before the int cast truncates it.
        score -= (int)Math.Clamp((snapshot.Cpu.TotalPercent - 75.0) * 0.7, 0, 20);
        score -= (int)Math.Clamp((snapshot.Memory.UsedPercent - 80.0) * 0.8, 0, 18);
        // With no disks the disk penalty is zero, since Max on an empty list would throw.
        double fullest = snapshot.Disks.Count is 0 ? 0 : snapshot.Disks.Max(d => d.UsedPercent);
        score -= (int)Math.Clamp((fullest - 88.0) * 1.1, 0, 15);
        // Levels are matched by substring, so any level containing "Error" or "Warning" counts.
        int errors = snapshot.Events.Count(e => e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase));
        int warnings = snapshot.Events.Count(e => e.Level.Contains("Warning", StringComparison.OrdinalIgnoreCase));
        // Each error costs 3 and each warning 1, at most 18 together.
        score -= Math.Min(18, errors * 3 + warnings);
        // Security values are strings compared to "True". Anything else, including an empty or
        // unknown value, costs the penalty.
        if (!string.Equals(snapshot.Security.DefenderRealTime, "True", StringComparison.OrdinalIgnoreCase)) score -= 14;
        if (!string.Equals(snapshot.Security.DefenderAntivirus, "True", StringComparison.OrdinalIgnoreCase)) score -= 16;
        // Each of the three firewall profiles that does not report True costs 8.
        foreach (string firewallProfile in new[] { snapshot.Security.FirewallDomain, snapshot.Security.FirewallPrivate, snapshot.Security.FirewallPublic })
            if (!string.Equals(firewallProfile, "True", StringComparison.OrdinalIgnoreCase)) score -= 8;
        if (snapshot.Security.PendingReboot) score -= 8;
        // The caps together can exceed 100, so the clamp keeps the score within 0 to 100.
        score = Math.Clamp(score, 0, 100);
        // Label thresholds: 90 and up excellent, 75 good, 55 watch, 35 rough, below that critical.
        string label = score switch
        {
            >= 90 => "excellent",
            >= 75 => "good",
            >= 55 => "watch",
            >= 35 => "rough",
            _ => "critical"
        };
        return new HealthScore(score, label);
    }

    /// <summary>
    /// Shows the newest h - 2 entries inside the border, oldest at the top, colored by level.
    /// </summary>
    private void DrawLiveLog(Canvas canvas, int x, int y, int w, int h)
    {
        canvas.Box(x, y, w, h, "live log");
        int maxLines = Math.Max(0, h - 2);
        List<LogEntry> recent = logEntries.TakeLast(maxLines).ToList();
        for (int i = 0; i < recent.Count; i++)
        {
            LogEntry entry = recent[i];
            string color = entry.Level switch
            {
                LogLevel.Warn => Theme.Warn,
                LogLevel.Error => Theme.Error,
                _ => Theme.SoftText
            };
            // Each line is time, level and message, fit to the inner width but never below 5
            // cells.
            canvas.Text(y + 1 + i, x + 2, color, Text.Fit($"{entry.Time:HH:mm:ss} [{entry.Level}] {entry.Message}", Math.Max(5, w - 4)));
        }
    }

    /// <summary>
    /// Draws the total, the logical CPU count, a history graph scaled to 100, the banner art when
    /// wide enough, then per-core meters in two columns.
    /// </summary>
    private void DrawCpu(Canvas canvas, int x, int y, int w, int h)
    {
        canvas.Box(x, y, w, h, "cpu");
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Total {snapshot.Cpu.TotalPercent,5:0.0}%");
        canvas.Text(y + 1, x + 17, Theme.Muted, $"Logical CPUs: {snapshot.Cpu.CorePercents.Length}");
        canvas.Text(y + 2, x + 2, Theme.Cpu, Graph.Line(snapshot.Cpu.History, Math.Max(1, w - 4), 100));

        DrawPellazoTopArt(canvas, x, y, w, h);

        // Two cores per row for h - 4 rows: h 7 gives 6 slots. Min with the core count keeps
        // indexing within CorePercents.
        int cpuRows = Math.Max(1, Math.Min(snapshot.Cpu.CorePercents.Length, (h - 4) * 2));
        for (int i = 0; i < cpuRows; i++)
        {
            int row = y + 4 + i / 2;
            // Example with w 100: column width max(25, 48) is 48, so core 3 lands on row y + 5 at
            // column x + 50.
            int column = x + 2 + (i % 2) * Math.Max(25, (w - 4) / 2);
            // Stops as soon as a core would reach the bottom border or start past the right edge.
            if (row >= y + h - 1 || column >= x + w - 4)
                break;
            double value = snapshot.Cpu.CorePercents[i];
            // The bar fills the room left after the label and the percentage, kept between 5 and
            // 12 cells.
            int bar = Math.Max(5, Math.Min(12, x + w - column - 11));
            canvas.Text(row, column, Theme.Muted, $"cpu{i,2}");
            canvas.Text(row, column + 6, Color.Percent(value), Meter(value, bar));
            canvas.Text(row, column + 8 + bar, Theme.SoftText, $"{value,5:0}%");
        }
    }

    /// <summary>
    /// Draws the splash banner inside the cpu box near its right edge, only when the box is at
    /// least 104 wide and 9 high.
    /// </summary>
    private static void DrawPellazoTopArt(Canvas canvas, int x, int y, int w, int h)
    {
        if (w < 104 || h < 9)
            return;

        string[] art =
        [
            " __  __                 _       _____          ",
            "|  \\/  | __ _ _ __   __| |_   _|_   _|__  _ __ ",
            "| |\\/| |/ _` | '_ \\ / _` | | | | | |/ _ \\| '_ \\",
            "| |  | | (_| | | | | (_| | |_| | | | (_) | |_) |",
            "|_|  |_|\\__,_|_| |_|\\__,_|\\__, | |_|\\___/| .__/",
            "                          |___/          |_|   "
        ];
        string[] colors =
        [
            Theme.TransBlue,
            Theme.TransPink,
            Theme.TransWhite,
            Theme.TransPink,
            Theme.TransBlue,
            Theme.TransWhite
        ];
        // Right-aligned three cells in from the box edge. The top row y + 2 is the graph row, so
        // the art covers the right end of the graph.
        int left = x + w - art[0].Length - 3;
        int top = y + 2;
        for (int i = 0; i < art.Length; i++)
            canvas.Text(top + i, left, colors[i], art[i]);
    }

    /// <summary>
    /// Draws RAM totals and meter, RAM history, network rates and history, session totals, then one
    /// row per adapter as space allows.
    /// </summary>
    private void DrawMemNet(Canvas canvas, int x, int y, int w, int h)
    {
        canvas.Box(x, y, w, h, "mem / net");
        MemorySnapshot mem = snapshot.Memory;
        // Units.Gib serves as the divisor that converts bytes to GiB.
        double usedGiB = mem.UsedBytes / Units.Gib;
        double totalGiB = mem.TotalBytes / Units.Gib;
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"RAM {usedGiB:0.0}/{totalGiB:0.0} GiB");
        // Meter width grows with the box, at least 8 cells.
        canvas.Text(y + 1, x + Math.Min(w - 16, 24), Color.Percent(mem.UsedPercent), Meter(mem.UsedPercent, Math.Max(8, w - 32)));
        canvas.Text(y + 2, x + 2, Theme.Memory, Graph.Line(mem.History, Math.Max(1, w - 4), 100));

        NetworkSnapshot net = snapshot.Network;
        canvas.Text(y + 4, x + 2, Theme.Net, $"NET down {Units.Rate(net.DownloadBytesPerSec),12}  up {Units.Rate(net.UploadBytesPerSec),12}");
        // The network graph is scaled to its own history maximum, never below 1.
        canvas.Text(y + 5, x + 2, Theme.Net, Graph.Line(net.History, Math.Max(1, w - 4), Math.Max(1, net.HistoryMax)));
        int row = y + 6;
        if (row < y + h - 1)
            canvas.Text(row++, x + 2, Theme.SoftText, $"Session down {Units.Size(net.TotalDownloadedBytes)}  up {Units.Size(net.TotalUploadedBytes)}");
        // h - 8 adapter rows fit below the session line inside the border.
        foreach (AdapterSnapshot adapter in net.Adapters.Take(Math.Max(0, h - 8)))
        {
            canvas.Text(row++, x + 2, Theme.Muted, $"{Text.Fit(adapter.Name, 20),-20} {Units.Rate(adapter.DownloadBytesPerSec),10} {Units.Rate(adapter.UploadBytesPerSec),10}");
        }
    }

    /// <summary>
    /// Draws machine, OS, uptime and battery, a memory commit line when the box is at least 62
    /// wide, then one row per disk.
    /// </summary>
    private void DrawSystemDisks(Canvas canvas, int x, int y, int w, int h)
    {
        canvas.Box(x, y, w, h, "system / disks");
        SystemSnapshot system = snapshot.System;
        // A null BatteryPercent is shown as "battery n/a". A null OnAcPower adds no power label.
        string battery = system.BatteryPercent is null ? "battery n/a" : $"battery {system.BatteryPercent:0}%";
        string ac = system.OnAcPower is null ? "" : system.OnAcPower.Value ? " AC" : " battery";
        canvas.Text(y + 1, x + 2, Theme.Highlight, Text.Fit(system.MachineName, Math.Max(8, w / 3)));
        canvas.Text(y + 1, x + Math.Max(15, w / 3 + 1), Theme.Muted, Text.Fit(system.OsDescription, Math.Max(10, w - w / 3 - 4)));
        canvas.Text(y + 2, x + 2, Theme.Muted, $"Uptime {Units.Duration(system.Uptime)}");
        // The color uses 100 minus the charge, so a low battery maps to a high, warmer percent
        // color. No battery counts as full.
        canvas.Text(y + 2, x + Math.Max(22, w / 2), Color.Percent(100 - (system.BatteryPercent ?? 100)), Text.Fit(battery + ac, Math.Max(8, w / 2 - 3)));
        if (w >= 62)
            canvas.Text(y + 3, x + 2, Theme.SoftText, $"RAM free {Units.Size(snapshot.Memory.AvailableBytes)}  Commit {Units.Size(snapshot.Memory.PageFileUsedBytes)}/{Units.Size(snapshot.Memory.PageFileTotalBytes)}");

        int row = y + 4;
        canvas.Text(row++, x + 2, Theme.Title, " DRIVE      USED        FREE        TOTAL");
        // h - 6 disk rows fit below the column header.
        foreach (DiskSnapshot disk in snapshot.Disks.Take(Math.Max(0, h - 6)))
        {
            string label = Text.Fit(disk.Name + " " + disk.Format, 10);
            canvas.Text(row, x + 2, Theme.Muted, $"{label,-10} {Units.Size(disk.UsedBytes),10} {Units.Size(disk.FreeBytes),10} {Units.Size(disk.TotalBytes),10}");
            // The used percent is drawn 13 cells from the right edge, over the row text.
            canvas.Text(row, x + w - 13, Color.Percent(disk.UsedPercent), $"{disk.UsedPercent,5:0}%");
            row++;
        }
    }

    /// <summary>
    /// Splits the box into a device list with an optional detail block on top and the driver table
    /// at the bottom. Example h 30: actionH 10, driverTop 20, detailH 4, 12 device rows, and 6
    /// driver rows.
    /// </summary>
    private void DrawUsbPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(usbFilter) ? "" : " filter:" + usbFilter;
        canvas.Box(x, y, w, h, "usb devices / installed drivers" + label);
        List<UsbDeviceSnapshot> devices = GetVisibleUsbDevices();
        // Max(0, Count - 1) keeps the index at 0 when nothing matches, so the later indexing is
        // guarded by the Count checks.
        selectedUsbDevice = Math.Clamp(selectedUsbDevice, 0, Math.Max(0, devices.Count - 1));

        int actionH = Math.Clamp(h / 3, 7, 12);
        int driverTop = h - actionH;
        int detailH = driverTop >= 14 ? 4 : 0;
        int deviceVisible = Math.Max(0, driverTop - 4 - detailH);
        // Scroll is adjusted before the rows are drawn, so the selected row is always among them.
        KeepSelectionVisible(selectedUsbDevice, deviceVisible, ref usbScrollOffset);
        // Header counts come from the unfiltered snapshot, not the visible list.
        int present = snapshot.UsbDevices.Count(d => d.Present);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Connected {present}  Installed USB devices {snapshot.UsbDevices.Count}  Drivers {snapshot.UsbDrivers.Count}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  PRES  STATUS       CLASS        NAME");
        for (int i = 0; i < deviceVisible && i + usbScrollOffset < devices.Count; i++)
        {
            UsbDeviceSnapshot device = devices[i + usbScrollOffset];
            int row = y + 3 + i;
            bool selected = i + usbScrollOffset == selectedUsbDevice;
            string color = selected ? Theme.Selected : device.Present ? Theme.Muted : Theme.SoftText;
            string pointer = selected ? ">" : " ";
            string presence = device.Present ? "yes" : "no ";
            // Only status "OK" keeps the row color. Any other status is drawn in the warning
            // color.
            string status = string.Equals(device.Status, "OK", StringComparison.OrdinalIgnoreCase) ? color : Theme.Warn;
            canvas.Text(row, x + 2, color, $"{pointer} {presence,-4} ");
            canvas.Text(row, x + 10, status, $"{Text.Fit(device.Status, 10),-10}");
            canvas.Text(row, x + 22, color, $"{Text.Fit(device.Class, 11),-11} {Text.Fit(device.Name, Math.Max(8, w - 37))}");
        }
        if (detailH > 0 && devices.Count > 0)
        {
            UsbDeviceSnapshot selected = devices[selectedUsbDevice];
            int detailRow = y + driverTop - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit("Selected USB: " + selected.Name, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"Status {selected.Status}  Class {selected.Class}  InstanceId: {selected.InstanceId}", Math.Max(5, w - 4)));
            // The hint turns into the confirmation prompt when the armed action's Id equals this
            // device's InstanceId.
            bool confirming = pendingAction?.Id == selected.InstanceId;
            canvas.Text(detailRow + 3, x + 2, confirming ? Theme.Warn : Theme.SoftText, confirming
                ? "Enter confirms action, Esc cancels"
                : "d/x/Delete disable device  a enable device  c copy InstanceId  e export CSV  r refresh");
        }
        else if (devices.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No USB devices match the current filter.");
        }

        int driverY = y + driverTop;
        canvas.Text(driverY, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
        canvas.Text(driverY + 1, x + 2, Theme.Title, " INSTALLED USB DRIVERS");
        canvas.Text(driverY + 2, x + 2, Theme.Title, " INF             PROVIDER           VERSION         DEVICE");
        int driverRows = Math.Max(0, h - driverTop - 4);
        int driverRow = driverY + 3;
        // Driver rows are neither filtered nor selectable. Drivers beyond the rows available are
        // not shown.
        foreach (UsbDriverSnapshot driver in snapshot.UsbDrivers.Take(driverRows))
        {
            string text = $"{Text.Fit(driver.InfName, 15),-15} {Text.Fit(driver.Provider, 18),-18} {Text.Fit(driver.Version, 14),-14} {Text.Fit(driver.DeviceName, Math.Max(8, w - 57))}";
            canvas.Text(driverRow++, x + 2, Theme.Muted, Text.Fit(text, w - 4));
        }
    }

    /// <summary>
    /// The list sits above a 4-row detail block when h is at least 14. Example h 22: 14 list rows,
    /// with the detail block starting at y + 18.
    /// </summary>
    private void DrawServicesPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(serviceFilter) ? "" : " filter:" + serviceFilter;
        canvas.Box(x, y, w, h, "services" + label);
        List<ServiceSnapshot> services = GetVisibleServices();
        selectedService = Math.Clamp(selectedService, 0, Math.Max(0, services.Count - 1));
        // The running count is taken over all services, ignoring the filter.
        int running = snapshot.Services.Count(s => string.Equals(s.State, "Running", StringComparison.OrdinalIgnoreCase));
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedService, visibleRows, ref serviceScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Services {snapshot.Services.Count}  Running {running}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  STATE       START       PID      NAME                 DISPLAY");
        for (int i = 0; i < visibleRows && i + serviceScrollOffset < services.Count; i++)
        {
            ServiceSnapshot service = services[i + serviceScrollOffset];
            int row = y + 3 + i;
            bool selected = i + serviceScrollOffset == selectedService;
            bool serviceRunning = string.Equals(service.State, "Running", StringComparison.OrdinalIgnoreCase);
            string color = selected ? Theme.Selected : serviceRunning ? Theme.Muted : Theme.SoftText;
            string pointer = selected ? ">" : " ";
            // Non-running states are drawn in the warning color, separately from the rest of the
            // row.
            string stateColor = serviceRunning ? color : Theme.Warn;
            canvas.Text(row, x + 2, color, pointer);
            canvas.Text(row, x + 4, stateColor, $"{Text.Fit(service.State, 10),-10}");
            string text = $" {Text.Fit(service.StartMode, 10),-10} {service.ProcessId,7}  {Text.Fit(service.Name, 20),-20} {Text.Fit(service.DisplayName, Math.Max(8, w - 60))}";
            canvas.Text(row, x + 14, color, Text.Fit(text, Math.Max(5, w - 16)));
        }
        if (detailH > 0 && services.Count > 0)
        {
            ServiceSnapshot selected = services[selectedService];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit($"Selected service: {selected.Name}  ({selected.DisplayName})", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"State {selected.State}  Start {selected.StartMode}  PID {selected.ProcessId}  Depends: {Blank(selected.DependsOn)}  Used by: {Blank(selected.DependedOnBy)}", Math.Max(5, w - 4)));
            // Compares against Name, the same Id that ArmServiceAction stores.
            bool confirming = pendingAction?.Id == selected.Name;
            canvas.Text(detailRow + 3, x + 2, confirming ? Theme.Warn : Theme.SoftText, confirming
                ? "Enter confirms action, Esc cancels"
                : "o/x/Delete stop  r restart  a start  c copy name  e export CSV  Tab refresh");
        }
        else if (services.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No services match the current filter.");
        }
    }

    /// <summary>
    /// The Established and Listen counts come from the unfiltered snapshot.
    /// </summary>
    private void DrawNetworkPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(networkFilter) ? "" : " filter:" + networkFilter;
        canvas.Box(x, y, w, h, "network connections" + label);
        List<NetworkConnectionSnapshot> connections = GetVisibleNetworkConnections();
        selectedNetworkConnection = Math.Clamp(selectedNetworkConnection, 0, Math.Max(0, connections.Count - 1));
        int established = snapshot.NetworkConnections.Count(c => string.Equals(c.State, "Established", StringComparison.OrdinalIgnoreCase));
        int listening = snapshot.NetworkConnections.Count(c => string.Equals(c.State, "Listen", StringComparison.OrdinalIgnoreCase));
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedNetworkConnection, visibleRows, ref networkScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"TCP/UDP {snapshot.NetworkConnections.Count}  Established {established}  Listening {listening}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  PROTO  STATE         LOCAL                         REMOTE                        PID   PROCESS");
        for (int i = 0; i < visibleRows && i + networkScrollOffset < connections.Count; i++)
        {
            NetworkConnectionSnapshot c = connections[i + networkScrollOffset];
            int row = y + 3 + i;
            bool selected = i + networkScrollOffset == selectedNetworkConnection;
            string color = selected ? Theme.Selected : string.Equals(c.State, "Established", StringComparison.OrdinalIgnoreCase) ? Theme.Muted : Theme.SoftText;
            // Fixed-width columns. The process name gets whatever is left after 91 cells, at least
            // 8.
            string text = $"{(selected ? ">" : " ")} {c.Protocol,-5} {Text.Fit(c.State, 12),-12} {Text.Fit(c.LocalEndpoint, 29),-29} {Text.Fit(c.RemoteEndpoint, 29),-29} {c.ProcessId,5} {Text.Fit(c.ProcessName, Math.Max(8, w - 91))}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }
        if (detailH > 0 && connections.Count > 0)
        {
            NetworkConnectionSnapshot selected = connections[selectedNetworkConnection];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit($"Selected connection: {selected.Protocol} {selected.LocalEndpoint} -> {selected.RemoteEndpoint}", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"State {selected.State}  PID {selected.ProcessId}  Process {selected.ProcessName}", Math.Max(5, w - 4)));
            // The confirmation prompt shows when the armed Id equals this connection's PID as
            // invariant text.
            canvas.Text(detailRow + 3, x + 2, pendingAction?.Id == selected.ProcessId.ToString(CultureInfo.InvariantCulture) ? Theme.Warn : Theme.SoftText,
                pendingAction?.Id == selected.ProcessId.ToString(CultureInfo.InvariantCulture)
                    ? "Enter confirms kill, Esc cancels"
                    : "x/Delete kill owning process  c copy endpoint  e export CSV  r refresh");
        }
        else if (connections.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No network connections match the current filter.");
        }
    }

    /// <summary>
    /// A read-only list. Location and command are shown joined with " :: " in each row.
    /// </summary>
    private void DrawStartupPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(startupFilter) ? "" : " filter:" + startupFilter;
        canvas.Box(x, y, w, h, "startup entries" + label);
        List<StartupItemSnapshot> items = GetVisibleStartupItems();
        selectedStartupItem = Math.Clamp(selectedStartupItem, 0, Math.Max(0, items.Count - 1));
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedStartupItem, visibleRows, ref startupScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Startup entries {snapshot.StartupItems.Count}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  SOURCE        NAME                         LOCATION / COMMAND");
        for (int i = 0; i < visibleRows && i + startupScrollOffset < items.Count; i++)
        {
            StartupItemSnapshot item = items[i + startupScrollOffset];
            int row = y + 3 + i;
            bool selected = i + startupScrollOffset == selectedStartupItem;
            string color = selected ? Theme.Selected : Theme.Muted;
            string text = $"{(selected ? ">" : " ")} {Text.Fit(item.Source, 12),-12} {Text.Fit(item.Name, 28),-28} {Text.Fit(item.Location + " :: " + item.Command, Math.Max(8, w - 50))}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }
        if (detailH > 0 && items.Count > 0)
        {
            StartupItemSnapshot item = items[selectedStartupItem];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit("Selected startup: " + item.Name + "  Source " + item.Source, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit("Location " + item.Location + "  Command: " + item.Command, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 3, x + 2, Theme.SoftText, "c copy command  e export CSV  r refresh");
        }
        else if (items.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No startup entries match the current filter.");
        }
    }

    /// <summary>
    /// Uses a 5-row detail block so the event message gets a line of its own.
    /// </summary>
    private void DrawEventsPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(eventFilter) ? "" : " filter:" + eventFilter;
        canvas.Box(x, y, w, h, "recent errors / warnings" + label);
        List<EventSnapshot> events = GetVisibleEvents();
        selectedEvent = Math.Clamp(selectedEvent, 0, Math.Max(0, events.Count - 1));
        int errors = snapshot.Events.Count(e => e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase));
        int warnings = snapshot.Events.Count(e => e.Level.Contains("Warning", StringComparison.OrdinalIgnoreCase));
        int detailH = h >= 14 ? 5 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedEvent, visibleRows, ref eventScrollOffset);
        // The label says 24 hours, but the count is simply whatever snapshot.Events holds.
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Last 24h sample {snapshot.Events.Count}  Errors {errors}  Warnings {warnings}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  TIME                LOG          LVL       ID     PROVIDER / MESSAGE");
        for (int i = 0; i < visibleRows && i + eventScrollOffset < events.Count; i++)
        {
            EventSnapshot e = events[i + eventScrollOffset];
            int row = y + 3 + i;
            bool selected = i + eventScrollOffset == selectedEvent;
            // Rows are drawn in the error color for error levels and in the warning color
            // otherwise.
            string color = selected ? Theme.Selected : e.Level.Contains("Error", StringComparison.OrdinalIgnoreCase) ? Theme.Error : Theme.Warn;
            string when = e.TimeCreated?.ToString("MM-dd HH:mm:ss") ?? "n/a";
            string text = $"{(selected ? ">" : " ")} {when,-16} {Text.Fit(e.LogName, 12),-12} {Text.Fit(e.Level, 9),-9} {e.Id,6} {Text.Fit(e.Provider + ": " + e.Message, Math.Max(8, w - 61))}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }
        if (detailH > 0 && events.Count > 0)
        {
            EventSnapshot e = events[selectedEvent];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit($"Event {e.Id}  {e.Level}  {e.LogName}  {e.TimeCreated}", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit("Provider " + e.Provider, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 3, x + 2, Theme.SoftText, Text.Fit(e.Message, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 4, x + 2, Theme.SoftText, "c copy event  e export CSV  r refresh");
        }
        else if (events.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No recent errors or warnings match the current filter.");
        }
    }

    /// <summary>
    /// Same layout as the services page; start and stop go through the service action kinds.
    /// </summary>
    private void DrawDriversPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(driverFilter) ? "" : " filter:" + driverFilter;
        canvas.Box(x, y, w, h, "system drivers" + label);
        List<DriverSnapshot> drivers = GetVisibleDrivers();
        selectedDriver = Math.Clamp(selectedDriver, 0, Math.Max(0, drivers.Count - 1));
        int running = snapshot.Drivers.Count(d => string.Equals(d.State, "Running", StringComparison.OrdinalIgnoreCase));
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedDriver, visibleRows, ref driverScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Drivers {snapshot.Drivers.Count}  Running {running}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  STATE       START       NAME                         DISPLAY");
        for (int i = 0; i < visibleRows && i + driverScrollOffset < drivers.Count; i++)
        {
            DriverSnapshot d = drivers[i + driverScrollOffset];
            int row = y + 3 + i;
            bool selected = i + driverScrollOffset == selectedDriver;
            string color = selected ? Theme.Selected : string.Equals(d.State, "Running", StringComparison.OrdinalIgnoreCase) ? Theme.Muted : Theme.SoftText;
            string text = $"{(selected ? ">" : " ")} {Text.Fit(d.State, 10),-10} {Text.Fit(d.StartMode, 10),-10} {Text.Fit(d.Name, 28),-28} {Text.Fit(d.DisplayName, Math.Max(8, w - 56))}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }
        if (detailH > 0 && drivers.Count > 0)
        {
            DriverSnapshot driver = drivers[selectedDriver];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit($"Selected driver: {driver.Name}  ({driver.DisplayName})", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"State {driver.State}  Start {driver.StartMode}  Path: {driver.Path ?? "n/a"}", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 3, x + 2, pendingAction?.Id == driver.Name ? Theme.Warn : Theme.SoftText, pendingAction?.Id == driver.Name
                ? "Enter confirms action, Esc cancels"
                : "o/x/Delete stop driver  a start driver  c copy name  e export CSV  r refresh");
        }
        else if (drivers.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No drivers match the current filter.");
        }
    }

    /// <summary>
    /// Draws a fixed list of summary lines; lines past h - 2 are cut off.
    /// </summary>
    private void DrawSecurityPage(Canvas canvas, int x, int y, int w, int h)
    {
        canvas.Box(x, y, w, h, "security / updates / firewall / hardware");
        SecuritySnapshot security = snapshot.Security;
        HealthScore health = ComputeHealthScore();
        string[] lines =
        [
            $"Health score: {health.Score:0}% ({health.Label})",
            "Defender real-time: " + security.DefenderRealTime,
            "Defender antivirus: " + security.DefenderAntivirus,
            $"Signature age: {security.DefenderSignatureAgeDays} days",
            $"Firewall domain/private/public: {security.FirewallDomain} / {security.FirewallPrivate} / {security.FirewallPublic}",
            "Latest hotfix: " + security.LatestHotFix,
            $"Pending reboot: {security.PendingReboot}",
            "GPU: " + security.GpuSummary,
            "Thermal: " + security.ThermalSummary,
            "",
            "c copy summary  e export CSV  r refresh"
        ];
        for (int i = 0; i < lines.Length && i < h - 2; i++)
        {
            // Colors by line index: 0 is health (100 minus score, so lower health looks hotter);
            // 1, 2 and 4 warn when they contain False or Off; 6 warns on a pending reboot.
            // Reordering the lines array means updating these indices.
            string color = i switch
            {
                0 => Color.Percent(100 - health.Score),
                1 or 2 or 4 => lines[i].Contains("False", StringComparison.OrdinalIgnoreCase) || lines[i].Contains("Off", StringComparison.OrdinalIgnoreCase) ? Theme.Warn : Theme.Highlight,
                6 => security.PendingReboot ? Theme.Warn : Theme.Ok,
                _ => Theme.Muted
            };
            canvas.Text(y + 1 + i, x + 2, color, Text.Fit(lines[i], Math.Max(5, w - 4)));
        }
    }

    /// <summary>
    /// Path and name are shown concatenated, matching the copy format.
    /// </summary>
    private void DrawTasksPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(taskFilter) ? "" : " filter:" + taskFilter;
        canvas.Box(x, y, w, h, "task scheduler" + label);
        List<ScheduledTaskSnapshot> tasks = GetVisibleTasks();
        selectedTask = Math.Clamp(selectedTask, 0, Math.Max(0, tasks.Count - 1));
        // Enabled and running counts are taken over all tasks, not just visible ones.
        int enabled = snapshot.ScheduledTasks.Count(t => t.Enabled);
        int running = snapshot.ScheduledTasks.Count(t => string.Equals(t.State, "Running", StringComparison.OrdinalIgnoreCase));
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedTask, visibleRows, ref taskScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Tasks {snapshot.ScheduledTasks.Count}  Enabled {enabled}  Running {running}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  EN  STATE       LAST RUN           NEXT RUN           PATH / NAME");
        for (int i = 0; i < visibleRows && i + taskScrollOffset < tasks.Count; i++)
        {
            ScheduledTaskSnapshot t = tasks[i + taskScrollOffset];
            int row = y + 3 + i;
            bool selected = i + taskScrollOffset == selectedTask;
            string color = selected ? Theme.Selected : t.Enabled ? Theme.Muted : Theme.SoftText;
            string last = t.LastRunTime?.ToString("MM-dd HH:mm") ?? "n/a";
            string next = t.NextRunTime?.ToString("MM-dd HH:mm") ?? "n/a";
            string text = $"{(selected ? ">" : " ")} {(t.Enabled ? "yes" : "no "),-3} {Text.Fit(t.State, 10),-10} {last,-16} {next,-16} {Text.Fit(t.TaskPath + t.TaskName, Math.Max(8, w - 56))}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }
        if (detailH > 0 && tasks.Count > 0)
        {
            ScheduledTaskSnapshot task = tasks[selectedTask];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit("Selected task: " + task.TaskPath + task.TaskName, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"State {task.State}  Enabled {task.Enabled}  Action: {task.Action}", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 3, x + 2, pendingAction?.Id == task.Id ? Theme.Warn : Theme.SoftText, pendingAction?.Id == task.Id
                ? "Enter confirms action, Esc cancels"
                : "x start task  a enable  d/Delete disable  c copy name  e export CSV  r refresh");
        }
        else if (tasks.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No scheduled tasks match the current filter.");
        }
    }

    /// <summary>
    /// Block actions are drawn in the warning color in their own column.
    /// </summary>
    private void DrawFirewallPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(firewallFilter) ? "" : " filter:" + firewallFilter;
        canvas.Box(x, y, w, h, "firewall rules" + label);
        List<FirewallRuleSnapshot> rules = GetVisibleFirewallRules();
        selectedFirewallRule = Math.Clamp(selectedFirewallRule, 0, Math.Max(0, rules.Count - 1));
        int enabled = snapshot.FirewallRules.Count(r => r.Enabled);
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedFirewallRule, visibleRows, ref firewallScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Rules {snapshot.FirewallRules.Count}  Enabled {enabled}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  EN  DIR       ACTION    PROFILE        DISPLAY NAME");
        for (int i = 0; i < visibleRows && i + firewallScrollOffset < rules.Count; i++)
        {
            FirewallRuleSnapshot r = rules[i + firewallScrollOffset];
            int row = y + 3 + i;
            bool selected = i + firewallScrollOffset == selectedFirewallRule;
            string color = selected ? Theme.Selected : r.Enabled ? Theme.Muted : Theme.SoftText;
            string action = string.Equals(r.Action, "Block", StringComparison.OrdinalIgnoreCase) ? Theme.Warn : color;
            canvas.Text(row, x + 2, color, $"{(selected ? ">" : " ")} {(r.Enabled ? "yes" : "no "),-3} {Text.Fit(r.Direction, 9),-9}");
            canvas.Text(row, x + 18, action, $"{Text.Fit(r.Action, 8),-8}");
            canvas.Text(row, x + 27, color, $"{Text.Fit(r.Profile, 14),-14} {Text.Fit(r.DisplayName, Math.Max(8, w - 44))}");
        }
        if (detailH > 0 && rules.Count > 0)
        {
            FirewallRuleSnapshot rule = rules[selectedFirewallRule];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit("Selected rule: " + rule.DisplayName, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"Name {rule.Name}  Enabled {rule.Enabled}  {rule.Direction} {rule.Action} {rule.Profile}  Group {Blank(rule.Group)}", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 3, x + 2, pendingAction?.Id == rule.Name ? Theme.Warn : Theme.SoftText, pendingAction?.Id == rule.Name
                ? "Enter confirms action, Esc cancels"
                : "a enable rule  d/x/Delete disable rule  c copy name  e export CSV  r refresh");
        }
        else if (rules.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No firewall rules match the current filter.");
        }
    }

    /// <summary>
    /// Counts only enabled entries of kind User. Groups show their members as detail; users show
    /// their description.
    /// </summary>
    private void DrawUsersPage(Canvas canvas, int x, int y, int w, int h)
    {
        string label = string.IsNullOrWhiteSpace(userFilter) ? "" : " filter:" + userFilter;
        canvas.Box(x, y, w, h, "local users / groups" + label);
        List<LocalUserSnapshot> users = GetVisibleUsers();
        selectedUser = Math.Clamp(selectedUser, 0, Math.Max(0, users.Count - 1));
        int admins = snapshot.LocalUsers.Count(u => u.IsAdmin);
        int enabled = snapshot.LocalUsers.Count(u => string.Equals(u.Kind, "User", StringComparison.OrdinalIgnoreCase) && u.Enabled);
        int detailH = h >= 14 ? 4 : 0;
        int visibleRows = Math.Max(0, h - 4 - detailH);
        KeepSelectionVisible(selectedUser, visibleRows, ref userScrollOffset);
        canvas.Text(y + 1, x + 2, Theme.Highlight, $"Entries {snapshot.LocalUsers.Count}  Enabled users {enabled}  Admin entries {admins}");
        canvas.Text(y + 2, x + 2, Theme.Title, "  KIND    EN  ADM LAST LOGON        NAME / DETAILS");
        for (int i = 0; i < visibleRows && i + userScrollOffset < users.Count; i++)
        {
            LocalUserSnapshot u = users[i + userScrollOffset];
            int row = y + 3 + i;
            bool selected = i + userScrollOffset == selectedUser;
            string color = selected ? Theme.Selected : u.IsAdmin ? Theme.Warn : Theme.Muted;
            string last = u.LastLogon?.ToString("MM-dd HH:mm") ?? "n/a";
            string detail = string.Equals(u.Kind, "Group", StringComparison.OrdinalIgnoreCase) ? u.Members : u.Description ?? "";
            string text = $"{(selected ? ">" : " ")} {Text.Fit(u.Kind, 7),-7} {(u.Enabled ? "yes" : "no "),-3} {(u.IsAdmin ? "yes" : "no "),-3} {last,-15} {Text.Fit(u.Name + " :: " + detail, Math.Max(8, w - 42))}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }
        if (detailH > 0 && users.Count > 0)
        {
            LocalUserSnapshot user = users[selectedUser];
            int detailRow = y + h - detailH;
            canvas.Text(detailRow, x + 2, Theme.Border, new string('-', Math.Max(1, w - 4)));
            canvas.Text(detailRow + 1, x + 2, Theme.Highlight, Text.Fit("Selected " + user.Kind + ": " + user.Name, Math.Max(5, w - 4)));
            canvas.Text(detailRow + 2, x + 2, Theme.Muted, Text.Fit($"Enabled {user.Enabled}  Admin {user.IsAdmin}  LastLogon {user.LastLogon?.ToString("yyyy-MM-dd HH:mm:ss") ?? "n/a"}  Members: {Blank(user.Members)}", Math.Max(5, w - 4)));
            canvas.Text(detailRow + 3, x + 2, Theme.SoftText, "c copy entry  e export CSV  r refresh");
        }
        else if (users.Count == 0)
        {
            canvas.Text(y + 3, x + 2, Theme.Warn, "No users or groups match the current filter.");
        }
    }

    /// <summary>
    /// Moves the offset only as far as needed. Example: selected 25, 10 rows and offset 0 give
    /// offset 16, showing 16 to 25; selecting 12 afterwards sets offset 12.
    /// </summary>
    private static void KeepSelectionVisible(int selected, int visibleRows, ref int scrollOffset)
    {
        if (selected < scrollOffset)
            scrollOffset = selected;
        else if (selected >= scrollOffset + visibleRows)
            scrollOffset = selected - visibleRows + 1;
        // Keeps the offset from going negative.
        scrollOffset = Math.Max(0, scrollOffset);
    }

    /// <summary>
    /// The title shows sort key, direction, tree mode and filter. The detail block is 6 rows when h
    /// is at least 20, 4 rows when h is at least 18, and absent otherwise.
    /// </summary>
    private void DrawProcesses(Canvas canvas, int x, int y, int w, int h)
    {
        string filterLabel = string.IsNullOrWhiteSpace(processFilter) ? "" : " filter:" + processFilter;
        string treeLabel = treeMode ? " tree" : "";
        canvas.Box(x, y, w, h, $"processes sort:{sortColumn}{(reverseSort ? " desc" : " asc")}{treeLabel}{filterLabel}");
        List<ProcessSnapshot> processes = GetVisibleProcesses();
        selectedProcess = Math.Clamp(selectedProcess, 0, Math.Max(0, processes.Count - 1));

        int detailH = h >= 20 ? 6 : h >= 18 ? 4 : 0;
        // A header row plus the two borders leave h - 3 - detailH list rows: h 20 gives 11.
        int visibleRows = Math.Max(0, h - 3 - detailH);

        // The same scroll rule as KeepSelectionVisible, written inline for the process offset.
        if (selectedProcess < scrollOffset)
            scrollOffset = selectedProcess;
        else if (selectedProcess >= scrollOffset + visibleRows)
            scrollOffset = selectedProcess - visibleRows + 1;

        canvas.Text(y + 1, x + 2, Theme.Title, " PID     CPU%     MEM       THR   NAME");
        for (int i = 0; i < visibleRows && i + scrollOffset < processes.Count; i++)
        {
            ProcessSnapshot p = processes[i + scrollOffset];
            int row = y + 2 + i;
            bool selected = i + scrollOffset == selectedProcess;
            // Rows above 15% CPU use the CPU color unless selected.
            string color = selected ? Theme.Selected : p.CpuPercent > 15 ? Theme.Cpu : Theme.Muted;
            string pointer = selected ? ">" : " ";
            int nameWidth = Math.Max(8, w - 39);
            int depth = GetTreeDepth(p);
            // Indents two spaces per depth, capped so the name keeps at least three cells, then
            // adds a corner mark for children. Depth 2 gives four spaces and "└ ".
            string prefix = treeMode ? new string(' ', Math.Min(depth * 2, Math.Max(0, nameWidth - 3))) + (depth > 0 ? "└ " : "") : "";
            string text = $"{pointer}{p.Pid,6} {p.CpuPercent,7:0.0} {Units.Size(p.MemoryBytes),10} {p.ThreadCount,5} {Text.Fit(prefix + p.Name, nameWidth)}";
            canvas.Text(row, x + 2, color, Text.Fit(text, w - 4));
        }

        if (detailH > 0 && processes.Count > 0)
        {
            ProcessSnapshot selected = processes[selectedProcess];
            int detailY = y + h - detailH;
            canvas.Text(detailY, x + 2, Theme.Border, new string('─', Math.Max(1, w - 4)));
            canvas.Text(detailY + 1, x + 2, Theme.Highlight, $"Selected PID {selected.Pid}  PPID {selected.ParentPid}  {selected.Name}");
            canvas.Text(detailY + 1, x + Math.Min(w - 38, 42), selected.Responding ? Theme.Muted : Theme.Warn, $"CPU {selected.CpuPercent:0.0}%  MEM {Units.Size(selected.MemoryBytes)}  THR {selected.ThreadCount}  HND {selected.HandleCount}");
            string started = selected.StartTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "n/a";
            canvas.Text(detailY + 2, x + 2, Theme.Muted, Text.Fit($"Priority {selected.Priority}  Started {started}  Path: {selected.Path ?? "n/a"}", Math.Max(5, w - 4)));
            // Only KillProcess shows the confirmation prompt here. Other process actions store the
            // same PID but a different Kind.
            bool confirming = pendingAction?.Kind == PendingActionKind.KillProcess
                && pendingAction.Value.Id == selected.Pid.ToString(CultureInfo.InvariantCulture);
            if (detailH >= 6)
            {
                // Each graph gets half the usable width. The RAM graph is scaled to this process's
                // own peak, at least 0.1.
                int half = Math.Max(10, (w - 24) / 2);
                double maxMemory = Math.Max(0.1, selected.MemoryHistory.Count == 0 ? 0.1 : selected.MemoryHistory.Max());
                canvas.Text(detailY + 3, x + 2, Theme.Cpu, Text.Fit("CPU " + Graph.Line(selected.CpuHistory, half, 100), Math.Max(5, half + 5)));
                canvas.Text(detailY + 3, x + half + 10, Theme.Memory, Text.Fit("RAM " + Graph.Line(selected.MemoryHistory, half, maxMemory), Math.Max(5, half + 5)));
                canvas.Text(detailY + 4, x + 2, Theme.Muted, $"Network conns {selected.NetworkConnectionCount}  established {selected.EstablishedConnectionCount}");
                canvas.Text(detailY + 5, x + 2, confirming ? Theme.Warn : Theme.SoftText, confirming ? "Enter confirms action, Esc cancels" : "x kill  b kill tree  z suspend  u resume  p AboveNormal  n Normal  c copy  e export");
            }
            else
            {
                canvas.Text(detailY + 3, x + 2, confirming ? Theme.Warn : Theme.SoftText, confirming ? "Enter confirms kill, Esc cancels" : "x kill  b kill tree  z suspend  u resume  p/n priority  c copy  e export");
            }
        }
        else if (processes.Count == 0)
        {
            canvas.Text(y + 2, x + 2, Theme.Warn, "No processes match the current filter.");
        }
    }

    /// <summary>
    /// Draws a centered box at most 82 wide; each line is padded to the inner width so the page
    /// below does not show through. Example 120x40: w 82, h 36, x 20, y 3; lines beyond h - 2 are
    /// cut off.
    /// </summary>
    private static void DrawHelp(Canvas canvas, int width, int height)
    {
        string[] lines =
        [
            "q / Esc     quit",
            "h / F1      toggle this help",
            "Space       pause updates",
            "1..9        monitor, USB, services, network, startup, events, drivers, security, tasks",
            "F9/F10      firewall rules, local users/groups",
            "/ or f      edit filter for the current page",
            "0           clear current page filter",
            "s           save current snapshot as JSON",
            "+ / -       change update interval",
            "Up/Down     move selection, PageUp/PageDown faster, Home/End first/last",
            "",
            "Monitor page:",
            "Tab         cycle process sort column",
            "r           reverse process sort",
            "t           toggle process tree",
            "p / n       set selected process priority AboveNormal / Normal",
            "b / z / u   kill process tree, suspend process, resume process",
            "c           copy selected executable path",
            "e           export visible processes as CSV",
            "x / Delete  arm kill for selected process",
            "",
            "USB page:",
            "d/x/Delete  disable selected USB device",
            "a           enable selected USB device",
            "c           copy selected USB InstanceId",
            "e           export USB devices and drivers as CSV",
            "r           refresh USB inventory",
            "",
            "Services page:",
            "o/x/Delete  stop selected service",
            "r           restart selected service",
            "a           start selected service",
            "c           copy selected service name",
            "e           export visible services as CSV",
            "",
            "Network: x kill owner, c copy endpoint, e export, r refresh",
            "Startup: c copy command, e export, r refresh",
            "Events:  c copy event, e export, r refresh",
            "Drivers: o/x stop, a start, c copy name, e export, r refresh",
            "Security: c copy summary, e export, r refresh",
            "Tasks:    x start, a enable, d disable, c copy, e export, r refresh",
            "Firewall: a enable, d/x disable, c copy, e export, r refresh",
            "Users:    c copy, e export, r refresh",
            "Enter       confirm pending action, Esc cancels"
        ];

        int w = Math.Min(82, width - 8);
        int h = Math.Min(lines.Length + 2, height - 4);
        int x = (width - w) / 2 + 1;
        int y = (height - h) / 2 + 1;
        canvas.Box(x, y, w, h, "help");
        for (int i = 0; i < Math.Max(0, h - 2) && i < lines.Length; i++)
            canvas.Text(y + 1 + i, x + 1, Theme.Highlight, (" " + Text.Fit(lines[i], w - 3)).PadRight(w - 2));
    }

    /// <summary>
    /// Clamps to 0 to 100 and fills round(width × percent / 100) cells. Example: width 10 at 37%
    /// gives 4 full and 6 empty cells. Math.Round rounds halves to even, so 25% of 10 gives 2.
    /// </summary>
    private static string Meter(double percent, int width)
    {
        percent = Math.Clamp(percent, 0, 100);
        int filled = (int)Math.Round(width * percent / 100.0);
        return new string('█', filled) + new string('░', Math.Max(0, width - filled));
    }
}
