/*
 * Runs a desktop PDF page editor: a thumbnail grid and page preview, a licence tab and an about
 * tab, a menu and toolbar, a status strip, and a panel of update notices. Commands that do work
 * are started through Run, and SafeAsync turns their exceptions into status text and dialogs and
 * clears the busy flag afterwards. Edits go through ApplyAsync, which runs an engine call on the
 * thread pool against the DocumentSession held in _doc. FinishChangeAsync then clears the busy
 * state, and RebuildThumbsAsync refills the grid with placeholders and renders the real thumbnails
 * one at a time. The counters _thumbGen and _previewGen let newer work make older background
 * renders drop their results. Paid tools pass Gate first, and the click-on-page tools park a
 * callback in _onPoint or _onRect until the preview reports a pick.
 */
using Serilog;
using PageBench.Core.Config;
using PageBench.Core.Licensing;
using PageBench.Core.Pdf;
using PageBench.Core.Updates;
using PageBench.Core.Workbench;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;

namespace PageBench.UI;

/// <summary>
/// The PageBench window: a page grid beside a preview, with a tool menu above them, a
/// License tab beside them, and a status bar underneath. Every command runs on the same
/// small async path: disable the controls, work on the engine's thread, reload the
/// document into the session and the page grid, re-enable. Failures and licence refusals
/// arrive as status text and dialogs, never as exceptions.
/// </summary>
internal sealed class MainForm : Form
{
  // Page thumbnail size in the grid, in pixels.
  private const int ThumbW = 120;
  private const int ThumbH = 160;

  /// <summary>
  /// Read from AppLicense on every use rather than cached, so RefreshEdition and Gate always see
  /// the edition as it is at that moment.
  /// </summary>
  private static bool Paid => AppLicense.IsPaidEdition;

  /// <summary>
  /// Loaded once in the constructor and changed in memory by commands (last folders, watermark
  /// text, signature path, image dpi). It is written back by SettingsStore.Save when a file is
  /// opened or saved, and again when the form closes.
  /// </summary>
  private readonly AppSettings _settings;
  /// <summary>
  /// Null means no document is open, and almost every command returns early in that case. The
  /// session holds the bytes, the password, the revision counter, the dirty flag and the undo
  /// history used below.
  /// </summary>
  private DocumentSession? _doc;
  private readonly UpdateNoticeModel _updateModel;
  /// <summary>
  /// Assigned by BuildLicenseTab, which the constructor calls, so it is set before any event can
  /// reach it.
  /// </summary>
  private LicensePanel _licensePanel = null!;

  private readonly TabControl _tabs;
  private TabPage _pagesTab = null!;
  private TabPage _licenseTab = null!;
  /// <summary>
  /// Hidden until ShowNotices adds at least one row, and hidden again when the last row is removed.
  /// </summary>
  private readonly FlowLayoutPanel _updates;
  /// <summary>
  /// Image i belongs to grid item i. RebuildThumbsAsync adds both in step, so replacing image i
  /// repaints exactly page i.
  /// </summary>
  private readonly ImageList _imgs;
  private readonly ListView _thumbs;
  private readonly PagePreview _preview;
  private readonly ToolStripStatusLabel _status;
  private readonly ToolStripStatusLabel _pageInfo;
  private readonly Panel _freeBar;
  /// <summary>
  /// A debounce for the preview. Each selection change restarts it, and only the tick 140 ms after
  /// the last change renders a page.
  /// </summary>
  private readonly System.Windows.Forms.Timer _previewTimer;

  // Menu and toolbar entries that need a document behind them, and those that need a selection.
  private readonly List<ToolStripItem> _needsDoc = new();
  /// <summary>
  /// UpdateEnabled enables these only when a document is open and at least one page is selected.
  /// </summary>
  private readonly List<ToolStripItem> _needsSelection = new();
  /// <summary>
  /// Kept apart from the lists because their Enabled state follows the session's CanUndo, not just
  /// whether a document is open.
  /// </summary>
  private ToolStripItem? _undoItem;
  private ToolStripItem? _undoButton;

  // A generation for thumbnail and preview tasks: a newer document (or an Undo) cancels
  // the work of the old one, because the page indexes no longer mean those pages.
  private int _thumbGen;
  private int _previewGen;
  /// <summary>
  /// The 0-based page the preview shows, or -1 when none is shown. It is set only after a render
  /// succeeds, and the click-on-page tools target this page.
  /// </summary>
  private int _previewPage = -1;
  /// <summary>
  /// True while RebuildThumbsAsync clears and reselects items, so the grid's SelectedIndexChanged
  /// handler skips its work during those programmatic changes.
  /// </summary>
  private bool _building;
  /// <summary>
  /// Set only through SetBusy. Menu, toolbar and tool clicks check it, because SetBusy disables
  /// only the grid and not the menus.
  /// </summary>
  private bool _busy;
  /// <summary>
  /// The 0-based pages being dragged inside the grid, and null at any other time. This is how the
  /// drag handlers tell a page move from a file drop.
  /// </summary>
  private List<int>? _dragging;
  /// <summary>
  /// Cancelled in OnFormClosing to stop the OpenRequests listener started in Load.
  /// </summary>
  private readonly CancellationTokenSource _stopListening = new();

  // The page points of the current document, for page pickers.
  private PdfInfo? _info;
  /// <summary>
  /// The session Revision that _info was read from. PageInfoFor reloads _info whenever the two
  /// differ, so page sizes follow every edit and every undo.
  /// </summary>
  private int _infoRevision = -1;

  // The pending click or drag on the preview, for notes, highlights and placed signatures.
  private Func<double, double, Task>? _onPoint;
  /// <summary>
  /// The code that arms a pick sets only one of these two and clears the other, and EndPick clears
  /// both. So at most one pending pick exists at a time.
  /// </summary>
  private Func<double, double, double, double, Task>? _onRect;

  /// <summary>
  /// Builds every control, wires the form-level events, and defers the startup work (edition,
  /// update check, licence check, file listener, startup file) to Load.
  /// </summary>
  public MainForm()
  {
    // Only the settings object is loaded here. Folders and other remembered values are read from
    // it later, when the dialogs open.
    this._settings = SettingsStore.Load(null);
    // The notice model is tied to the running version, so CheckForUpdateAsync can compare against
    // it.
    this._updateModel = UpdateNoticeModel.ForProduct(AppInfo.Version);

    this._tabs = new TabControl { Dock = DockStyle.Fill };
    this._updates = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Padding = new Padding(8, 4, 8, 4) };
    this._imgs = new ImageList { ImageSize = new Size(ThumbW, ThumbH), ColorDepth = ColorDepth.Depth32Bit };
    // With its handle made, the list copies each picture as it is added, as the grid disposes them
    // right after; without it Mono keeps the disposed pictures and fails to draw them.
    _ = this._imgs.Handle;
    this._thumbs = new ListView
    {
      Dock = DockStyle.Fill,
      View = View.LargeIcon,
      MultiSelect = true,
      HideSelection = false,
      AllowDrop = true,
      BorderStyle = BorderStyle.None,
    };
    this._preview = new PagePreview { Dock = DockStyle.Fill };
    this._status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    this._pageInfo = new ToolStripStatusLabel();
    this._freeBar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 4, 8, 4) };
    // Created stopped. The SelectedIndexChanged handler and RebuildThumbsAsync start it, and its
    // Tick handler stops it again.
    this._previewTimer = new System.Windows.Forms.Timer { Interval = 140 };

    Text = "PageBench";
    // ExtractAssociatedIcon can throw for a missing or unreadable path. Only those two exception
    // kinds are caught; any other exception escapes the constructor.
    try
    {
      // The assembly icon is PageBench's own icon (ApplicationIcon), so the form is
      // never left with a generic one.
      Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
    }
    catch (Exception x) when (x is ArgumentException or System.IO.IOException) { /* keep the default icon */ }
    AutoScaleMode = AutoScaleMode.Dpi;
    ScreenFit.Init(this, new Size(1120, 760), new Size(840, 580), ScreenFit.CursorTarget);
    AllowDrop = true;
    // KeyPreview lets the form see Escape before the focused control does. Escape only cancels
    // when the preview is waiting for a pick, and in that case EndPick drops the armed callback.
    KeyPreview = true;
    KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && _preview.Mode != PickMode.None) { this.EndPick(); SetStatus("Cancelled."); } };
    // These form-level handlers accept PDF files dropped anywhere on the window. The grid has its
    // own handlers that also accept page drags.
    DragEnter += this.OnFormDragEnter;
    DragDrop += this.OnFormDragDrop;

    MenuStrip menu = BuildMenu();
    this.BuildPagesTab();
    this.BuildLicenseTab();
    // The tabs appear in the order they are added: Pages, License, About.
    BuildAboutTab();

    StatusStrip status = new() { SizingGrip = false };
    status.Items.Add(this._status);
    status.Items.Add(this._pageInfo);
    status.Items.Add(new ToolStripStatusLabel("Everything stays on this PC.") { BorderSides = ToolStripStatusLabelBorderSides.Left });

    // The filling control is added first and the menu last. WinForms lays out docked controls
    // starting from the end of the collection, so the menu takes the top edge, the notice panel
    // sits under it, the status strip takes the bottom, and the tabs fill what is left.
    Controls.Add(this._tabs);
    Controls.Add(status);
    Controls.Add(this._updates);
    Controls.Add(menu);
    MainMenuStrip = menu;

    // Edition changes are raised from whatever thread saw them; the screen updates on
    // its own thread.
    AppLicense.LicenseChanged += () => { if (this.IsHandleCreated) BeginInvoke(this.RefreshEdition); };
    // The tick stops the timer first, so each burst of selection changes renders once. ui is false
    // because the preview never sets the busy state.
    this._previewTimer.Tick += async (_, _) => { this._previewTimer.Stop(); await SafeAsync(ShowPreviewAsync, ui: false); };

    // An async event handler. Each background task below is wrapped by SafeAsync, so its
    // exceptions end as dialogs or log entries instead of escaping the handler.
    Load += async (_, _) =>
    {
      RefreshEdition();
      UpdateEnabled();
      this._preview.EmptyText = "Open a PDF (File > Open, or drop one here).";
      // The update check and the licence check are best-effort and never block opening.
      _ = SafeAsync(CheckForUpdateAsync, ui: false);
      _ = SafeAsync(RevalidateAsync, ui: false);
      // The callback arrives off the UI thread, so it is sent across with BeginInvoke and only
      // when the form still has a live handle. A path that arrives while a command runs is
      // dropped, not queued.
      OpenRequests.Listen(path =>
      {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(() =>
        {
          if (_busy) return;                             // never switch documents under a command
          if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
          Activate();
          Run(() => OpenPathsAsync(new[] { path }));     // confirms discard of unsaved changes
        });
      }, this._stopListening.Token);
      // The file named at startup is opened after the listener is in place. It goes through
      // SafeAsync with ui true, so a failure still clears the busy state that OpenPathsAsync set.
      if (Program.StartupFile is string startup)
      {
        await SafeAsync(() => OpenPathsAsync(new[] { startup }));
      }
    };

    ThemeManager.Attach(this);
    FormClosing += this.OnFormClosing;
  }

  // -------------------------------------------------------------------- commands ---

  private ToolStripMenuItem Item(string text, Action act, Keys keys = Keys.None, bool needsDoc = true, bool needsSelection = false)
  {
    ToolStripMenuItem item = new(text) { ShortcutKeys = keys };
    item.Click += (_, _) => { if (!_busy) act(); };
    if (needsDoc) _needsDoc.Add(item);
    if (needsSelection) _needsSelection.Add(item);
    return item;
  }

  /// <summary>
  /// The toolbar counterpart of Item. It has no shortcut, and the tooltip falls back to the button
  /// text.
  /// </summary>
  private ToolStripButton Button(string text, Action act, bool needsDoc = true, bool needsSelection = false, string? tip = null)
  {
    ToolStripButton button = new(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, ToolTipText = tip ?? text };
    button.Click += (_, _) => { if (!_busy) act(); };
    if (needsDoc) _needsDoc.Add(button);
    if (needsSelection) _needsSelection.Add(button);
    return button;
  }

  // The Tools entries, shared by the menu bar and the toolbar's Tools list.
  private void FillToolsMenu(ToolStripItemCollection items, bool withShortcuts)
  {
    // A short local alias so the list below reads as one row per tool.
    ToolStripMenuItem T(string text, Func<Task> run, Feature f) => ToolItem(text, run, f);
    items.Add(T("Compress...", CompressAsync, Feature.Compress));
    items.Add(T("Add text watermark...", WatermarkAsync, Feature.Watermark));
    items.Add(T("Add page numbers...", PageNumbersAsync, Feature.PageNumbers));
    items.Add(new ToolStripSeparator());
    items.Add(T("Fill form fields...", FillFormAsync, Feature.FillForm));
    items.Add(T("Flatten form (make values permanent)...", FlattenAsync, Feature.Flatten));
    items.Add(new ToolStripSeparator());
    items.Add(T("Add signature image...", SignatureAsync, Feature.SignatureImage));
    // BeginAnnotation does not run a long task. It only arms the preview for a click or a drag and
    // returns a completed Task, which fits the Func<Task> slot.
    items.Add(T("Add note (click on the page)", () => BeginAnnotation(AnnotationKind.Note), Feature.Annotate));
    items.Add(T("Add highlight (drag on the page)", () => BeginAnnotation(AnnotationKind.Highlight), Feature.Annotate));
    items.Add(new ToolStripSeparator());
    items.Add(T("Protect with a password...", ProtectAsync, Feature.Protect));
    items.Add(T("Remove the password", UnprotectAsync, Feature.Unprotect));
    items.Add(new ToolStripSeparator());
    items.Add(T("Export pages as images...", ExportImagesAsync, Feature.ExportImages));
  }

  /// <summary>
  /// Tool entries differ from Item in two ways: a click must also pass Gate for its Feature, and
  /// they never join _needsSelection. These tools choose their pages in their own dialogs.
  /// </summary>
  private ToolStripMenuItem ToolItem(string text, Func<Task> run, Feature feature)
  {
    ToolStripMenuItem item = new(text);
    item.Click += (_, _) => { if (!_busy && Gate(feature)) Run(run); };
    _needsDoc.Add(item);
    return item;
  }

  /// <summary>
  /// Builds File, Edit, Pages, Tools and Help. Entries that change the document go through Run,
  /// while view-only entries such as Select all run directly.
  /// </summary>
  private MenuStrip BuildMenu()
  {
    MenuStrip strip = new();

    ToolStripMenuItem file = new("&File");
    file.DropDownItems.Add(this.Item("&Open...", () => Run(OpenDialogAsync), Keys.Control | Keys.O, needsDoc: false));
    file.DropDownItems.Add(this.Item("&Add files to this document...", () => Run(AddFilesAsync)));
    file.DropDownItems.Add(new ToolStripSeparator());
    file.DropDownItems.Add(this.Item("Save &as...", () => Run(SaveAsAsync), Keys.Control | Keys.Shift | Keys.S));
    file.DropDownItems.Add(this.Item("&Save", () => Run(SaveAsync), Keys.Control | Keys.S));
    file.DropDownItems.Add(new ToolStripSeparator());
    file.DropDownItems.Add(this.Item("&Close document", () => Run(CloseDocAsync)));
    // Close raises FormClosing, so OnFormClosing's unsaved-changes question also covers Exit and
    // Alt+F4.
    file.DropDownItems.Add(this.Item("E&xit", Close, Keys.Alt | Keys.F4, needsDoc: false));

    ToolStripMenuItem edit = new("&Edit");
    // Kept in a field so UpdateEnabled can relabel it with the session's UndoLabel.
    this._undoItem = this.Item("&Undo", () => Run(UndoAsync), Keys.Control | Keys.Z);
    edit.DropDownItems.Add(this._undoItem);
    // Runs without Run because it only changes the selection. Each item change raises
    // SelectedIndexChanged, and the preview timer collapses them into one render.
    edit.DropDownItems.Add(this.Item("Select &all pages", () => { foreach (ListViewItem i in this._thumbs.Items) i.Selected = true; }, Keys.Control | Keys.A));

    ToolStripMenuItem pages = new("&Pages");
    // Negative degrees turn the pages counter-clockwise and positive degrees turn them clockwise,
    // as the toolbar tips say.
    pages.DropDownItems.Add(this.Item("Rotate &left", () => Run(() => RotateAsync(-90)), Keys.Control | Keys.L, needsSelection: true));
    pages.DropDownItems.Add(this.Item("Rotate &right", () => Run(() => RotateAsync(90)), Keys.Control | Keys.R, needsSelection: true));
    pages.DropDownItems.Add(this.Item("&Delete", () => Run(DeleteAsync), Keys.Delete, needsSelection: true));
    pages.DropDownItems.Add(this.Item("Move &up", () => Run(() => MoveAsync(-1)), Keys.Alt | Keys.Up, needsSelection: true));
    pages.DropDownItems.Add(this.Item("Move do&wn", () => Run(() => MoveAsync(1)), Keys.Alt | Keys.Down, needsSelection: true));
    pages.DropDownItems.Add(new ToolStripSeparator());
    pages.DropDownItems.Add(this.Item("&Extract to a new file...", () => Run(ExtractAsync), needsSelection: true));
    pages.DropDownItems.Add(this.Item("S&plit into files...", () => Run(SplitAsync)));

    ToolStripMenuItem tools = new("&Tools");
    this.FillToolsMenu(tools.DropDownItems, withShortcuts: true);

    ToolStripMenuItem help = new("&Help");
    // Only switches tabs. It needs no document and no licence.
    help.DropDownItems.Add(this.Item("License...", () => _tabs.SelectedTab = _licenseTab, needsDoc: false));
    // The address passes through OpenUrl, which opens only what UpdateNoticeModel.IsWebLink
    // accepts.
    help.DropDownItems.Add(this.Item("Support", () => OpenUrl("https://support.contoso.example"), needsDoc: false));
    help.DropDownItems.Add(this.Item("Privacy policy", () => OpenUrl("https://www.contoso.example/privacy"), needsDoc: false));

    strip.Items.AddRange(new ToolStripItem[] { file, edit, pages, tools, help });
    return strip;
  }

  // The Pages tab: free organizing tools first (they never need a license), then the
  // rest of the surface. Paid tools gate on the first use, not on selecting a page.
  private void BuildPagesTab()
  {
    this._pagesTab = new TabPage("Pages");

    ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top, Padding = new Padding(4, 2, 4, 2) };
    toolbar.Items.Add(this.Button("Open", () => Run(OpenDialogAsync), needsDoc: false, tip: "Open a PDF (Ctrl+O)"));
    toolbar.Items.Add(this.Button("Save as", () => Run(SaveAsAsync), tip: "Save a copy (Ctrl+Shift+S)"));
    toolbar.Items.Add(new ToolStripSeparator());
    toolbar.Items.Add(this.Button("Rotate left", () => Run(() => RotateAsync(-90)), needsSelection: true, tip: "Rotate the selected pages counter-clockwise (Ctrl+L)"));
    toolbar.Items.Add(this.Button("Rotate right", () => Run(() => RotateAsync(90)), needsSelection: true, tip: "Rotate the selected pages clockwise (Ctrl+R)"));
    toolbar.Items.Add(this.Button("Delete", () => Run(DeleteAsync), needsSelection: true, tip: "Delete the selected pages (Del)"));
    toolbar.Items.Add(this.Button("Move up", () => Run(() => MoveAsync(-1)), needsSelection: true, tip: "Move the selected pages earlier (Alt+Up), or drag them"));
    toolbar.Items.Add(this.Button("Move down", () => Run(() => MoveAsync(1)), needsSelection: true, tip: "Move the selected pages later (Alt+Down), or drag them"));
    toolbar.Items.Add(this.Button("Extract", () => Run(ExtractAsync), needsSelection: true, tip: "Save the selected pages as a new file"));
    toolbar.Items.Add(new ToolStripSeparator());
    toolbar.Items.Add(this.Button("Add files", () => Run(AddFilesAsync), tip: "Merge: add other PDFs to the end of this document"));
    toolbar.Items.Add(this.Button("Split", () => Run(SplitAsync), tip: "Split this document into several files"));
    toolbar.Items.Add(new ToolStripSeparator());
    this._undoButton = this.Button("Undo", () => Run(UndoAsync), tip: "Undo the last change (Ctrl+Z)");
    toolbar.Items.Add(this._undoButton);

    // The paid tools (compress, watermark, forms, signatures, notes, passwords) live
    // behind this single button so a free PDF never looks like a page of disabled
    // buttons.
    ToolStripDropDownButton tools = new("Tools") { ToolTipText = "Compress, watermark, page numbers, forms, signature, notes, passwords, page images" };
    FillToolsMenu(tools.DropDownItems, withShortcuts: false);
    // Registered here because ToolItem registers only the entries inside the drop-down, not the
    // drop-down button itself.
    this._needsDoc.Add(tools);
    toolbar.Items.Add(tools);

    Label free = new() { Dock = DockStyle.Fill, AutoEllipsis = true, Text = "Free edition: organize, merge, split and extract. The other tools need the free 7-day trial or a license." };
    // The label's short text can be cut off by AutoEllipsis; the tooltip carries EditionPolicy's
    // full note.
    new ToolTip().SetToolTip(free, EditionPolicy.FreeNote);
    ThemeApplier.SetRole(free, TextRole.SecondaryText);
    Button trial = new() { Text = "Start the free trial...", AutoSize = true, Dock = DockStyle.Right };
    // Only switches to the License tab, where the panel offers the trial. The trial itself does
    // not start from here.
    trial.Click += (_, _) => _tabs.SelectedTab = _licenseTab;
    this._freeBar.Controls.Add(free);
    this._freeBar.Controls.Add(trial);

    // Binds each item's ImageIndex to _imgs, the pairing that RebuildThumbsAsync keeps in step.
    this._thumbs.LargeImageList = this._imgs;
    this._thumbs.ItemDrag += this.OnThumbDrag;
    this._thumbs.DragEnter += this.OnThumbDragOver;
    this._thumbs.DragOver += this.OnThumbDragOver;
    // Index -1 hides the insertion mark when a drag leaves the grid.
    this._thumbs.DragLeave += (_, _) => this._thumbs.InsertionMark.Index = -1;
    this._thumbs.DragDrop += this.OnThumbDrop;
    this._thumbs.SelectedIndexChanged += (_, _) =>
    {
      if (_building) return;
      UpdateEnabled();
      this._previewTimer.Stop();
      this._previewTimer.Start();                       // only the latest selection is rendered
    };
    // Delete on the grid starts the same DeleteAsync as the menu. It also checks for a document
    // and a selection, and e.Handled stops the list from handling the key again.
    this._thumbs.KeyDown += (_, e) =>
    {
      if (e.KeyCode == Keys.Delete && !_busy && _doc is not null && this._thumbs.SelectedIndices.Count > 0)
      {
        e.Handled = true;
        Run(DeleteAsync);
      }
    };

    // A pick during a command is dropped and must not clear that command's busy state.
    this._preview.PointPicked += (x, y) => _ = SafeAsync(() => OnPointPickedAsync(x, y), ui: !_busy);
    this._preview.RectPicked += (x0, y0, x1, y1) => _ = SafeAsync(() => OnRectPickedAsync(x0, y0, x1, y1), ui: !_busy);

    // Panel1 is fixed, so resizing the window grows or shrinks only the preview. Width is set
    // first so there is room for the 340-pixel splitter distance and the 240-pixel preview minimum
    // before docking resizes the split. The grid's minimum width reuses ThumbH, which is 160.
    SplitContainer split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
    split.Panel1.Controls.Add(this._thumbs);
    split.Panel2.Controls.Add(this._preview);
    split.Width = 1000;
    split.Panel1MinSize = ThumbH;
    split.Panel2MinSize = 240;
    split.SplitterDistance = 340;

    // Same add order as the form: the split fills, the toolbar added last takes the top edge, and
    // the free bar sits under it.
    this._pagesTab.Controls.Add(split);
    this._pagesTab.Controls.Add(this._freeBar);
    this._pagesTab.Controls.Add(toolbar);
    this._tabs.TabPages.Add(this._pagesTab);
  }

  // The License tab: the audited dialog surface, embedded. Disclosure is the same
  // statement About shows.
  private void BuildLicenseTab()
  {
    this._licenseTab = new TabPage("License");
    this._licensePanel = new(new AppLicenseCoreAdapter(AppLicense.Core, new LicenseScreenOptions
    {
      MachineNote = "One purchase includes two keys, for two of your PCs. A key is bound to the first computer that activates it. Starting the free trial needs your email address (one trial per email).",
      Disclosure = "What PageBench sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. When PageBench itself fails, the error (its message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a file PageBench was working on) is sent to SOLMEVIO's AutoTicket service (autoticket.example) so the bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this computer: your PDF files, their text and images, your passwords, form values and signature pictures are never sent anywhere; they are read and written only on this PC.",
    })) { Dock = DockStyle.Fill };
    // The panel raises its own change event. Handling it refreshes the free bar and the status
    // line even if AppLicense.LicenseChanged has not fired yet.
    this._licensePanel.LicenseChanged += (_, _) => RefreshEdition();
    this._licenseTab.Controls.Add(this._licensePanel);
    this._tabs.TabPages.Add(this._licenseTab);
  }

  // The About tab carries the data-disclosure text and the local update-message choice.
  private void BuildAboutTab()
  {
    TabPage about = new("About");
    TextBox text = new()
    {
      Dock = DockStyle.Fill,
      Multiline = true,
      ReadOnly = true,
      ScrollBars = ScrollBars.Vertical,
      BorderStyle = BorderStyle.None,
      TabStop = false,
      Text = "PageBench " + AppInfo.Version + "\r\n\r\n" +
             "PageBench is a PDF toolkit for Windows: reorder, rotate, delete and extract pages, merge, split, compress, text watermark, page numbers, fill and flatten forms, signature image, notes and highlights, password protection and page images. It does not edit the existing text of a page.\r\n\r\n" +
             "Everything is done on this PC. What PageBench sends off this computer: to the SOLMEVIO licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. When PageBench itself fails, the error (its message and where in the program it happened, with passwords, e-mail addresses and the Windows user name in file paths masked; the error text can still name a file PageBench was working on) is sent to SOLMEVIO's AutoTicket service (autoticket.example) so the bug gets fixed; this is always on and cannot be switched off. The update check asks SOLMEVIO's Ratchet service whether a newer version exists (the version number only); an administrator's DisableUpdateChecks policy turns that off. Nothing else leaves this computer: your PDF files, their text and images, your passwords, form values and signature pictures are never sent anywhere; they are read and written only on this PC.\r\n\r\n" +
             "Privacy: https://www.contoso.example/privacy\r\n" + "Support: https://support.contoso.example\r\n\r\n" + "(c) Contoso Labs, LLC",
    };
    // The box starts checked unless the model reports MessagesOff. Toggling it writes straight to
    // the model, with no OK step.
    CheckBox messages = new()
    {
      Text = "Show update messages",
      AutoSize = true,
      Dock = DockStyle.Bottom,
      Checked = !this._updateModel.MessagesOff,
      Padding = new Padding(8),
    };
    messages.CheckedChanged += (_, _) => this._updateModel.SetMessages(messages.Checked, false);
    about.Controls.Add(text);
    about.Controls.Add(messages);
    this._tabs.TabPages.Add(about);
  }

  // ----------------------------------------------------------------- state / UI ----

  private void SetStatus(string text) => this._status.Text = text;

  /// <summary>
  /// The free bar shows only in the free edition. The status line is replaced, so any earlier
  /// command message is overwritten whenever the edition is refreshed.
  /// </summary>
  private void RefreshEdition()
  {
    this._freeBar.Visible = !Paid;
    SetStatus(Paid ? AppLicense.StatusText() : "Free edition.");
  }

  // Buttons by document and selection, and the status strip's page counters and title.
  private void UpdateEnabled()
  {
    bool hasDoc = this._doc is not null;
    bool hasSel = this._thumbs.SelectedIndices.Count > 0;
    foreach (ToolStripItem item in this._needsDoc) item.Enabled = hasDoc;
    foreach (ToolStripItem item in this._needsSelection) item.Enabled = hasDoc && hasSel;
    if (this._undoItem is not null)
    {
      this._undoItem.Enabled = this._doc?.CanUndo == true;
      this._undoItem.Text = this._doc?.CanUndo == true ? "&Undo " + this._doc.UndoLabel : "&Undo";
    }
    if (this._undoButton is not null) this._undoButton.Enabled = this._doc?.CanUndo == true;
    this._pageInfo.Text = hasDoc
      ? $"{this._doc!.PageCount} page{(this._doc.PageCount == 1 ? "" : "s")}" + (hasSel ? $", {this._thumbs.SelectedIndices.Count} selected" : "")
      : "";
    Text = hasDoc ? (this._doc!.Path is string p ? System.IO.Path.GetFileName(p) : "Untitled") + (this._doc.Dirty ? "*" : "") + " - PageBench " + AppInfo.Version : "PageBench " + AppInfo.Version;
  }

  /// <summary>
  /// Sorted ascending, so element 0 is always the lowest page. The preview, Spec and the dialogs
  /// all depend on that order.
  /// </summary>
  private List<int> Selected()
    => this._thumbs.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();

  // The selection as a 1-based page spec ("1,3-5,8"), the same grammar the engine takes.
  private static string Spec(IReadOnlyList<int> pages0) => PageSpec.Describe(pages0);

  /// <summary>
  /// Returns the cached engine info for a 0-based page, reloading it when the revision changed. It
  /// returns null when no document is open or the index is out of range, and the pick callbacks
  /// turn that null into a "no longer there" error.
  /// </summary>
  private PdfPageInfo? PageInfoFor(int index0)
  {
    if (this._doc is null) return null;
    if (this._info is null || this._infoRevision != this._doc.Revision)
    {
      this._info = PdfEngine.Info(this._doc.Data, this._doc.Password);
      this._infoRevision = this._doc.Revision;
    }
    // The range check keeps a page number captured before an edit from indexing past a shorter
    // document.
    return index0 >= 0 && index0 < this._info.Pages.Count ? this._info.Pages[index0] : null;
  }

  // Web links only: update notices are rendered as clickable text, so a malformed or
  // hostile link must never reach the shell.
  private static void OpenUrl(string? url)
  {
    if (!UpdateNoticeModel.IsWebLink(url)) return;
    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url!) { UseShellExecute = true }); }
    catch (System.ComponentModel.Win32Exception) { /* no browser registered */ }
  }

  // ----------------------------------------------------------------- threading ----

  // Every command starts here: one wrapper for busy state, cancellation and bad files.
  private void Run(Func<Task> work) => _ = SafeAsync(work);

  // ui is false for background work that never set the busy state, so it is left alone.
  private async Task SafeAsync(Func<Task> work, bool ui = true)
  {
    try
    {
      await work();
    }
    catch (OperationCanceledException) { }
    catch (PdfEngineException ex)
    {
      Log.Warning("PDF operation was refused: {Failure}", ex.Failure);
      SetStatus(ex.Message);
      MessageBox.Show(this, ex.Message, "PageBench", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
    {
      // A Dropbox or antivirus lock is the everyday failure: say what happened and
      // leave the document as it was; nothing else follows.
      Log.Warning(ex, "File access failed");
      SetStatus("The file could not be read or written: " + ex.Message);
      MessageBox.Show(this, "The file could not be read or written: " + ex.Message, "PageBench", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    catch (Exception ex)
    {
      Log.Error(ex, "UI.Action");
      MessageBox.Show(this, "Something went wrong and was reported to SOLMEVIO: " + ex.Message, "PageBench", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    finally
    {
      // This runs after every outcome, so a command that set busy and then threw still gives the
      // window back.
      if (ui) SetBusy(false);
    }
  }

  /// <summary>
  /// The grid is disabled while busy, but menus and buttons stay enabled. Their handlers check
  /// _busy instead.
  /// </summary>
  private void SetBusy(bool busy)
  {
    this._busy = busy;
    UseWaitCursor = busy;
    this._thumbs.Enabled = !busy;
  }

  // One gate, used by every paid command's first click: the label names why, the tab jumps
  // to where a licence is bought, and the verdict itself is the audited EditionPolicy's.
  private bool Gate(Feature feature)
  {
    if (EditionPolicy.CanUse(feature, Paid)) return true;
    if (MessageBox.Show(this, EditionPolicy.NeedsLicense(feature) + "\r\n\r\nOpen the License tab now?", "PageBench", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
    {
      _tabs.SelectedTab = _licenseTab;
    }
    return false;
  }

  /// <summary>
  /// Catches its own exceptions, so a failed licence check is only logged and never produces
  /// SafeAsync's dialog. After a successful check the edition bar and the panel are refreshed.
  /// </summary>
  private async Task RevalidateAsync()
  {
    try
    {
      await AppLicense.RevalidateIfDueAsync();
      RefreshEdition();
      this._licensePanel?.RefreshState();
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "License revalidation failed");
    }
  }

  /// <summary>
  /// Passes the default token, so closing the form does not cancel the check. Whatever notices the
  /// result produces replace the panel's rows.
  /// </summary>
  private async Task CheckForUpdateAsync()
  {
    SOLMEVIO.Tools.UpdateCheckResult result = await this._updateModel.CheckAsync(default);
    ShowNotices(this._updateModel.NoticesFor(result));
  }

  // One row per notice above the tabs; each button acts on the notice and removes its row.
  private void ShowNotices(IReadOnlyList<UpdateNotice> notices)
  {
    this._updates.Controls.Clear();
    foreach (UpdateNotice n in notices)
    {
      FlowLayoutPanel row = new()
      {
        AutoSize = true,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        MaximumSize = new Size(Math.Max(300, ClientSize.Width - 30), 0),
      };
      LinkLabel text = new() { Text = n.Text, AutoSize = true, MaximumSize = new Size(Math.Max(300, ClientSize.Width - 40), 0) };
      // A new LinkLabel treats its whole text as one link. Clearing it first means only the ranges
      // found by LinksIn are clickable, each carrying its address as LinkData.
      text.Links.Clear();
      foreach ((int start, int length, string url) in UpdateNoticeModel.LinksIn(n.Text)) text.Links.Add(start, length, url);
      text.LinkClicked += (_, e) => OpenUrl(e.Link?.LinkData as string);
      row.Controls.Add(text);

      void AddButton(string label, Action act)
      {
        Button button = new() { Text = label, AutoSize = true };
        button.Click += (_, _) =>
        {
          act();
          // Disposing the row also removes it from the panel's Controls, so the count below is the
          // number of rows still shown and the panel hides after the last one.
          row.Dispose();
          this._updates.Visible = this._updates.Controls.Count > 0;
        };
        row.Controls.Add(button);
      }

      if (n.Kind == UpdateNoticeKind.NewVersion)
      {
        if (n.ReleaseNotesUrl is not null) AddButton("Release notes", () => OpenUrl(n.ReleaseNotesUrl));
        AddButton("Skip this version", () => this._updateModel.SkipVersion(n));
        AddButton("Don't show update messages", () => this._updateModel.SetMessages(false, false));
      }
      else
      {
        if (n.OfferAddToRatchet)
        {
          Button add = new() { Text = "Add to Ratchet", AutoSize = true };
          // The button is disabled while the request is pending, so a second click cannot send it
          // again. It is re-enabled only when the model reports it did not add.
          add.Click += async (_, _) =>
          {
            add.Enabled = false;
            (bool added, string message) = await this._updateModel.AddToRatchetAsync(default);
            SetStatus(message);
            if (added) row.Dispose();
            else add.Enabled = true;
          };
          row.Controls.Add(add);
        }
        AddButton("Remind me later", () => this._updateModel.ReminderShown());
        AddButton("Don't show again", () => this._updateModel.DontShowReminderAgain());
      }
      this._updates.Controls.Add(row);
    }
    this._updates.Visible = this._updates.Controls.Count > 0;
  }

  // ------------------------------------------------------------- page grid work ----

  // Both are static: they only know their arguments, and MakeThumb runs on the thread pool.
  private static Bitmap MakeThumb(byte[] data, int index0, string? password)
  {
    // Renders the page 8 pixels narrower than a tile, then fits it into a 112 by 152 box drawn 4
    // pixels in from each edge, so every thumbnail has the same margin and a grey frame. The
    // caller owns the returned bitmap.
    byte[] png = PageRenderer.Thumbnail(data, index0, ThumbW - 8, password).PngBytes;
    using System.IO.MemoryStream ms = new(png);
    using Image img = Image.FromStream(ms);
    Bitmap bmp = new(ThumbW, ThumbH);
    using Graphics g = Graphics.FromImage(bmp);
    g.Clear(Color.Transparent);
    (double x, double y, double w, double h) = PageGeometry.FitInside(ThumbW - 8, ThumbH - 8, img.Width, img.Height);
    RectangleF at = new((float)x + 4, (float)y + 4, (float)w, (float)h);
    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    g.DrawImage(img, at);
    g.DrawRectangle(Pens.Gray, at.X, at.Y, at.Width, at.Height);
    return bmp;
  }

  /// <summary>
  /// A light grey page shape inset 14 pixels on each side, so the tile is 92 by 132 pixels. It
  /// stands in for a page until its real thumbnail is ready.
  /// </summary>
  private static Bitmap Placeholder()
  {
    Bitmap bmp = new(ThumbW, ThumbH);
    using Graphics g = Graphics.FromImage(bmp);
    g.Clear(Color.Transparent);
    using SolidBrush page = new(Color.FromArgb(243, 244, 246));
    g.FillRectangle(page, 14, 14, ThumbW - 28, ThumbH - 28);
    g.DrawRectangle(Pens.LightGray, 14, 14, ThumbW - 28, ThumbH - 28);
    return bmp;
  }

  /// <summary>
  /// Works in two phases. First it synchronously refills the grid with placeholders and the
  /// requested selection. Then it renders real thumbnails in page order, stopping as soon as a
  /// newer call or an edit bumps _thumbGen.
  /// </summary>
  private async Task RebuildThumbsAsync(IReadOnlyCollection<int>? select = null)
  {
    DocumentSession? doc = this._doc;
    // Capturing the new generation before anything else makes every older loop still running stop
    // at its next check.
    int gen = ++this._thumbGen;
    _building = true;
    this._thumbs.BeginUpdate();
    try
    {
      this._thumbs.Items.Clear();
      this._imgs.Images.Clear();
      if (doc is not null)
      {
        using Bitmap placeholder = Placeholder();
        for (int i = 0; i < doc.PageCount; i++)
        {
          this._imgs.Images.Add(placeholder);
          this._thumbs.Items.Add(new ListViewItem((i + 1).ToString(), i));   // key at index + image at index
        }
        // With no selection given, page 0 is selected. Indexes outside the document are dropped:
        // asking for {5} on a 3-page document selects nothing.
        List<int> chosen = (select is { Count: > 0 } ? select : new[] { 0 }).Where(i => i >= 0 && i < doc.PageCount).ToList();
        foreach (int i in chosen) this._thumbs.Items[i].Selected = true;
        if (chosen.Count > 0) this._thumbs.Items[chosen[0]].EnsureVisible();
      }
    }
    finally
    {
      this._thumbs.EndUpdate();
      _building = false;
    }
    // The selection handler skipped its work during the rebuild because _building was set, so the
    // buttons and the preview are refreshed here instead.
    UpdateEnabled();
    this._previewTimer.Stop();
    this._previewTimer.Start();
    if (doc is null) return;

    // Thumbnails render one page at a time on the pool, newest generation only.
    byte[] data = doc.Data;
    string? pw = doc.Password;
    for (int i = 0; i < doc.PageCount; i++)
    {
      if (gen != this._thumbGen) return;                       // a newer document replaced this one
      Bitmap bmp;
      try
      {
        int idx = i;
        // idx is a per-iteration copy, so the pooled lambda renders the page it was started for.
        bmp = await Task.Run(() => MakeThumb(data, idx, pw));
      }
      catch (Exception ex)
      {
        Log.Warning(ex, "Thumbnail of page {Page} failed", i + 1);
        continue;
      }
      using (bmp)
      {
        // Checked again after the await, because an edit or a newer rebuild may have started while
        // this page rendered. That page's index could now mean another page.
        if (gen != this._thumbGen) break;
        this._imgs.Images[i] = bmp;
        this._thumbs.RedrawItems(i, i, false);
      }
    }
  }

  /// <summary>
  /// Renders the lowest selected page. The generation is bumped even in the empty case, so a render
  /// already in flight cannot later show a page that is no longer selected.
  /// </summary>
  private async Task ShowPreviewAsync()
  {
    DocumentSession? doc = this._doc;
    List<int> sel = Selected();
    int gen = ++this._previewGen;
    if (doc is null || sel.Count == 0)
    {
      this._preview.Picture = null;
      this._previewPage = -1;
      // The empty text tells the user whether to open a file or pick a page.
      this._preview.EmptyText = doc is null ? "Open a PDF (File > Open, or drop one here)." : "Select a page to see it here.";
      return;
    }
    int index = sel[0];
    byte[] data = doc.Data;
    string? pw = doc.Password;
    Bitmap bmp;
    try
    {
      bmp = await Task.Run(() =>
      {
        using System.IO.MemoryStream ms = new(PageRenderer.Render(data, index, 110, pw, true).PngBytes);
        using Image img = Image.FromStream(ms);
        return new Bitmap(img);                              // detach from the stream
      });
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "Preview of page {Page} failed", index + 1);
      // The error text is shown only if no newer preview request has started in the meantime.
      if (gen == this._previewGen) { this._preview.Picture = null; this._previewPage = -1; this._preview.EmptyText = "This page could not be shown."; }
      return;
    }
    // A stale result is disposed here rather than shown, because it was never handed to the
    // preview.
    if (gen != this._previewGen) { bmp.Dispose(); return; }
    this._preview.Picture = bmp;
    this._previewPage = index;                             // pick targets use this page's preview
  }

  // --------------------------------------------------------------- open / save ----

  private async Task OpenDialogAsync()
  {
    using OpenFileDialog dlg = new()
    {
      Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
      Multiselect = true,
      Title = "Open PDF files (several files are merged into one new document)",
      InitialDirectory = ExistingDir(this._settings.LastOpenFolder),
    };
    if (dlg.ShowDialog(this) != DialogResult.OK) return;
    await this.OpenPathsAsync(dlg.FileNames);
  }

  /// <summary>
  /// Null makes the file dialogs fall back to their own default folder when the remembered one is
  /// gone.
  /// </summary>
  private static string? ExistingDir(string? dir) => !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : null;

  // Several PDFs become ONE new document (the merge part: File > Open); addToCurrent
  // appends them to the current document instead of replacing it. Bad files are skipped
  // with a note rather than failing the whole command, and a password prompt asks when
  // one of them needs it.
  private async Task OpenPathsAsync(IReadOnlyList<string> paths, bool addToCurrent = false)
  {
    // Missing paths are dropped without a note. The status message appears only when none of the
    // paths exists.
    List<string> pdfs = paths.Where(File.Exists).ToList();
    if (pdfs.Count == 0) { SetStatus("That file was not found."); return; }
    if (!addToCurrent && !await this.ConfirmDiscardAsync()) return;
    SetBusy(true);

    if (pdfs.Count == 1 && !addToCurrent)
    {
      DocumentSession? session = await LoadSessionAsync(pdfs[0]);
      if (session is null) { SetBusy(false); return; }
      this._settings.LastOpenFolder = Path.GetDirectoryName(pdfs[0]) ?? "";
      SettingsStore.Save(this._settings);
      this._doc = session;
      await this.FinishChangeAsync(new[] { 0 });
      SetStatus("Opened " + Path.GetFileName(pdfs[0]) + ". Nothing leaves this PC.");
    }
    else
    {
      List<MergeInput> inputs = new();
      foreach (string path in pdfs)
      {
        MergeInput? input = await LoadInputAsync(path);
        if (input is not null) inputs.Add(input);
      }
      if (inputs.Count == 0) { SetBusy(false); return; }
      if (addToCurrent && this._doc is not null)
      {
        int added = inputs.Count;
        // The current document goes first in the merge, with the session's password, so its pages
        // stay at the front. Running through Apply makes the merge one undoable step labelled "add
        // files".
        await Task.Run(() => this._doc.Apply("add files", (d, pw) => PdfEngine.Merge(new[] { new MergeInput(d, null, pw) }.Concat(inputs).ToArray())));
        // Selects the last page, which now belongs to the last added file.
        await this.FinishChangeAsync(new[] { this._doc.PageCount - 1 });
        SetStatus($"Added {added} file{(added == 1 ? "" : "s")} to the end. Fillable form fields of merged files are not carried over: fill or flatten them first.");
      }
      else
      {
        byte[] merged = await Task.Run(() => PdfEngine.Merge(inputs));
        // A merged document has not been written anywhere yet. Without a path, Save falls through
        // to Save as and the title reads "Untitled".
        this._doc = new DocumentSession(merged);
        this._doc.ForgetPath();                              // nothing written yet
        await this.FinishChangeAsync(new[] { 0 });
        SetStatus($"Merged {inputs.Count} {(inputs.Count == 1 ? "file" : "files")} into one new document. Use Save as to keep it.");
      }
    }
  }

  // Opens a PDF, asking for its password when it has one. null = cancelled.
  private async Task<DocumentSession?> LoadSessionAsync(string path)
  {
    string? pw = null;
    while (true)
    {
      try
      {
        // p is a fresh copy for each attempt, so the pooled lambda uses the password typed for
        // this try.
        string? p = pw;
        return await Task.Run(() => DocumentSession.Open(path, p));
      }
      catch (PdfEngineException x) when (x.Failure is PdfFailure.PasswordRequired or PdfFailure.WrongPassword)
      {
        pw = Dlg.AskPassword(this, "Password needed", x.Failure == PdfFailure.WrongPassword ? "That password did not open the file. Try again." : Path.GetFileName(path) + " is password protected. Type its password to open it. The password stays on this PC.");
        if (pw is null) return null;
      }
    }
  }

  /// <summary>
  /// Returns one merge input, or null when the file is skipped. A file that is not a PDF or that
  /// the engine refuses becomes a status note, while a read error propagates and ends the whole
  /// command.
  /// </summary>
  private async Task<MergeInput?> LoadInputAsync(string path)
  {
    byte[] bytes = await Task.Run(() => File.ReadAllBytes(path));
    if (!PdfIo.LooksLikePdf(bytes)) { SetStatus(Path.GetFileName(path) + " is not a PDF and was skipped."); return null; }
    string? pw = null;
    while (true)
    {
      try
      {
        string? p = pw;
        // PageCount is used only as a check: a password error lands in the first catch and any
        // other engine failure in the second.
        await Task.Run(() => PdfIo.PageCount(bytes, p));      // validates (and decrypts the check)
        return new MergeInput(bytes, null, pw);
      }
      catch (PdfEngineException x) when (x.Failure is PdfFailure.PasswordRequired or PdfFailure.WrongPassword)
      {
        pw = Dlg.AskPassword(this, "Password needed", x.Failure == PdfFailure.WrongPassword ? "That password did not open the file. Try again." : Path.GetFileName(path) + " is password protected. Type its password to include it.");
        if (pw is null) return null;
      }
      catch (PdfEngineException x)
      {
        SetStatus(Path.GetFileName(path) + " was skipped: " + x.Message);
        return null;
      }
    }
  }

  /// <summary>
  /// Uses a PDF-only filter and sends the chosen files to OpenPathsAsync in append mode. Append
  /// mode does not ask about unsaved changes.
  /// </summary>
  private async Task AddFilesAsync()
  {
    if (this._doc is null) return;
    using OpenFileDialog dlg = new()
    {
      Filter = "PDF files (*.pdf)|*.pdf",
      Multiselect = true,
      Title = "Add PDF files to the end of this document",
      InitialDirectory = ExistingDir(this._settings.LastOpenFolder),
    };
    if (dlg.ShowDialog(this) != DialogResult.OK) return;
    await this.OpenPathsAsync(dlg.FileNames, addToCurrent: true);
  }

  // Every change leaves the busy state the same way and reloads the grid.
  private async Task FinishChangeAsync(IReadOnlyCollection<int>? select)
  {
    SetBusy(false);
    await RebuildThumbsAsync(select);
  }

  // Unsaved edits are never lost silently: Cancel stops the command, Discard continues.
  private async Task<bool> ConfirmDiscardAsync()
  {
    if (this._doc is null || !this._doc.Dirty) return true;
    DialogResult answer = MessageBox.Show(this, "This document has changes that are not saved. Save a copy first?", "PageBench", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
    if (answer == DialogResult.Cancel) return false;
    if (answer == DialogResult.No) return true;
    return await this.SaveAsAsync();
  }

  /// <summary>
  /// Works synchronously but returns a Task so Run and ConfirmDiscardAsync can await it. A session
  /// with a path gets a name from FileNames.Suggest. Otherwise it suggests "document.pdf" in the
  /// last save folder, or in Documents.
  /// </summary>
  private Task<bool> SaveAsAsync()
  {
    if (this._doc is null) return Task.FromResult(false);
    string suggested = this._doc.Path is string path
      ? FileNames.Suggest(path, "edited")
      : Path.Combine(ExistingDir(this._settings.LastSaveFolder) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "document.pdf");
    using SaveFileDialog dlg = new()
    {
      Filter = "PDF files (*.pdf)|*.pdf",
      DefaultExt = "pdf",
      AddExtension = true,
      OverwritePrompt = true,
      Title = "Save a copy",
      InitialDirectory = Path.GetDirectoryName(suggested),
      FileName = Path.GetFileName(suggested),
    };
    if (dlg.ShowDialog(this) != DialogResult.OK) return Task.FromResult(false);
    return Task.FromResult(this.WriteTo(dlg.FileName));
  }

  /// <summary>
  /// Without a path it behaves as Save as. The replace question defaults to No, so pressing Enter
  /// never overwrites the original.
  /// </summary>
  private Task SaveAsync()
  {
    if (this._doc is null) return Task.CompletedTask;
    string? path = this._doc.Path;
    if (path is null) return this.SaveAsAsync();
    DialogResult answer = MessageBox.Show(this,
      "Replace the original file " + Path.GetFileName(path) + " with your changes?\r\n\r\n" +
      "Yes replaces it. No lets you save a copy instead (the original stays untouched).",
      "PageBench", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
    if (answer == DialogResult.Yes) this.WriteTo(path);
    else if (answer == DialogResult.No) return this.SaveAsAsync();
    return Task.CompletedTask;
  }

  /// <summary>
  /// Writes the session, remembers the folder and refreshes the title (dirty marker). The status
  /// warns when the file was opened with a password and the session no longer holds one, since the
  /// copy is then written unprotected.
  /// </summary>
  private bool WriteTo(string path)
  {
    this._doc!.Save(path);
    this._settings.LastSaveFolder = Path.GetDirectoryName(path) ?? "";
    SettingsStore.Save(this._settings);
    this.UpdateEnabled();
    SetStatus(this._doc.OpenedProtected && this._doc.Password is null ? "Saved " + Path.GetFileName(path) + " without a password (changes remove it). Use Tools > Protect to add one again." : "Saved " + Path.GetFileName(path) + ".");
    return true;
  }

  /// <summary>
  /// The empty rebuild clears the grid and its images. The preview timer it starts then shows the
  /// open-a-file text.
  /// </summary>
  private async Task CloseDocAsync()
  {
    if (!await this.ConfirmDiscardAsync()) return;
    this._doc = null;
    await this.RebuildThumbsAsync(null);
    SetStatus("Closed.");
  }

  /// <summary>
  /// Runs on every close, including Exit. After No, only the unsaved-changes answer cancels the
  /// close. Otherwise the listener is stopped, both generations are bumped so pending thumbnail and
  /// preview work drops its results, and the settings are saved. An IOException while saving
  /// settings does not block closing.
  /// </summary>
  private void OnFormClosing(object? sender, FormClosingEventArgs e)
  {
    if (this._doc?.Dirty == true && MessageBox.Show(this, "This document has changes that are not saved. Close without saving?", "PageBench", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
    {
      e.Cancel = true;
      return;
    }
    this._stopListening.Cancel();
    this._thumbGen++;
    this._previewGen++;
    this._previewTimer.Stop();
    try
    {
      SettingsStore.Save(this._settings);
    }
    catch (System.IO.IOException) { }
  }

  // ------------------------------------------------------------- drag and drop ---

  private static string[] DroppedFiles(DragEventArgs e)
    => e.Data?.GetData(DataFormats.FileDrop) is string[] all
      ? all.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToArray()
      : Array.Empty<string>();

  /// <summary>
  /// Refuses file drops while a page drag from the grid is in progress.
  /// </summary>
  private void OnFormDragEnter(object? sender, DragEventArgs e)
    => e.Effect = this._dragging is null && DroppedFiles(e).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;

  private void OnFormDragDrop(object? sender, DragEventArgs e) => this.HandleFileDrop(DroppedFiles(e));

  // Dropped PDF files: with a document open, this asks whether to add them or open them
  // instead; while a command is running, drops are ignored rather than racing it.
  private void HandleFileDrop(string[] files)
  {
    if (files.Length == 0 || this._busy) return;
    this.BeginInvoke(() => Run(async () =>
    {
      if (this._doc is not null)
      {
        DialogResult answer = MessageBox.Show(this,
          $"Add the dropped file{(files.Length == 1 ? "" : "s")} to the end of this document?\r\n\r\n" +
          $"Yes adds. No opens {(files.Length == 1 ? "it" : "them")} instead of this document.",
          "PageBench", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (answer == DialogResult.Cancel) return;
        await OpenPathsAsync(files, answer == DialogResult.Yes);
      }
      else await OpenPathsAsync(files);
    }));
  }

  /// <summary>
  /// DoDragDrop blocks until the drag ends, and OnThumbDrop runs inside it. The string passed is
  /// only a marker: the drop reads the pages from _dragging, and the finally block clears the drag
  /// state however the drag ends.
  /// </summary>
  private void OnThumbDrag(object? sender, ItemDragEventArgs e)
  {
    if (this._busy || this._doc is null) return;
    this._dragging = Selected();
    if (_dragging.Count is 0) { this._dragging = null; return; }
    try
    {
      DoDragDrop("PageBench.Pages", DragDropEffects.Move);
    }
    finally
    {
      this._dragging = null;
      this._thumbs.InsertionMark.Index = -1;
    }
  }

  // Where the dragged pages would be inserted: before the tile under the cursor, and on
  // the later tile's left edge for anything after it. afterLast marks a drop past the
  // grid, which lands at the end.
  private int InsertionIndex(int clientX, int clientY, out bool afterLast)
  {
    int count = this._thumbs.Items.Count;
    afterLast = false;
    for (int i = 0; i < count; i++)
    {
      Rectangle r = this._thumbs.Items[i].Bounds;
      if (clientY < r.Top) return i;                           // above this row
      if (clientY <= r.Bottom)
      {
        if (clientX < r.Left + r.Width / 2) return i;          // left half of this tile
        // right half: falls through; the next tile's left half (or the end) decides
      }
    }
    afterLast = true;
    return count;
  }

  private void OnThumbDragOver(object? sender, DragEventArgs e)
  {
    if (this._dragging is not null)
    {
      e.Effect = DragDropEffects.Move;
      Point p = this._thumbs.PointToClient(new Point(e.X, e.Y));
      int insertion = this.InsertionIndex(p.X, p.Y, out bool end);
      if (this._thumbs.Items.Count > 0)
      {
        // Past the end, the mark goes after the last tile, because an insertion mark cannot point
        // at index Count. Otherwise it goes before the insertion tile.
        this._thumbs.InsertionMark.Index = end ? this._thumbs.Items.Count - 1 : insertion;
        this._thumbs.InsertionMark.AppearsAfterItem = end;
      }
    }
    else
    {
      e.Effect = DroppedFiles(e).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
    }
  }

  /// <summary>
  /// A page drag from this grid becomes a reorder, and anything else is treated as a file drop. The
  /// reorder is deferred with BeginInvoke so it starts after DoDragDrop has returned and the drag
  /// state is cleared.
  /// </summary>
  private void OnThumbDrop(object? sender, DragEventArgs e)
  {
    if (this._dragging is List<int> moving && this._doc is not null)
    {
      Point p = this._thumbs.PointToClient(new Point(e.X, e.Y));
      int insertion = this.InsertionIndex(p.X, p.Y, out _);
      this._thumbs.InsertionMark.Index = -1;
      int[]? layout = PageOrder.MoveTo(this._doc.PageCount, moving, insertion);
      if (layout is null) return;                              // dropped onto its own place
      BeginInvoke(() => Run(() => ReorderAsync(layout, moving)));
      return;
    }
    this.HandleFileDrop(DroppedFiles(e));
  }

  // ---------------------------------------------------------------- operations ----

  // Every change to the document: the work runs on the pool against the session, then the
  // grid is rebuilt with the given selection. A failure rebuilds the grid and rethrows.
  private async Task ApplyAsync(string label, Func<byte[], string?, byte[]> op, IReadOnlyCollection<int> select, string status, string? passwordAfter = null)
  {
    DocumentSession doc = this._doc!;
    SetBusy(true);
    this._thumbGen++;
    try
    {
      // Apply records the change under label for Undo. passwordAfter hands the session a new
      // password when the operation sets one.
      await Task.Run(() => doc.Apply(label, op, passwordAfter));
    }
    catch
    {
      SetBusy(false);
      _ = RebuildThumbsAsync(Selected());
      throw;
    }
    await this.FinishChangeAsync(select);
    SetStatus(status);
  }

  /// <summary>
  /// An editable combo box with preset page choices. When pages are selected, their spec is offered
  /// first: 0-based pages 0, 1, 2 and 6 appear as "1-3,7". The initial text is still "all" unless
  /// the caller passes another.
  /// </summary>
  private ComboBox PagesBox(Dlg d, string label = "Pages", string initial = "all")
  {
    ComboBox box = new() { Width = 200, DropDownStyle = ComboBoxStyle.DropDown };
    box.Items.AddRange(new object[] { "all", "odd", "even", "last" });
    List<int> sel = Selected();
    if (sel.Count > 0) box.Items.Insert(0, Spec(sel));
    box.Text = initial;
    d.Row(label, box);
    return box;
  }

  /// <summary>
  /// Returns the engine's error text for the dialog's Checker, or null when the text parses against
  /// the current page count. A blank entry is parsed as null, meaning all pages.
  /// </summary>
  private string? CheckPages(string text)
  {
    try
    {
      PageSpec.Parse(string.IsNullOrWhiteSpace(text) ? null : text, this._doc!.PageCount, true);
      return null;
    }
    catch (PdfEngineException ex)
    {
      return ex.Message;
    }
  }

  /// <summary>
  /// Blank or "all", in any case and with surrounding spaces, becomes null; anything else is
  /// trimmed. " All " gives null, and " 2-4 " gives "2-4".
  /// </summary>
  private static string? PagesOrNull(string text)
    => !string.IsNullOrWhiteSpace(text) && !text.Trim().Equals("all", StringComparison.OrdinalIgnoreCase) ? text.Trim() : null;

  private string? PickFolder(string title, string? start)
  {
    using FolderBrowserDialog dlg = new() { Description = title, SelectedPath = start ?? "" };
    return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
  }

  /// <summary>
  /// The folder of the open file comes first, then the last save folder if it still exists, then
  /// Documents.
  /// </summary>
  private string DefaultFolder()
    => (this._doc?.Path is string p ? Path.GetDirectoryName(p) : null)
       ?? ExistingDir(this._settings.LastSaveFolder)
       ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

  /// <summary>
  /// Returns the plain name when it is free, and otherwise the first free numbered name: if
  /// report.pdf exists it tries report-2.pdf, then report-3.pdf, and so on.
  /// </summary>
  private static string UniquePath(string folder, string stem, string ext)
  {
    string first = Path.Combine(folder, stem + ext);
    if (!File.Exists(first)) return first;
    for (int i = 2; i < 10000; i++)
    {
      string candidate = Path.Combine(folder, $"{stem}-{i}{ext}");
      if (!File.Exists(candidate)) return candidate;
    }
    return first;
  }

  /// <summary>
  /// The base name for split parts, extracts and exported pictures. An unsaved document uses
  /// "document".
  /// </summary>
  private string DocStem() => this._doc?.Path is string p ? Path.GetFileNameWithoutExtension(p) : "document";

  // Structural operations on the selected pages: "label" is the undo caption and the
  // status line is the plain-English result.
  private async Task RotateAsync(int degrees)
  {
    List<int> sel = this.Selected();
    if (this._doc is null || sel.Count == 0) return;
    await this.ApplyAsync("rotate", (d, pw) => PdfEngine.Rotate(d, Spec(sel), degrees, pw), sel,
      $"Rotated {sel.Count} page{(sel.Count == 1 ? "" : "s")}.");
  }

  private async Task DeleteAsync()
  {
    List<int> sel = this.Selected();
    if (this._doc is null || sel.Count == 0) return;
    // At least one page must remain, so deleting every page is refused before the engine is
    // called.
    if (sel.Count >= this._doc.PageCount) { SetStatus("A document needs at least one page: select fewer pages."); return; }
    // The page count before the delete is captured, because SelectionAfterDelete works out the new
    // selection from the old layout.
    int total = this._doc.PageCount;
    await this.ApplyAsync("delete", (d, pw) => PdfEngine.Delete(d, Spec(sel), pw), PageOrder.SelectionAfterDelete(total, sel), $"Deleted {sel.Count} page{(sel.Count == 1 ? "" : "s")}. Undo is in the Edit menu.");
  }

  /// <summary>
  /// Step returns null when the selection is already at the edge in that direction, and that case
  /// ends with a status note instead of an edit.
  /// </summary>
  private async Task MoveAsync(int direction)
  {
    List<int> sel = this.Selected();
    if (this._doc is null || sel.Count == 0) return;
    int[]? layout = PageOrder.Step(this._doc.PageCount, sel, direction);
    if (layout is null) { SetStatus("Those pages cannot move any further."); return; }
    await this.ReorderAsync(layout, sel);
  }

  /// <summary>
  /// Shared by the Move commands and drag-and-drop. The layout becomes a page spec for the engine,
  /// and SelectionAfter moves the selection along with the moved pages.
  /// </summary>
  private async Task ReorderAsync(int[] layout, IReadOnlyCollection<int> moving)
  {
    if (this._doc is null) return;
    await this.ApplyAsync("move pages", (d, pw) => PdfEngine.Reorder(d, PageOrder.ToSpec(layout), pw), PageOrder.SelectionAfter(layout, moving), "Moved the pages.");
  }

  /// <summary>
  /// The label is read before Undo because Undo changes it. Undo runs on the UI thread without
  /// ApplyAsync. The old selection is reused, and RebuildThumbsAsync drops any index the restored
  /// document lacks.
  /// </summary>
  private async Task UndoAsync()
  {
    if (this._doc is null || !this._doc.CanUndo) return;
    string label = this._doc.UndoLabel;
    ++this._thumbGen;                                          // stop thumbnails of the undone document
    this._doc.Undo();
    await this.FinishChangeAsync(this.Selected());
    SetStatus($"Undid: {label}.");
  }

  /// <summary>
  /// Writes the selected pages to a new file and leaves the session untouched, so nothing is
  /// recorded for Undo. The suggested name comes from FileNames.Suggest with "extract", in
  /// DefaultFolder.
  /// </summary>
  private async Task ExtractAsync()
  {
    List<int> sel = this.Selected();
    if (this._doc is null || sel.Count == 0) return;
    string suggested = Path.Combine(DefaultFolder(), Path.GetFileName(FileNames.Suggest(Path.Combine(DefaultFolder(), DocStem() + ".pdf"), "extract")));
    using SaveFileDialog dlg = new()
    {
      Filter = "PDF files (*.pdf)|*.pdf",
      DefaultExt = "pdf",
      AddExtension = true,
      Title = "Save the selected pages as a new file",
      InitialDirectory = Path.GetDirectoryName(suggested),
      FileName = Path.GetFileName(suggested),
    };
    if (dlg.ShowDialog(this) != DialogResult.OK) return;
    DocumentSession doc = this._doc;
    string spec = Spec(sel);
    SetBusy(true);
    byte[] bytes = await Task.Run(() => PdfEngine.Extract(doc.Data, spec, doc.Password));
    await System.IO.File.WriteAllBytesAsync(dlg.FileName, bytes);
    SetBusy(false);
    SetStatus($"Saved {sel.Count} page{(sel.Count == 1 ? "" : "s")} to {Path.GetFileName(dlg.FileName)}. This document is unchanged.");
  }

  /// <summary>
  /// Writes the parts as separate files and leaves the session untouched. Mode 0 splits every N
  /// pages, mode 1 puts each page in its own file, and mode 2 uses typed ranges. The last folder is
  /// remembered in memory only, until a later SettingsStore.Save.
  /// </summary>
  private async Task SplitAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Split into files", "Split");
    ComboBox mode = d.Row("Split", new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList });
    mode.Items.AddRange(new object[] { "Every N pages", "Each page into its own file", "By page ranges (for example 1-3;4-6)" });
    mode.SelectedIndex = 0;
    TextBox value = d.Row("N, or the ranges", new TextBox { Width = 260, Text = "1" });
    TextBox folder = new() { Width = 260, Text = this.DefaultFolder() };
    Button browse = new() { Text = "Browse...", AutoSize = true };
    browse.Click += (_, _) => { if (this.PickFolder("Where should the files go?", folder.Text) is string f) folder.Text = f; };
    d.Row("Folder", new FlowLayoutPanel { AutoSize = true, WrapContents = false, Controls = { folder, browse } });
    d.Note("Files are named after this document and get a number or the page range. Existing files are never overwritten. Fillable form fields are not carried into the parts: fill or flatten them first.");
    mode.SelectedIndexChanged += (_, _) =>
    {
      // Mode 1 takes no value. Switching modes also resets the box to a value that fits the new
      // mode.
      value.Enabled = mode.SelectedIndex != 1;
      if (mode.SelectedIndex == 0) value.Text = "1";
      else if (mode.SelectedIndex == 2) value.Text = "";
    };
    // int.Parse below cannot fail, because the Checker already demands a whole number of at least
    // 1 before the dialog can close in mode 0.
    d.Checker = () => !Directory.Exists(folder.Text) ? "Choose a folder that exists."
      : mode.SelectedIndex == 0 && (!int.TryParse(value.Text, out int n) || n < 1) ? "N must be a whole number, 1 or more."
      : mode.SelectedIndex == 2 && string.IsNullOrWhiteSpace(value.Text) ? "Type the page ranges."
      : null;
    if (!d.Ask(this)) return;

    int mode0 = mode.SelectedIndex;
    string text = value.Text.Trim(), dir = folder.Text;
    DocumentSession doc = this._doc;
    SetBusy(true);
    List<SplitPart> parts = await Task.Run(() => mode0 switch
    {
      0 => PdfEngine.SplitEvery(doc.Data, int.Parse(text), doc.Password),
      1 => PdfEngine.SplitEachPage(doc.Data, doc.Password),
      _ => PdfEngine.SplitByRanges(doc.Data, text, doc.Password),
    });
    string stem = DocStem();
    // Each part is named stem-label, with the label passed through FileNames.Safe, and UniquePath
    // keeps an existing file from being replaced.
    foreach (SplitPart part in parts) await System.IO.File.WriteAllBytesAsync(UniquePath(dir, stem + "-" + FileNames.Safe(part.Label), ".pdf"), part.Data);
    this._settings.LastSaveFolder = dir;
    SetBusy(false);
    SetStatus($"Wrote {parts.Count} file{(parts.Count == 1 ? "" : "s")} to {dir}. This document is unchanged.");
  }

  // The document changes only when the file actually got smaller.
  private async Task CompressAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Compress", "Compress");
    NumericUpDown dpi = d.Row("Largest picture resolution (dpi)", Dlg.Number(150, 72, 300, 90, 0));
    NumericUpDown quality = d.Row("JPEG quality", Dlg.Number(72, 30, 95, 90, 0));
    d.Note("Best effort: pictures sharper than this are re-encoded smaller, duplicate pictures are stored once and unused data is dropped. If nothing is saved, the document stays as it is.");
    if (!d.Ask(this)) return;
    DocumentSession doc = this._doc;
    CompressOptions options = new((int)dpi.Value, (int)quality.Value, true);
    SetBusy(true);
    // Compression runs once here, outside ApplyAsync, so an unhelpful result leaves the session
    // and its undo history alone.
    CompressResult result = await Task.Run(() => PdfEngine.Compress(doc.Data, options, doc.Password));
    if (!result.Improved)
    {
      SetBusy(false);
      SetStatus(result.Summary);
      MessageBox.Show(this, result.Summary, "Compress", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    else await this.ApplyAsync("compress", (_, _) => result.Data, this.Selected(), result.Summary);
  }

  /// <summary>
  /// Opacity is entered in percent and divided by 100, so 25 becomes 0.25. The color is the
  /// selected Choice's string value, and the text is remembered in the settings for next time.
  /// </summary>
  private async Task WatermarkAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Text watermark", "Add watermark");
    TextBox text = d.Row("Text", new TextBox { Width = 260, Text = this._settings.WatermarkText });
    NumericUpDown opacity = d.Row("Opacity (percent)", Dlg.Number(25, 5, 100, 90, 0));
    NumericUpDown angle = d.Row("Angle (degrees)", Dlg.Number(45, -90, 90, 90, 0));
    NumericUpDown size = d.Row("Font size (0 = automatic)", Dlg.Number(0, 0, 400, 90, 0));
    ComboBox color = d.Row("Color", new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList });
    Choice<string>[] colors = { new("Gray", "808080"), new("Red", "C62828"), new("Blue", "1565C0"), new("Black", "000000") };
    color.Items.AddRange(colors);
    color.SelectedIndex = 0;
    CheckBox behind = d.Wide(new CheckBox { Text = "Put it behind the page content", AutoSize = true });
    ComboBox pages = this.PagesBox(d);
    d.Checker = () => text.Text.Trim().Length == 0 ? "Type the watermark text." : this.CheckPages(pages.Text);
    if (!d.Ask(this)) return;
    this._settings.WatermarkText = text.Text.Trim();
    WatermarkOptions options = new(text.Text.Trim(), PagesOrNull(pages.Text), (double)opacity.Value / 100, (double)angle.Value, (double)size.Value, ((Choice<string>)color.SelectedItem!).Value, behind.Checked);
    await this.ApplyAsync("watermark", (data, pw) => PdfEngine.Watermark(data, options, pw), this.Selected(), "Added the watermark.");
  }

  /// <summary>
  /// The format text keeps its {n} and {total} placeholders for the engine to fill in. The position
  /// comes from Corners, whose first entry is the default.
  /// </summary>
  private async Task PageNumbersAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Page numbers", "Add numbers");
    TextBox format = d.Row("Format", new TextBox { Width = 220, Text = "Page {n} of {total}" });
    ComboBox position = d.Row("Position", new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList });
    position.Items.AddRange(Corners);
    position.SelectedIndex = 0;
    NumericUpDown start = d.Row("First number", Dlg.Number(1, 0, 9999, 90, 0));
    NumericUpDown size = d.Row("Font size", Dlg.Number(10, 6, 48, 90, 0));
    ComboBox pages = this.PagesBox(d);
    d.Note("{n} is the page number and {total} the number of pages.");
    d.Checker = () => format.Text.Trim().Length == 0 ? "Type the format, for example Page {n}." : this.CheckPages(pages.Text);
    if (!d.Ask(this)) return;
    PageNumberOptions options = new(PagesOrNull(pages.Text), ((Choice<Corner>)position.SelectedItem!).Value, format.Text, (int)start.Value, (double)size.Value, 24);
    await this.ApplyAsync("page numbers", (data, pw) => PdfEngine.AddPageNumbers(data, options, pw), this.Selected(), "Added the page numbers.");
  }

  /// <summary>
  /// Lists the fields on the pool, shows them in a grid, and applies only the values the user
  /// actually changed. It returns early with a message when the document has no fields.
  /// </summary>
  private async Task FillFormAsync()
  {
    if (this._doc is null) return;
    DocumentSession doc = this._doc;
    List<FormFieldInfo> fields = await Task.Run(() => PdfEngine.ListFields(doc.Data, doc.Password));
    if (fields.Count == 0) { MessageBox.Show(this, "This document has no form fields to fill.", "Fill forms", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
    using Dlg d = new("Fill form fields", "Fill");
    DataGridView grid = new()
    {
      Width = 560,
      Height = 300,
      AllowUserToAddRows = false,
      AllowUserToDeleteRows = false,
      RowHeadersVisible = false,
      AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
      SelectionMode = DataGridViewSelectionMode.CellSelect,
      BackgroundColor = SystemColors.Window,
    };
    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Field", ReadOnly = true, FillWeight = 40 });
    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", ReadOnly = true, FillWeight = 20 });
    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Value", FillWeight = 40 });
    foreach (FormFieldInfo f in fields)
    {
      // Only writable text, numeric, date, check box and radio fields can be edited; all others
      // are shown greyed and read-only.
      bool editable = !f.ReadOnly && f.Kind is FieldKind.Text or FieldKind.Numeric or FieldKind.Date or FieldKind.CheckBox or FieldKind.RadioButton;
      int row = grid.Rows.Add(f.Name, f.Kind.ToString(), f.Value);
      grid.Rows[row].Cells[2].ReadOnly = !editable;
      if (!editable) grid.Rows[row].DefaultCellStyle.ForeColor = SystemColors.GrayText;
    }
    d.Wide(grid);
    d.Note("Type the values. Check boxes: yes or no. Radio buttons: the option name. Grey rows cannot be changed here. Values stay in this document on this PC.");
    if (!d.Ask(this)) return;
    Dictionary<string, string> changes = new(StringComparer.Ordinal);
    // Row i matches fields[i], because rows were added in field order and the grid allows no
    // adding or deleting of rows.
    for (int i = 0; i < fields.Count; i++)
    {
      string value = Convert.ToString(grid.Rows[i].Cells[2].Value) ?? "";
      if (!grid.Rows[i].Cells[2].ReadOnly && value != fields[i].Value) changes[fields[i].Name] = value;
    }
    // When nothing differs from the stored values, no undo step is recorded.
    if (changes.Count == 0) { SetStatus("Nothing was changed."); return; }
    FillResult? result = null;
    // result is set on the pool thread inside the operation and read after the await. It stays
    // null if the operation threw, and then ApplyAsync rethrows before the status line below is
    // reached.
    await this.ApplyAsync("fill form", (data, pw) => { result = PdfEngine.FillForm(data, changes, pw); return result.Data; }, this.Selected(), "Filled the form.");
    // Replaces ApplyAsync's short status with counts, naming at most five unfilled and five
    // unknown fields.
    if (result is not null) SetStatus($"Filled {result.Filled} field{(result.Filled == 1 ? "" : "s")}." + (result.NotFilled.Count > 0 ? " Not filled: " + string.Join(", ", result.NotFilled.Take(5)) + "." : "") + (result.UnknownFields.Count > 0 ? " Unknown: " + string.Join(", ", result.UnknownFields.Take(5)) + "." : ""));
  }

  private async Task FlattenAsync()
  {
    if (this._doc is null) return;
    // The confirmation comes before the change, since flattening removes the fields. It can still
    // be undone like any other ApplyAsync step.
    if (MessageBox.Show(this, "Flatten turns the form fields into plain page content: the values become permanent and can no longer be edited. You can undo it until you save.\r\n\r\nFlatten now?", "Flatten form", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
    await this.ApplyAsync("flatten", (d, pw) => PdfEngine.Flatten(d, pw), this.Selected(), "Flattened the form.");
  }

  /// <summary>
  /// Places a picture either in a corner of chosen pages, in one step, or at the next click on the
  /// previewed page. The click option is disabled, and the corner option checked, when no page
  /// preview is shown.
  /// </summary>
  private async Task SignatureAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Signature image", "Place signature");
    TextBox file = new() { Width = 250, Text = this._settings.SignatureImagePath };
    Button browse = new() { Text = "Browse...", AutoSize = true };
    browse.Click += (_, _) =>
    {
      using OpenFileDialog dlg = new() { Filter = "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", Title = "Choose your signature picture (a PNG with a transparent background works best)" };
      if (dlg.ShowDialog(this) == DialogResult.OK) file.Text = dlg.FileName;
    };
    d.Row("Picture", new FlowLayoutPanel { AutoSize = true, WrapContents = false, Controls = { file, browse } });
    NumericUpDown width = d.Row("Width (points, 72 = 1 inch)", Dlg.Number(140, 20, 500, 90, 0));
    d.Wide(new RadioButton { Text = "Place it where I click on the page shown on the right", AutoSize = true, Checked = this._previewPage >= 0, Enabled = this._previewPage >= 0 });
    RadioButton corner = d.Wide(new RadioButton { Text = "Put it in a corner of these pages:", AutoSize = true, Checked = this._previewPage < 0 });
    ComboBox cornerBox = d.Row("    Corner", new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList });
    cornerBox.Items.AddRange(Corners);
    cornerBox.SelectedIndex = 2;
    ComboBox pages = this.PagesBox(d, "    Pages", "last");
    d.Note("This stamps a picture. It is not a certificate-based digital signature.");
    d.Checker = () => !File.Exists(file.Text) ? "Choose the signature picture." : corner.Checked ? this.CheckPages(pages.Text) : null;
    if (!d.Ask(this)) return;
    this._settings.SignatureImagePath = file.Text;

    // The picture's height-to-width ratio is read here so CentreOn can size the stamp from the
    // chosen width. An image of 400 by 100 pixels gives 0.25.
    byte[] image = await File.ReadAllBytesAsync(file.Text);
    double ratio;
    using (System.IO.MemoryStream ms = new(image))
    using (Image probe = Image.FromStream(ms))
    {
      ratio = (double)probe.Height / probe.Width;
    }
    double w = (double)width.Value;
    if (corner.Checked)
    {
      string? spec = PagesOrNull(pages.Text);
      Corner where = ((Choice<Corner>)cornerBox.SelectedItem!).Value;
      // Null left and top let the engine position the picture by the corner alone.
      StampImageOptions options = new(spec, where, null, null, w, 36);
      await this.ApplyAsync("signature image", (data, pw) => PdfEngine.StampImage(data, image, options, pw), this.Selected(), "Added the signature picture.");
      return;
    }

    // Click-to-place: the next click on the current page says where the picture's
    // centre goes, turned back into PDF points by the geometry helper.
    int page = this._previewPage;
    _onPoint = async (fx, fy) =>
    {
      PdfPageInfo info = this.PageInfoFor(page) ?? throw new PdfEngineException(PdfFailure.Unsupported, "That page is no longer there.");
      (double x, double y) = PageGeometry.ToPoints(info, fx, fy);
      (double left, double top) = PageGeometry.CentreOn(info, x, y, w, ratio);
      // The stamp targets the single captured page, written as a 1-based number in invariant
      // culture. Here the explicit left and top fix the position.
      StampImageOptions options = new((page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Corner.BottomRight, left, top, w, 36);
      await this.ApplyAsync("signature image", (data, pw) => PdfEngine.StampImage(data, image, options, pw), new[] { page }, "Added the signature picture. Undo is in the Edit menu.");
    };
    _onRect = null;
    this._preview.Mode = PickMode.Point;
    this._tabs.SelectedTab = this._pagesTab;
    SetStatus($"Click on page {page + 1} where the signature should go (Esc cancels).");
  }

  /// <summary>
  /// Arms the preview for a note, placed with a click, or a highlight, placed with a drag, on the
  /// page it currently shows. It returns a completed Task only to fit the Tools menu signature.
  /// </summary>
  private Task BeginAnnotation(AnnotationKind kind)
  {
    if (this._doc is null) return Task.CompletedTask;
    if (this._previewPage < 0) { SetStatus("Select a page first."); return Task.CompletedTask; }
    int page = this._previewPage;
    this._tabs.SelectedTab = this._pagesTab;               // the preview lives there
    if (kind == AnnotationKind.Note)
    {
      this._onRect = null;
      _onPoint = async (fx, fy) =>
      {
        (double x, double y) = PageGeometry.ToPoints(this.PageInfoFor(page) ?? throw new PdfEngineException(PdfFailure.Unsupported, "That page is no longer there."), fx, fy);
        string? text = Dlg.AskText(this, "Note", "Note text", "", true);
        // A blank or cancelled note text ends the pick without changing the document.
        if (string.IsNullOrWhiteSpace(text)) { SetStatus("No note added."); return; }
        AnnotationSpec spec = new(AnnotationKind.Note, page + 1, x, y, 0, 0, text!.Trim(), "", "FFEB3B");
        await this.ApplyAsync("note", (data, pw) => PdfEngine.Annotate(data, new[] { spec }, pw), new[] { page }, "Added the note.");
      };
      this._preview.Mode = PickMode.Point;
      SetStatus($"Click on page {page + 1} where the note should go (Esc cancels).");
    }
    else
    {
      this._onPoint = null;
      _onRect = async (x0, y0, x1, y1) =>
      {
        (double x, double y, double width, double height) = PageGeometry.RectToPoints(this.PageInfoFor(page) ?? throw new PdfEngineException(PdfFailure.Unsupported, "That page is no longer there."), x0, y0, x1, y1);
        AnnotationSpec spec = new(AnnotationKind.Highlight, page + 1, x, y, width, height, "", "", "FFEB3B");
        await this.ApplyAsync("highlight", (data, pw) => PdfEngine.Annotate(data, new[] { spec }, pw), new[] { page }, "Added the highlight.");
      };
      this._preview.Mode = PickMode.Rectangle;
      SetStatus($"Drag a rectangle over the text on page {page + 1} (Esc cancels).");
    }
    return Task.CompletedTask;
  }

  /// <summary>
  /// Returns the preview to normal mode and drops any armed callback. Escape, and each completed
  /// pick, come through here.
  /// </summary>
  private void EndPick()
  {
    this._preview.Mode = PickMode.None;
    this._onPoint = null;
    this._onRect = null;
  }

  /// <summary>
  /// The callback is taken and cleared before it runs, so each arming is used by at most one click.
  /// A pick made while busy is consumed but does nothing.
  /// </summary>
  private async Task OnPointPickedAsync(double fx, double fy)
  {
    Func<double, double, Task>? run = this._onPoint;
    this.EndPick();
    if (run is not null && !_busy) await run(fx, fy);
  }

  private async Task OnRectPickedAsync(double x0, double y0, double x1, double y1)
  {
    Func<double, double, double, double, Task>? run = this._onRect;
    this.EndPick();
    if (run is not null && !_busy) await run(x0, y0, x1, y1);
  }

  /// <summary>
  /// The Checker requires a non-empty password typed the same twice. An empty owner field is sent
  /// as null.
  /// </summary>
  private async Task ProtectAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Protect with a password", "Protect");
    TextBox user = d.Row("Password to open", new TextBox { Width = 240, UseSystemPasswordChar = true });
    TextBox again = d.Row("Type it again", new TextBox { Width = 240, UseSystemPasswordChar = true });
    TextBox owner = d.Row("Owner password (optional)", new TextBox { Width = 240, UseSystemPasswordChar = true });
    CheckBox print = d.Wide(new CheckBox { Text = "Allow printing", AutoSize = true, Checked = true });
    CheckBox copy = d.Wide(new CheckBox { Text = "Allow copying text and pictures", AutoSize = true, Checked = true });
    CheckBox change = d.Wide(new CheckBox { Text = "Allow changes", AutoSize = true, Checked = true });
    CheckBox notes = d.Wide(new CheckBox { Text = "Allow notes and comments", AutoSize = true, Checked = true });
    CheckBox fill = d.Wide(new CheckBox { Text = "Allow filling forms", AutoSize = true, Checked = true });
    CheckBox assemble = d.Wide(new CheckBox { Text = "Allow inserting, deleting and rotating pages", AutoSize = true, Checked = true });
    d.Note("The file is encrypted with AES-256 and needs the password to open. There is no way to recover a forgotten password. The password stays on this PC and is never stored. The permissions are honoured by most PDF programs but are advice, not a lock.");
    d.Checker = () => user.Text.Length == 0 ? "Type a password." : user.Text != again.Text ? "The two passwords are not the same." : null;
    if (!d.Ask(this)) return;
    ProtectOptions options = new(user.Text, owner.Text.Length > 0 ? owner.Text : null, print.Checked, copy.Checked, change.Checked, notes.Checked, fill.Checked, assemble.Checked, false);
    // passwordAfter gives the session the new open password, so later edits and renders can
    // decrypt the file.
    await this.ApplyAsync("protect", (data, pw) => PdfEngine.Protect(data, options, pw), this.Selected(), "The document is password protected. Save it to keep the password.", passwordAfter: options.UserPassword);
  }

  private async Task UnprotectAsync()
  {
    if (this._doc is null) return;
    // The session's own password is used to remove protection. When the session has none, the
    // message explains whether the file was protected when opened.
    string? pw = this._doc.Password;
    if (pw is not null)
    {
      await this.ApplyAsync("remove password", (data, _) => PdfEngine.Unprotect(data, pw), this.Selected(), "The password is removed. Save it to keep the file without one.");
      return;
    }
    MessageBox.Show(this, this._doc.OpenedProtected ? "The password is already gone from this document: the file you opened needed one, and any change removes it. Save a copy to write it without a password." : "This file is not password protected.", "Remove the password", MessageBoxButtons.OK, MessageBoxIcon.Information);
  }

  /// <summary>
  /// Pre-fills the pages with the current selection's spec, so by default it exports what is
  /// selected. The list of pages is parsed on the UI thread before writing starts.
  /// </summary>
  private async Task ExportImagesAsync()
  {
    if (this._doc is null) return;
    using Dlg d = new("Export pages as images", "Export");
    ComboBox pages = this.PagesBox(d, "Pages", Selected().Count > 0 ? Spec(Selected()) : "all");
    NumericUpDown dpi = d.Row("Resolution (dpi)", Dlg.Number(this._settings.ImageDpi, 36, 600, 90, 0));
    TextBox folder = new() { Width = 250, Text = this.DefaultFolder() };
    Button browse = new() { Text = "Browse...", AutoSize = true };
    browse.Click += (_, _) => { if (this.PickFolder("Where should the pictures go?", folder.Text) is string f) folder.Text = f; };
    d.Row("Folder", new FlowLayoutPanel { AutoSize = true, WrapContents = false, Controls = { folder, browse } });
    d.Note("One PNG picture per page, named after this document and the page number. Existing files are never overwritten.");
    d.Checker = () => !Directory.Exists(folder.Text) ? "Choose a folder that exists." : this.CheckPages(pages.Text);
    if (!d.Ask(this)) return;

    string spec = pages.Text;
    int dpiValue = (int)dpi.Value;
    string dir = folder.Text;
    this._settings.ImageDpi = dpiValue;
    DocumentSession doc = this._doc;
    List<int> list = PageSpec.Parse(PagesOrNull(spec), doc.PageCount, true);
    string stem = DocStem();
    SetBusy(true);
    // Renders and writes on the pool, one PNG per page named stem-page-N through UniquePath, and
    // returns the count that was written.
    int written = await Task.Run(() =>
    {
      int count = 0;
      foreach (RenderedPage page in PageRenderer.ExportPages(doc.Data, list, dpiValue, doc.Password))
      {
        File.WriteAllBytes(UniquePath(dir, $"{stem}-page-{page.PageNumber}", ".png"), page.PngBytes);
        count++;
      }
      return count;
    });
    this._settings.LastSaveFolder = dir;
    SetBusy(false);
    SetStatus($"Wrote {written} picture{(written == 1 ? "" : "s")} to {dir}.");
  }

  /// <summary>
  /// The order matters: index 0, bottom center, is the page-number default, and index 2, bottom
  /// right, is the signature default.
  /// </summary>
  private static readonly Choice<Corner>[] Corners =
  {
    new("Bottom center", Corner.BottomCenter),
    new("Bottom left", Corner.BottomLeft),
    new("Bottom right", Corner.BottomRight),
    new("Top center", Corner.TopCenter),
    new("Top left", Corner.TopLeft),
    new("Top right", Corner.TopRight),
  };
}
