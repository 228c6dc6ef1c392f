/*
 * Builds and runs the main window: a path bar and three tab panels (extract, restore, tool
 * settings) sit above a shared log panel. An image enters through LoadGhoFile, whether from the
 * command line, the last saved path, a drag-drop or the browse dialog. LoadGhoFile inspects the
 * header with GhoMetadata, keeps the result in _currentMeta and renders it. Every input change
 * calls UpdateCommandPreviews, which snapshots the controls into ExtractOptions or RestoreOptions
 * and asks _engine for the argument strings that both the previews and the real runs use. Long
 * work leaves the UI thread: MD5 runs on the thread pool with a volatile cancel flag, and external
 * tools run through _engine.RunProcessAsync. Their callbacks come back through SafeInvoke before
 * touching any control. BuildLayout must run before anything reads or writes a control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GhostUnpacker.Models;
using GhostUnpacker.Services;

namespace GhostUnpacker.UI
{
    /// <summary>
    /// Main application window for GhostUnpacker Pro. Provides:
    /// - GHO metadata inspection (header magic, format version, timestamp, span files, MD5)
    /// - Ghost Explorer launcher (GUI) and GhostExp.exe CLI extraction backend
    /// - Restore / Unpack Ghost image onto physical disk or partition
    /// - WinPE batch script export for safe offline (PE) restore of the running Windows system drive
    /// - Tool / system path configuration panel
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and shared by reference with _engine. LoadGhoFile, the
        /// settings buttons and FormClosing all mutate it, and changes persist only when Save is
        /// called.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// Built from the same _config instance. The settings tab writes paths into _config before
        /// RefreshEngineStatus asks this object to re-detect binaries.
        /// </summary>
        private GhostEngineService _engine;
        /// <summary>
        /// Last result of GhoMetadata.Inspect. It stays null until a file loads, and RenderMetadata
        /// returns early on null. A finished MD5 run re-renders this object with the hash added when
        /// it still describes the hashed file.
        /// </summary>
        private GhoMetadata _currentMeta;
        /// <summary>
        /// Starts as an empty list so PopulateDiskListView can iterate before the first scan;
        /// RefreshDiskList later replaces the whole list rather than adding to it.
        /// </summary>
        private List<PhysicalDiskInfo> _disks;

        // Background job state
        private volatile bool _cancelHash;
        /// <summary>
        /// Read and written only on the UI thread: set before queuing the worker and cleared inside
        /// the SafeInvoke completion. It turns the MD5 button into a start/cancel toggle.
        /// </summary>
        private bool _isHashing;

        // Header / status controls
        private Label _lblEngineBadge;
        private Label _lblAdminBadge;
        private Button _btnElevate;

        // GHO selector controls
        private TextBox _txtGhoPath;
        private Label _lblMetaSummary;
        private Button _btnMd5;

        // Navigation & tabs
        private Button _btnNavExtract;
        private Button _btnNavRestore;
        private Button _btnNavSettings;
        /// <summary>
        /// Three-pixel bar that SwitchTab moves under the active navigation button by copying that
        /// button's Left and Width.
        /// </summary>
        private Panel _panelNavUnderline;
        private Panel _panelContentHost;
        private Panel _panelExtract;
        private Panel _panelRestore;
        private Panel _panelSettings;

        // Panel 1: Explore & Extract controls
        private TextBox _txtExtractDest;
        private NumericUpDown _numExtractPart;
        private TextBox _txtInternalPath;
        private TextBox _txtExtractPwd;
        private CheckBox _chkExtractCorrupt;
        private TextBox _txtExtractCmdPreview;
        private Button _btnOpenGhostExp;
        private Button _btnRunExtractCli;
        private Button _btnStopExtract;
        private ListView _lvMetaDetails;

        // Panel 2: Restore / Unpack controls
        private RadioButton _rbModePartition;
        private RadioButton _rbModeDisk;
        private NumericUpDown _numRestoreSrcPart;
        /// <summary>
        /// Each row's Tag holds a PartitionItem in partition mode or a PhysicalDiskInfo in disk
        /// mode. CollectRestoreOptions and RunRestoreOperation branch on that type.
        /// </summary>
        private ListView _lvDisks;
        private CheckBox _chkSure;
        private CheckBox _chkBatch;
        /// <summary>
        /// The -fx and -rb boxes below are kept mutually exclusive by the handlers in
        /// BuildRestorePanel.
        /// </summary>
        private CheckBox _chkFx;
        private CheckBox _chkRb;
        private CheckBox _chkCrcIgnore;
        private CheckBox _chkNtil;
        private CheckBox _chkNoIde;
        private TextBox _txtRestorePwd;
        private TextBox _txtRestoreExtra;
        private TextBox _txtRestoreCmdPreview;
        private Button _btnStartRestore;
        private Button _btnCheckImg;
        private Button _btnExportBat;
        private Button _btnStopRestore;

        // Panel 3: Settings panel controls
        private TextBox _txtGhost64Path;
        private TextBox _txtGhost32Path;
        private TextBox _txtGhostExpPath;
        private Label _lblGhost64Status;
        private Label _lblGhost32Status;
        private Label _lblGhostExpStatus;
        /// <summary>
        /// Filled once when the settings panel is built and never refreshed afterwards.
        /// </summary>
        private TextBox _txtSysInfo;

        // Common log & footer
        private TextBox _txtLog;
        /// <summary>
        /// Shared by the MD5 job (Continuous style) and external process jobs (Marquee style set in
        /// SetBusyState).
        /// </summary>
        private ProgressBar _progressBar;
        private Label _lblProgressStatus;

        /// <summary>
        /// The startup order matters. The config comes first because the engine is built from it.
        /// BuildLayout creates every control before SwitchTab, RefreshEngineStatus and
        /// RefreshDiskList write into them. Only then can a file be loaded and the previews be
        /// computed.
        /// </summary>
        public MainForm(string initialGhoPath)
        {
            // Both _config and _engine must exist before any layout code runs. Event handlers
            // wired during BuildLayout can call UpdateCommandPreviews, which reads _engine.
            _config = AppConfig.Load();
            _engine = new GhostEngineService(_config);
            _disks = new List<PhysicalDiskInfo>();

            InitializeWindow();
            BuildLayout();
            // SwitchTab needs all three panels and the nav buttons, so it can only follow
            // BuildLayout. Tab 0 (extract) is the starting view.
            SwitchTab(0);
            // Fills the settings path boxes and the engine badge from detection, then refreshes
            // the previews.
            RefreshEngineStatus();
            // Scans disks and fills _lvDisks in the mode chosen by the radio buttons, which
            // defaults to partition mode.
            RefreshDiskList();

            // Load initial GHO path (from command line, last used, or empty)
            string startGho = initialGhoPath;
            // Falls back to the saved path only when no path was passed in and that file still
            // exists. For example, with no argument and LastGhoPath pointing at an existing
            // D:\img\a.gho, that file loads. If the file was deleted, nothing loads and the
            // summary keeps its placeholder text.
            if (string.IsNullOrEmpty(startGho) && !string.IsNullOrEmpty(_config.LastGhoPath) && File.Exists(_config.LastGhoPath))
            {
                startGho = _config.LastGhoPath;
            }

            // A passed-in path that does not exist is skipped without a message; LoadGhoFile
            // repeats the same existence check.
            if (!string.IsNullOrEmpty(startGho) && File.Exists(startGho))
            {
                LoadGhoFile(startGho);
            }

            // The destination folder is only written into the box here, not created.
            // RunGhostExpExtractCli creates it when an extraction actually starts.
            if (!string.IsNullOrEmpty(_config.LastExtractDir))
            {
                _txtExtractDest.Text = _config.LastExtractDir;
            }
            else
            {
                _txtExtractDest.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GHO_Extracted");
            }

            // Setting the destination text usually fires TextChanged already, but this call covers
            // the case where no event fired. Both previews then match the finished startup state.
            UpdateCommandPreviews();
            // Safe to log only now, since AppendLog does nothing while _txtLog is still null.
            AppendLog("GhostUnpacker Pro sẵn sàng. Kéo thả tệp .GHO vào cửa sổ để bắt đầu.");
        }

        #region Window & Layout Construction

        /// <summary>
        /// Sets window size and theme and turns on drag-drop. It wires the three window-level
        /// events: accepting a dropped file, loading it, and the guarded close.
        /// </summary>
        private void InitializeWindow()
        {
            Text = "GhostUnpacker Pro — Giải nén & Bung ảnh .GHO";
            Size = new Size(1060, 820);
            MinimumSize = new Size(960, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.BgWindow;
            ForeColor = Theme.TextPrimary;
            Font = Theme.FontRegular;
            Icon = Theme.CreateAppIcon();
            AllowDrop = true;

            // Only file drops get the Copy effect. For anything else Effect stays None, so the
            // cursor shows no-drop and DragDrop is not raised.
            DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effect = DragDropEffects.Copy;
                }
            };

            // When several files are dropped, only the first is used. Dropping a folder does
            // nothing, because LoadGhoFile's File.Exists check is false for directories.
            DragDrop += (s, e) =>
            {
                string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    LoadGhoFile(files[0]);
                }
            };

            // If an external tool is running, the user must confirm. Answering No cancels the
            // close and leaves the process running; Yes asks the engine to cancel it before the
            // window goes away.
            FormClosing += (s, e) =>
            {
                if (_engine.IsProcessRunning)
                {
                    DialogResult dr = MessageBox.Show(
                        "Tiến trình Ghost đang chạy. Bạn có chắc chắn muốn dừng và thoát không?",
                        "Xác nhận thoát",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (dr != DialogResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                    _engine.CancelActiveProcess();
                }
                // Stops an in-progress MD5 worker at its next cancel check. Its completion
                // callback is then dropped by SafeInvoke once the form is disposed.
                _cancelHash = true;

                // Only the extract folder is persisted here, because LoadGhoFile already saves
                // LastGhoPath each time a file is loaded.
                _config.LastExtractDir = _txtExtractDest.Text.Trim();
                _config.Save();
            };
        }

        /// <summary>
        /// Creates the five docked regions and the three tab panels. The tab panels are stacked in
        /// one fill host, with visibility switched by SwitchTab.
        /// </summary>
        private void BuildLayout()
        {
            // Layout sequence (docked top-to-bottom):
            // 1. Header bar (title + badges) - Dock.Top
            // 2. GHO selector bar - Dock.Top
            // 3. Nav bar - Dock.Top
            // 4. Status/Log panel - Dock.Bottom
            // 5. Content panel host - Dock.Fill

            Panel headerBar = BuildHeaderBar();
            Panel ghoSelectorBar = BuildGhoSelectorBar();
            Panel navBar = BuildNavigationBar();
            Panel logPanel = BuildLogPanel();

            _panelContentHost = new Panel();
            _panelContentHost.Dock = DockStyle.Fill;
            _panelContentHost.BackColor = Theme.BgWindow;
            _panelContentHost.Padding = new Padding(16, 12, 16, 8);

            // All three panels are Dock.Fill inside the same host and overlap. Only the Visible
            // flag set by SwitchTab decides which one shows.
            _panelExtract = BuildExtractPanel();
            _panelRestore = BuildRestorePanel();
            _panelSettings = BuildSettingsPanel();

            _panelContentHost.Controls.Add(_panelExtract);
            _panelContentHost.Controls.Add(_panelRestore);
            _panelContentHost.Controls.Add(_panelSettings);

            // WinForms docks controls from the highest index down, so the last one added is docked
            // first. Adding the header last puts it at the very top, followed by the selector bar
            // and the nav bar. The log then takes the bottom, and the content host, added first,
            // fills whatever remains.
            Controls.Add(_panelContentHost);
            Controls.Add(logPanel);
            Controls.Add(navBar);
            Controls.Add(ghoSelectorBar);
            Controls.Add(headerBar);
        }

        /// <summary>
        /// Title and subtitle on the left; on the right, a right-to-left strip holds the elevate
        /// button, the privilege badge and the clickable engine badge.
        /// </summary>
        private Panel BuildHeaderBar()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Top;
            panel.Height = 58;
            panel.BackColor = Theme.BgPanel;
            panel.Padding = new Padding(16, 8, 16, 8);

            Label lblTitle = Theme.CreateLabel("GhostUnpacker Pro", Theme.FontTitle, Theme.TextPrimary);
            lblTitle.Location = new Point(16, 8);

            Label lblSub = Theme.CreateLabel("Công cụ đọc, giải nén file & bung ảnh Norton / Symantec Ghost (.GHO / .GHS)", Theme.FontSmall, Theme.TextSecondary);
            lblSub.Location = new Point(18, 34);

            FlowLayoutPanel headerRight = new FlowLayoutPanel();
            headerRight.Dock = DockStyle.Right;
            headerRight.AutoSize = true;
            // With RightToLeft flow the first control added (_btnElevate) sits at the far right,
            // and the engine badge, added last, ends up leftmost.
            headerRight.FlowDirection = FlowDirection.RightToLeft;
            headerRight.WrapContents = false;
            headerRight.Padding = new Padding(0, 6, 0, 0);

            _btnElevate = Theme.CreateButton("Chạy quyền Admin", Theme.AccentAmber, 132, 28);
            _btnElevate.Font = Theme.FontSmall;
            _btnElevate.Margin = new Padding(8, 0, 0, 0);
            // Relaunches elevated and hands over the current path, so the elevated instance can
            // open the same image. The running window exits only when RestartAsAdministrator
            // returns true; otherwise it stays open.
            _btnElevate.Click += (s, e) =>
            {
                // Quotes the path so a path with spaces reaches the new process as one argument.
                // An empty box passes an empty string instead of a pair of quotes.
                string currentGho = string.IsNullOrEmpty(_txtGhoPath.Text.Trim()) ? "" : "\"" + _txtGhoPath.Text.Trim() + "\"";
                if (AdminHelper.RestartAsAdministrator(currentGho))
                {
                    Application.Exit();
                }
            };

            _lblAdminBadge = new Label();
            _lblAdminBadge.AutoSize = true;
            _lblAdminBadge.Padding = new Padding(10, 5, 10, 5);
            _lblAdminBadge.Font = Theme.FontSmall;
            _lblAdminBadge.Margin = new Padding(8, 1, 0, 0);

            _lblEngineBadge = new Label();
            _lblEngineBadge.AutoSize = true;
            _lblEngineBadge.Padding = new Padding(10, 5, 10, 5);
            _lblEngineBadge.Font = Theme.FontSmall;
            _lblEngineBadge.Cursor = Cursors.Hand;
            _lblEngineBadge.Margin = new Padding(8, 1, 0, 0);
            // Clicking the engine badge jumps to the settings tab (index 2), where the missing
            // binaries can be set.
            _lblEngineBadge.Click += (s, e) => SwitchTab(2);

            // The WinPE check is tested first, so a WinPE session shows the WinPE badge whatever
            // IsAdministrator returns. The elevate button is hidden in both the WinPE and admin
            // branches and shown only for a standard user.
            bool isAdmin = AdminHelper.IsAdministrator();
            bool isWinPE = AdminHelper.IsWinPE();
            if (isWinPE)
            {
                _lblAdminBadge.Text = "Môi trường: WinPE (Admin)";
                _lblAdminBadge.BackColor = Theme.AccentPurple;
                _lblAdminBadge.ForeColor = Color.White;
                _btnElevate.Visible = false;
            }
            else if (isAdmin)
            {
                _lblAdminBadge.Text = "Quyền: Administrator";
                _lblAdminBadge.BackColor = Color.FromArgb(20, 83, 45);
                _lblAdminBadge.ForeColor = Color.FromArgb(134, 239, 172);
                _btnElevate.Visible = false;
            }
            else
            {
                _lblAdminBadge.Text = "Quyền: Người dùng thường";
                _lblAdminBadge.BackColor = Color.FromArgb(71, 85, 105);
                _lblAdminBadge.ForeColor = Theme.TextPrimary;
                _btnElevate.Visible = true;
            }

            headerRight.Controls.Add(_btnElevate);
            headerRight.Controls.Add(_lblAdminBadge);
            headerRight.Controls.Add(_lblEngineBadge);

            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblSub);
            panel.Controls.Add(headerRight);

            // One-pixel separator docked to the bottom edge of the header.
            Panel borderBottom = new Panel();
            borderBottom.Dock = DockStyle.Bottom;
            borderBottom.Height = 1;
            borderBottom.BackColor = Theme.BorderSubtle;
            panel.Controls.Add(borderBottom);

            return panel;
        }

        /// <summary>
        /// Path box, browse and MD5 buttons on one row, with the metadata summary label below,
        /// which RenderMetadata recolors.
        /// </summary>
        private Panel BuildGhoSelectorBar()
        {
            Panel panel = new Panel();
            // With Dock.Top only the 84-pixel height is kept. The 1044 width just gives the
            // anchored children their starting layout before the bar stretches.
            panel.Size = new Size(1044, 84);
            panel.Dock = DockStyle.Top;
            panel.BackColor = Color.FromArgb(22, 28, 39);
            panel.Padding = new Padding(16, 10, 16, 8);

            Label lbl = Theme.CreateLabel("Tệp ảnh .GHO:", Theme.FontBold, Theme.TextPrimary);
            lbl.Location = new Point(16, 15);

            _txtGhoPath = Theme.CreateTextBox(false);
            _txtGhoPath.Location = new Point(120, 12);
            _txtGhoPath.Size = new Size(644, 26);
            _txtGhoPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Editing the path only refreshes the command previews. Typing a path does not
            // re-inspect the header; that happens through browse, drop or startup via LoadGhoFile.
            _txtGhoPath.TextChanged += (s, e) => UpdateCommandPreviews();

            Button btnBrowse = Theme.CreateButton("Chọn file .GHO...", Theme.AccentBlue, 130, 28);
            btnBrowse.Location = new Point(774, 11);
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Click += (s, e) => BrowseGhoFile();

            _btnMd5 = Theme.CreateSecondaryButton("Tính mã MD5", 115, 28);
            _btnMd5.Location = new Point(913, 11);
            _btnMd5.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The same button also cancels; ComputeMd5Async checks _isHashing and, during a run,
            // only raises the cancel flag.
            _btnMd5.Click += (s, e) => ComputeMd5Async();

            _lblMetaSummary = Theme.CreateLabel("Chưa chọn tệp .GHO — Hãy nhấn 'Chọn file .GHO...' hoặc kéo thả tệp trực tiếp vào cửa sổ này.", Theme.FontSmall, Theme.TextSecondary);
            _lblMetaSummary.Location = new Point(16, 50);
            _lblMetaSummary.AutoSize = false;
            _lblMetaSummary.Size = new Size(1012, 22);
            _lblMetaSummary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Panel borderBottom = new Panel();
            borderBottom.Dock = DockStyle.Bottom;
            borderBottom.Height = 1;
            borderBottom.BackColor = Theme.BorderSubtle;

            panel.Controls.Add(lbl);
            panel.Controls.Add(_txtGhoPath);
            panel.Controls.Add(btnBrowse);
            panel.Controls.Add(_btnMd5);
            panel.Controls.Add(_lblMetaSummary);
            panel.Controls.Add(borderBottom);

            return panel;
        }

        #endregion

        #region Navigation & Tabs

        /// <summary>
        /// Places the three tab buttons at fixed x positions (16, 290, 585) with the underline
        /// below them. SwitchTab moves the underline and recolors the button text.
        /// </summary>
        private Panel BuildNavigationBar()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Top;
            panel.Height = 42;
            panel.BackColor = Theme.BgPanel;

            _btnNavExtract = CreateNavButton("Xem & Giải nén File (Ghost Explorer)", 16, 265);
            _btnNavExtract.Click += (s, e) => SwitchTab(0);

            _btnNavRestore = CreateNavButton("Bung lên Ổ cứng / Phân vùng (Restore)", 290, 285);
            _btnNavRestore.Click += (s, e) => SwitchTab(1);

            _btnNavSettings = CreateNavButton("Công cụ lõi & Hệ thống", 585, 195);
            _btnNavSettings.Click += (s, e) => SwitchTab(2);

            _panelNavUnderline = new Panel();
            _panelNavUnderline.Height = 3;
            _panelNavUnderline.BackColor = Theme.AccentBlue;
            // At Top 38 with height 3 the underline covers rows 38–40 of the 42-pixel bar, just
            // above the one-pixel border docked at the bottom.
            _panelNavUnderline.Top = 38;

            Panel borderBottom = new Panel();
            borderBottom.Dock = DockStyle.Bottom;
            borderBottom.Height = 1;
            borderBottom.BackColor = Theme.BorderSubtle;

            panel.Controls.Add(_btnNavExtract);
            panel.Controls.Add(_btnNavRestore);
            panel.Controls.Add(_btnNavSettings);
            panel.Controls.Add(_panelNavUnderline);
            panel.Controls.Add(borderBottom);

            return panel;
        }

        /// <summary>
        /// Flat, borderless and transparent, so the active tab shows only through the ForeColor and
        /// underline that SwitchTab sets.
        /// </summary>
        private Button CreateNavButton(string text, int left, int width)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(left, 4);
            b.Size = new Size(width, 34);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Theme.BgCard;
            b.BackColor = Color.Transparent;
            b.ForeColor = Theme.TextSecondary;
            b.Font = Theme.FontBold;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            return b;
        }

        #endregion

        #region Tab 1: Explore & Extract (GhostExp) Panel

        /// <summary>
        /// Two-column table split 58/42: on the left, launching the explorer GUI and the CLI
        /// extraction form; on the right, the header details list that RenderMetadata fills.
        /// </summary>
        private Panel BuildExtractPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = Theme.BgWindow;

            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 2;
            table.RowCount = 1;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Left card: Action buttons & CLI extraction
            Panel leftCard = Theme.CreateCardPanel();
            // The explicit size before Dock.Fill gives the anchored children a 560-pixel reference
            // width. After that they stretch with the card.
            leftCard.Size = new Size(560, 440);
            leftCard.Dock = DockStyle.Fill;
            leftCard.Margin = new Padding(0, 0, 8, 0);

            Label lblActionTitle = Theme.CreateLabel("1. Mở xem trực quan bên trong file .GHO", Theme.FontHeading, Theme.TextPrimary);
            lblActionTitle.Location = new Point(14, 12);

            Label lblActionDesc = Theme.CreateLabel("Khởi chạy Symantec Ghost Explorer để duyệt cây thư mục, xem trước và kéo thả từng file/thư mục ra ngoài mà không ảnh hưởng tới ổ cứng.", Theme.FontSmall, Theme.TextSecondary);
            lblActionDesc.Location = new Point(14, 36);
            lblActionDesc.AutoSize = false;
            lblActionDesc.Size = new Size(520, 34);
            lblActionDesc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _btnOpenGhostExp = Theme.CreateButton("Mở bằng Ghost Explorer (GUI)", Theme.AccentBlue, 230, 34);
            _btnOpenGhostExp.Location = new Point(14, 74);
            _btnOpenGhostExp.Click += (s, e) => RunOpenGhostExplorer();

            Panel dividerH = new Panel();
            dividerH.Location = new Point(14, 122);
            dividerH.Size = new Size(520, 1);
            dividerH.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            dividerH.BackColor = Theme.BorderSubtle;

            Label lblExtractTitle = Theme.CreateLabel("2. Giải nén nhanh tự động ra thư mục (CLI)", Theme.FontHeading, Theme.TextPrimary);
            lblExtractTitle.Location = new Point(14, 134);

            Label lblDest = Theme.CreateLabel("Thư mục đích:", Theme.FontRegular, Theme.TextSecondary);
            lblDest.Location = new Point(14, 166);

            _txtExtractDest = Theme.CreateTextBox(false);
            _txtExtractDest.Location = new Point(125, 163);
            _txtExtractDest.Size = new Size(270, 25);
            _txtExtractDest.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtExtractDest.TextChanged += (s, e) => UpdateCommandPreviews();

            Button btnBrowseDest = Theme.CreateSecondaryButton("Chọn...", 72, 26);
            btnBrowseDest.Location = new Point(402, 162);
            btnBrowseDest.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The folder dialog starts at the current destination only when that folder exists;
            // cancelling leaves the box unchanged.
            btnBrowseDest.Click += (s, e) =>
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "Chọn thư mục lưu các tệp giải nén từ .GHO";
                    if (Directory.Exists(_txtExtractDest.Text)) fbd.SelectedPath = _txtExtractDest.Text;
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        _txtExtractDest.Text = fbd.SelectedPath;
                    }
                }
            };

            Button btnOpenDest = Theme.CreateSecondaryButton("Mở", 54, 26);
            btnOpenDest.Location = new Point(480, 162);
            btnOpenDest.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Opens the destination in Explorer only if it already exists. A path that was typed
            // but never extracted to only shows an information box.
            btnOpenDest.Click += (s, e) =>
            {
                string dir = _txtExtractDest.Text.Trim();
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    Process.Start("explorer.exe", dir);
                }
                else
                {
                    MessageBox.Show("Thư mục đích chưa tồn tại.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            Label lblPart = Theme.CreateLabel("Phân vùng nguồn:", Theme.FontRegular, Theme.TextSecondary);
            lblPart.Location = new Point(14, 200);

            // Partition index runs 1 to 16 and starts at 1. It goes into
            // ExtractOptions.SourcePartitionIndex as an int.
            _numExtractPart = new NumericUpDown();
            _numExtractPart.Minimum = 1;
            _numExtractPart.Maximum = 16;
            _numExtractPart.Value = 1;
            _numExtractPart.Location = new Point(125, 198);
            _numExtractPart.Width = 65;
            _numExtractPart.BackColor = Theme.BgInput;
            _numExtractPart.ForeColor = Theme.TextPrimary;
            _numExtractPart.ValueChanged += (s, e) => UpdateCommandPreviews();

            Label lblPartHint = Theme.CreateLabel("(Mặc định là 1 — phân vùng đầu tiên trong ảnh)", Theme.FontSmall, Theme.TextMuted);
            lblPartHint.Location = new Point(198, 201);

            Label lblInternal = Theme.CreateLabel("Đường dẫn con:", Theme.FontRegular, Theme.TextSecondary);
            lblInternal.Location = new Point(14, 234);

            _txtInternalPath = Theme.CreateTextBox(false);
            _txtInternalPath.Location = new Point(125, 231);
            _txtInternalPath.Size = new Size(409, 25);
            _txtInternalPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Trimmed and passed as InternalPath; per the hint label an empty value targets the
            // whole partition.
            _txtInternalPath.TextChanged += (s, e) => UpdateCommandPreviews();

            Label lblInternalHint = Theme.CreateLabel("Để trống để giải nén toàn bộ phân vùng, hoặc nhập ví dụ: \\Users\\Admin\\Documents", Theme.FontSmall, Theme.TextMuted);
            lblInternalHint.Location = new Point(125, 259);

            Label lblPwd = Theme.CreateLabel("Mật khẩu (nếu có):", Theme.FontRegular, Theme.TextSecondary);
            lblPwd.Location = new Point(14, 286);

            _txtExtractPwd = Theme.CreateTextBox(false);
            _txtExtractPwd.Location = new Point(125, 283);
            _txtExtractPwd.Size = new Size(180, 25);
            _txtExtractPwd.UseSystemPasswordChar = true;
            // Unlike the paths, the password is passed on without trimming, so leading or trailing
            // spaces are kept.
            _txtExtractPwd.TextChanged += (s, e) => UpdateCommandPreviews();

            _chkExtractCorrupt = new CheckBox();
            _chkExtractCorrupt.Text = "Bỏ qua lỗi kiểm tra CRC (-corrupt)";
            _chkExtractCorrupt.ForeColor = Theme.TextSecondary;
            _chkExtractCorrupt.AutoSize = true;
            _chkExtractCorrupt.Location = new Point(320, 285);
            _chkExtractCorrupt.CheckedChanged += (s, e) => UpdateCommandPreviews();

            Label lblCmdTitle = Theme.CreateLabel("Xem trước lệnh thực thi:", Theme.FontSmall, Theme.TextMuted);
            lblCmdTitle.Location = new Point(14, 318);

            // Rewritten by UpdateCommandPreviews on every input change; the Copy button copies
            // exactly this text.
            _txtExtractCmdPreview = Theme.CreateTextBox(true);
            _txtExtractCmdPreview.Font = Theme.FontMono;
            _txtExtractCmdPreview.ForeColor = Color.FromArgb(147, 197, 253);
            _txtExtractCmdPreview.Location = new Point(14, 336);
            _txtExtractCmdPreview.Size = new Size(520, 44);
            _txtExtractCmdPreview.Multiline = true;
            _txtExtractCmdPreview.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _btnRunExtractCli = Theme.CreateButton("Giải nén ngay ra thư mục", Theme.AccentEmerald, 200, 34);
            _btnRunExtractCli.Location = new Point(14, 390);
            _btnRunExtractCli.Click += (s, e) => RunGhostExpExtractCli();

            // Disabled until SetBusyState(true); it calls the same CancelRunningJob as the restore
            // Stop button, so it stops whichever process the engine is running.
            _btnStopExtract = Theme.CreateButton("Dừng", Theme.AccentRed, 80, 34);
            _btnStopExtract.Location = new Point(224, 390);
            _btnStopExtract.Enabled = false;
            _btnStopExtract.Click += (s, e) => CancelRunningJob();

            Button btnCopyExtractCmd = Theme.CreateSecondaryButton("Copy lệnh", 96, 34);
            btnCopyExtractCmd.Location = new Point(314, 390);
            btnCopyExtractCmd.Click += (s, e) =>
            {
                // Clipboard.SetText throws on an empty string, so copying is skipped when there is
                // no preview yet.
                if (!string.IsNullOrEmpty(_txtExtractCmdPreview.Text))
                {
                    Clipboard.SetText(_txtExtractCmdPreview.Text);
                    AppendLog("Đã sao chép lệnh GhostExp vào clipboard.");
                }
            };

            leftCard.Controls.Add(lblActionTitle);
            leftCard.Controls.Add(lblActionDesc);
            leftCard.Controls.Add(_btnOpenGhostExp);
            leftCard.Controls.Add(dividerH);
            leftCard.Controls.Add(lblExtractTitle);
            leftCard.Controls.Add(lblDest);
            leftCard.Controls.Add(_txtExtractDest);
            leftCard.Controls.Add(btnBrowseDest);
            leftCard.Controls.Add(btnOpenDest);
            leftCard.Controls.Add(lblPart);
            leftCard.Controls.Add(_numExtractPart);
            leftCard.Controls.Add(lblPartHint);
            leftCard.Controls.Add(lblInternal);
            leftCard.Controls.Add(_txtInternalPath);
            leftCard.Controls.Add(lblInternalHint);
            leftCard.Controls.Add(lblPwd);
            leftCard.Controls.Add(_txtExtractPwd);
            leftCard.Controls.Add(_chkExtractCorrupt);
            leftCard.Controls.Add(lblCmdTitle);
            leftCard.Controls.Add(_txtExtractCmdPreview);
            leftCard.Controls.Add(_btnRunExtractCli);
            leftCard.Controls.Add(_btnStopExtract);
            leftCard.Controls.Add(btnCopyExtractCmd);

            // Right card: Metadata header inspection results
            Panel rightCard = Theme.CreateCardPanel();
            rightCard.Dock = DockStyle.Fill;
            rightCard.Margin = new Padding(8, 0, 0, 0);

            Label rightTitle = Theme.CreateLabel("Phân tích Header tệp .GHO (Tích hợp sẵn)", Theme.FontHeading, Theme.TextPrimary);
            rightTitle.Dock = DockStyle.Top;
            rightTitle.Height = 28;

            // Two-column details list with non-clickable headers; rows are cleared and rebuilt on
            // every RenderMetadata call.
            _lvMetaDetails = new ListView();
            _lvMetaDetails.Dock = DockStyle.Fill;
            _lvMetaDetails.View = View.Details;
            _lvMetaDetails.FullRowSelect = true;
            _lvMetaDetails.GridLines = false;
            _lvMetaDetails.BackColor = Theme.BgInput;
            _lvMetaDetails.ForeColor = Theme.TextPrimary;
            _lvMetaDetails.BorderStyle = BorderStyle.FixedSingle;
            _lvMetaDetails.Font = Theme.FontRegular;
            _lvMetaDetails.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _lvMetaDetails.Columns.Add("Thuộc tính", 155);
            _lvMetaDetails.Columns.Add("Giá trị", 230);

            rightCard.Controls.Add(_lvMetaDetails);
            // The title is added after the list, so it gets docked to Top first and the list fills
            // the rest of the card.
            rightCard.Controls.Add(rightTitle);

            table.Controls.Add(leftCard, 0, 0);
            table.Controls.Add(rightCard, 1, 0);

            panel.Controls.Add(table);
            return panel;
        }

        #endregion

        #region Tab 2: Unpack / Restore Image Panel

        /// <summary>
        /// One card with the mode and source partition bar at the top and the option boxes and
        /// actions at the bottom. The target list fills the middle, and its columns and rows change
        /// with the mode.
        /// </summary>
        private Panel BuildRestorePanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = Theme.BgWindow;

            // Combined vertical card panel
            Panel card = Theme.CreateCardPanel();
            card.Size = new Size(1010, 440);
            card.Dock = DockStyle.Fill;

            // 1. Top mode and source partition selector (height 40)
            Panel topBar = new Panel();
            topBar.Size = new Size(980, 40);
            topBar.Dock = DockStyle.Top;
            topBar.BackColor = Theme.BgPanel;

            _rbModePartition = new RadioButton();
            _rbModePartition.Text = "Bung vào Phân vùng (Partition - pload)";
            _rbModePartition.Checked = true;
            _rbModePartition.AutoSize = true;
            _rbModePartition.ForeColor = Theme.TextPrimary;
            _rbModePartition.Font = Theme.FontBold;
            _rbModePartition.Location = new Point(0, 8);
            // Only this radio button has a handler. Both buttons share a container, so switching
            // in either direction raises CheckedChanged here. The source partition box is enabled
            // only in partition mode. Rebuilding the list clears the selection, so a target picked
            // in one mode never carries over to the other.
            _rbModePartition.CheckedChanged += (s, e) =>
            {
                _numRestoreSrcPart.Enabled = _rbModePartition.Checked;
                PopulateDiskListView();
                UpdateCommandPreviews();
            };

            _rbModeDisk = new RadioButton();
            _rbModeDisk.Text = "Bung toàn bộ Ổ cứng (Disk - load)";
            _rbModeDisk.AutoSize = true;
            _rbModeDisk.ForeColor = Theme.TextPrimary;
            _rbModeDisk.Font = Theme.FontBold;
            _rbModeDisk.Location = new Point(280, 8);

            Label lblSrcPart = Theme.CreateLabel("Phân vùng nguồn (.GHO):", Theme.FontRegular, Theme.TextSecondary);
            lblSrcPart.Location = new Point(545, 9);

            _numRestoreSrcPart = new NumericUpDown();
            _numRestoreSrcPart.Minimum = 1;
            _numRestoreSrcPart.Maximum = 16;
            _numRestoreSrcPart.Value = 1;
            _numRestoreSrcPart.Location = new Point(710, 7);
            _numRestoreSrcPart.Width = 55;
            _numRestoreSrcPart.BackColor = Theme.BgInput;
            _numRestoreSrcPart.ForeColor = Theme.TextPrimary;
            _numRestoreSrcPart.ValueChanged += (s, e) => UpdateCommandPreviews();

            Button btnRefreshDisks = Theme.CreateSecondaryButton("Làm mới ổ đĩa", 118, 28);
            btnRefreshDisks.Location = new Point(862, 4);
            btnRefreshDisks.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // A rescan rebuilds every row, which also drops the current target selection.
            btnRefreshDisks.Click += (s, e) => RefreshDiskList();

            topBar.Controls.Add(_rbModePartition);
            topBar.Controls.Add(_rbModeDisk);
            topBar.Controls.Add(lblSrcPart);
            topBar.Controls.Add(_numRestoreSrcPart);
            topBar.Controls.Add(btnRefreshDisks);

            // 2. Bottom panel for checkboxes & action buttons (height 208)
            Panel bottomPanel = new Panel();
            bottomPanel.Size = new Size(980, 208);
            bottomPanel.Dock = DockStyle.Bottom;
            bottomPanel.BackColor = Theme.BgPanel;

            Label lblProperties = Theme.CreateLabel("Tùy chọn Ghost (ghost64.exe / ghost32.exe):", Theme.FontBold, Theme.TextPrimary);
            lblProperties.Location = new Point(0, 10);

            // Defaults are -sure, -batch and -fx on and -rb off. The x/y values place two rows of
            // boxes inside the bottom panel.
            _chkSure = CreateOptionCheck("Tự xác nhận (-sure)", true, 0, 34);
            _chkBatch = CreateOptionCheck("Tự động (-batch)", true, 165, 34);
            _chkFx = CreateOptionCheck("Thoát sau khi xong (-fx)", true, 315, 34);
            _chkRb = CreateOptionCheck("Khởi động lại sau khi xong (-rb)", false, 495, 34);

            // Checking -rb clears -fx and the reverse, so at most one is set. Example: with -fx
            // checked by default, checking -rb unchecks -fx; the -fx handler then runs with
            // Checked false and changes nothing else. Unchecking either box never re-checks the
            // other, so both may end up off.
            _chkRb.CheckedChanged += (s, e) =>
            {
                if (_chkRb.Checked) _chkFx.Checked = false;
                UpdateCommandPreviews();
            };
            _chkFx.CheckedChanged += (s, e) =>
            {
                if (_chkFx.Checked) _chkRb.Checked = false;
                UpdateCommandPreviews();
            };

            _chkCrcIgnore = CreateOptionCheck("Bỏ qua lỗi CRC (-crcignore)", false, 0, 60);
            _chkNtil = CreateOptionCheck("Bỏ qua kiểm tra NTFS (-ntil)", false, 200, 60);
            _chkNoIde = CreateOptionCheck("Tắt kiểm tra IDE (-noide)", false, 415, 60);

            Label lblPwd = Theme.CreateLabel("Mật khẩu ảnh:", Theme.FontRegular, Theme.TextSecondary);
            lblPwd.Location = new Point(0, 90);

            _txtRestorePwd = Theme.CreateTextBox(false);
            _txtRestorePwd.Location = new Point(100, 87);
            _txtRestorePwd.Size = new Size(165, 24);
            _txtRestorePwd.UseSystemPasswordChar = true;
            _txtRestorePwd.TextChanged += (s, e) => UpdateCommandPreviews();

            Label lblExtra = Theme.CreateLabel("Tham số bổ sung:", Theme.FontRegular, Theme.TextSecondary);
            lblExtra.Location = new Point(285, 90);

            _txtRestoreExtra = Theme.CreateTextBox(false);
            _txtRestoreExtra.Location = new Point(405, 87);
            _txtRestoreExtra.Size = new Size(575, 24);
            _txtRestoreExtra.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Free-form flags, trimmed and handed to the engine as RestoreOptions.ExtraFlags.
            _txtRestoreExtra.TextChanged += (s, e) => UpdateCommandPreviews();

            Label lblCmdTitle = Theme.CreateLabel("Lệnh Ghost sẽ thực thi:", Theme.FontSmall, Theme.TextMuted);
            lblCmdTitle.Location = new Point(0, 116);

            // Shows the binary name plus the same argument string that RunRestoreOperation builds,
            // refreshed on every option or selection change.
            _txtRestoreCmdPreview = Theme.CreateTextBox(true);
            _txtRestoreCmdPreview.Font = Theme.FontMono;
            _txtRestoreCmdPreview.ForeColor = Color.FromArgb(147, 197, 253);
            _txtRestoreCmdPreview.Location = new Point(0, 134);
            _txtRestoreCmdPreview.Size = new Size(980, 26);
            _txtRestoreCmdPreview.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _btnStartRestore = Theme.CreateButton("Bắt đầu Bung Ghost", Theme.AccentBlue, 185, 34);
            _btnStartRestore.Location = new Point(0, 168);
            _btnStartRestore.Click += (s, e) => RunRestoreOperation();

            _btnCheckImg = Theme.CreateButton("Kiểm tra lỗi ảnh (-chkimg)", Theme.AccentPurple, 195, 34);
            _btnCheckImg.Location = new Point(195, 168);
            _btnCheckImg.Click += (s, e) => RunCheckImageIntegrity();

            _btnExportBat = Theme.CreateSecondaryButton("Xuất kịch bản WinPE (.bat)", 190, 34);
            _btnExportBat.Location = new Point(400, 168);
            // SetBusyState never disables this button, so a script can still be exported while a
            // job runs.
            _btnExportBat.Click += (s, e) => ExportWinPeBatch();

            _btnStopRestore = Theme.CreateButton("Dừng", Theme.AccentRed, 80, 34);
            _btnStopRestore.Location = new Point(600, 168);
            // Enabled only while SetBusyState marks a job as running.
            _btnStopRestore.Enabled = false;
            _btnStopRestore.Click += (s, e) => CancelRunningJob();

            bottomPanel.Controls.Add(lblProperties);
            bottomPanel.Controls.Add(_chkSure);
            bottomPanel.Controls.Add(_chkBatch);
            bottomPanel.Controls.Add(_chkFx);
            bottomPanel.Controls.Add(_chkRb);
            bottomPanel.Controls.Add(_chkCrcIgnore);
            bottomPanel.Controls.Add(_chkNtil);
            bottomPanel.Controls.Add(_chkNoIde);
            bottomPanel.Controls.Add(lblPwd);
            bottomPanel.Controls.Add(_txtRestorePwd);
            bottomPanel.Controls.Add(lblExtra);
            bottomPanel.Controls.Add(_txtRestoreExtra);
            bottomPanel.Controls.Add(lblCmdTitle);
            bottomPanel.Controls.Add(_txtRestoreCmdPreview);
            bottomPanel.Controls.Add(_btnStartRestore);
            bottomPanel.Controls.Add(_btnCheckImg);
            bottomPanel.Controls.Add(_btnExportBat);
            bottomPanel.Controls.Add(_btnStopRestore);

            // 3. Target Grid in middle (Fill)
            Panel middleContainer = new Panel();
            middleContainer.Dock = DockStyle.Fill;

            // Single selection is what lets the restore code read SelectedItems[0] as the one
            // target. HideSelection off keeps that row highlighted while focus moves to the
            // buttons.
            _lvDisks = new ListView();
            _lvDisks.Dock = DockStyle.Fill;
            _lvDisks.View = View.Details;
            _lvDisks.FullRowSelect = true;
            _lvDisks.MultiSelect = false;
            _lvDisks.HideSelection = false;
            _lvDisks.BackColor = Theme.BgInput;
            _lvDisks.ForeColor = Theme.TextPrimary;
            _lvDisks.BorderStyle = BorderStyle.FixedSingle;
            _lvDisks.Font = Theme.FontRegular;
            _lvDisks.SelectedIndexChanged += (s, e) => UpdateCommandPreviews();

            middleContainer.Controls.Add(_lvDisks);
            // The top bar is added after the list, so it gets docked to Top first and the list
            // fills the rest of the middle area.
            middleContainer.Controls.Add(topBar);

            card.Controls.Add(middleContainer);
            // The bottom panel is added last, so it gets docked to Bottom before the middle
            // container fills the space between.
            card.Controls.Add(bottomPanel);

            panel.Controls.Add(card);
            return panel;
        }

        /// <summary>
        /// Sets Checked before attaching the handler, so creating the box does not raise a preview
        /// refresh. Every later toggle does.
        /// </summary>
        private CheckBox CreateOptionCheck(string text, bool isChecked, int x, int y)
        {
            CheckBox chk = new CheckBox();
            chk.Text = text;
            chk.Checked = isChecked;
            chk.AutoSize = true;
            chk.ForeColor = Theme.TextSecondary;
            chk.Location = new Point(x, y);
            chk.CheckedChanged += (s, e) => UpdateCommandPreviews();
            return chk;
        }

        #endregion

        #region Tab 3: System Settings & Tools Panel

        /// <summary>
        /// Three path rows for the ghost64, ghost32 and GhostExp binaries, plus save, rescan and
        /// open-folder buttons, and a read-only snapshot of the environment.
        /// </summary>
        private Panel BuildSettingsPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = Theme.BgWindow;

            Panel card = Theme.CreateCardPanel();
            card.Size = new Size(980, 440);
            card.Dock = DockStyle.Fill;

            Label lblTitle = Theme.CreateLabel("Cấu hình Công cụ lõi Symantec / Norton Ghost", Theme.FontHeading, Theme.TextPrimary);
            lblTitle.Location = new Point(14, 12);

            Label lblDesc = Theme.CreateLabel("Phần mềm tự động tìm kiếm ghost64.exe, ghost32.exe và GhostExp.exe trong thư mục tools\\ cùng cấp với ứng dụng.\nBạn có thể copy bộ công cụ Symantec Ghost 11.5 / 12.0 vào thư mục tools\\ hoặc chọn đường dẫn thủ công bên dưới.", Theme.FontSmall, Theme.TextSecondary);
            lblDesc.Location = new Point(14, 38);
            lblDesc.AutoSize = false;
            lblDesc.Size = new Size(940, 36);

            // The out parameters assign the fields before any click can happen. The browse lambdas
            // read _txtGhost64Path and the others at click time, when those fields already hold
            // the boxes.
            BuildBinaryRow(card, "ghost64.exe (64-bit):", 86, out _txtGhost64Path, out _lblGhost64Status, () => BrowseExe(_txtGhost64Path, "Chọn ghost64.exe"));
            BuildBinaryRow(card, "ghost32.exe (32-bit):", 126, out _txtGhost32Path, out _lblGhost32Status, () => BrowseExe(_txtGhost32Path, "Chọn ghost32.exe"));
            BuildBinaryRow(card, "GhostExp.exe (Explorer):", 166, out _txtGhostExpPath, out _lblGhostExpStatus, () => BrowseExe(_txtGhostExpPath, "Chọn GhostExp.exe"));

            Button btnSaveSettings = Theme.CreateButton("Lưu & Áp dụng", Theme.AccentEmerald, 145, 32);
            btnSaveSettings.Location = new Point(14, 212);
            // Saves the trimmed boxes to config, then re-detects. RefreshEngineStatus rewrites
            // each box with the detected path when there is one, so a detected path replaces what
            // was typed. Example: typing C:\x\ghost64.exe while detection finds another file shows
            // the detected path after saving.
            btnSaveSettings.Click += (s, e) =>
            {
                _config.Ghost64Path = _txtGhost64Path.Text.Trim();
                _config.Ghost32Path = _txtGhost32Path.Text.Trim();
                _config.GhostExpPath = _txtGhostExpPath.Text.Trim();
                _config.Save();
                RefreshEngineStatus();
                AppendLog("Đã lưu cấu hình đường dẫn công cụ lõi.");
            };

            Button btnAutoDetect = Theme.CreateSecondaryButton("Tự động quét lại", 138, 32);
            btnAutoDetect.Location = new Point(170, 212);
            // Clears the three configured paths in memory only, without calling Save.
            // RefreshEngineStatus then fills the boxes from detection. The cleared values reach
            // disk only when a later Save runs, such as loading a file or closing the window.
            btnAutoDetect.Click += (s, e) =>
            {
                _config.Ghost64Path = "";
                _config.Ghost32Path = "";
                _config.GhostExpPath = "";
                RefreshEngineStatus();
                AppendLog("Đã quét lại thư mục tools\\ và hệ thống.");
            };

            Button btnOpenToolsDir = Theme.CreateSecondaryButton("Mở thư mục tools\\", 150, 32);
            btnOpenToolsDir.Location = new Point(318, 212);
            btnOpenToolsDir.Click += (s, e) =>
            {
                // Creates the tools folder on demand, so Explorer always gets an existing
                // directory.
                string dir = _engine.ToolsDirectory;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", dir);
            };

            Label lblSysInfo = Theme.CreateLabel("Thông tin môi trường hệ thống:", Theme.FontHeading, Theme.TextPrimary);
            lblSysInfo.Location = new Point(14, 264);

            _txtSysInfo = Theme.CreateTextBox(true);
            _txtSysInfo.Multiline = true;
            _txtSysInfo.Font = Theme.FontMono;
            _txtSysInfo.Location = new Point(14, 290);
            _txtSysInfo.Size = new Size(940, 120);
            _txtSysInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Computed once while building the panel, so the admin and WinPE lines show the state
            // at window creation.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Hệ điều hành    : " + Environment.OSVersion.VersionString);
            sb.AppendLine("Kiến trúc OS    : " + (Environment.Is64BitOperatingSystem ? "64-bit (x64)" : "32-bit (x86)"));
            sb.AppendLine("Quyền thực thi  : " + (AdminHelper.IsAdministrator() ? "Administrator" : "Standard User"));
            sb.AppendLine("Môi trường WinPE: " + (AdminHelper.IsWinPE() ? "Có (An toàn bung ổ C: trực tiếp)" : "Không (Windows thông thường)"));
            sb.AppendLine("Thư mục ứng dụng: " + AppDomain.CurrentDomain.BaseDirectory);
            sb.AppendLine("Thư mục tools\\  : " + _engine.ToolsDirectory);
            _txtSysInfo.Text = sb.ToString();

            card.Controls.Add(lblTitle);
            card.Controls.Add(lblDesc);
            card.Controls.Add(btnSaveSettings);
            card.Controls.Add(btnAutoDetect);
            card.Controls.Add(btnOpenToolsDir);
            card.Controls.Add(lblSysInfo);
            card.Controls.Add(_txtSysInfo);

            panel.Controls.Add(card);
            return panel;
        }

        /// <summary>
        /// Places label, path box, browse button and status label on one row at vertical offset y.
        /// The status reads "not checked" until RefreshEngineStatus calls SetBinaryStatusLabel.
        /// </summary>
        private void BuildBinaryRow(Panel parent, string labelText, int y, out TextBox tb, out Label statusLbl, Action browseAction)
        {
            Label lbl = Theme.CreateLabel(labelText, Theme.FontBold, Theme.TextPrimary);
            lbl.Location = new Point(14, y + 4);

            tb = Theme.CreateTextBox(false);
            tb.Location = new Point(185, y + 1);
            tb.Size = new Size(510, 25);
            tb.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Button btnBrowse = Theme.CreateSecondaryButton("Chọn...", 78, 26);
            btnBrowse.Location = new Point(705, y);
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Click += (s, e) => browseAction();

            statusLbl = Theme.CreateLabel("Chưa kiểm tra", Theme.FontSmall, Theme.TextMuted);
            statusLbl.Location = new Point(794, y + 5);
            statusLbl.AutoSize = false;
            statusLbl.Size = new Size(165, 20);
            statusLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            parent.Controls.Add(lbl);
            parent.Controls.Add(tb);
            parent.Controls.Add(btnBrowse);
            parent.Controls.Add(statusLbl);
        }

        #endregion

        #region Log Panel

        /// <summary>
        /// Header row with the title, progress text, progress bar and clear button above a
        /// read-only monospace log that fills the rest of the panel.
        /// </summary>
        private Panel BuildLogPanel()
        {
            Panel panel = new Panel();
            panel.Size = new Size(1044, 136);
            panel.Dock = DockStyle.Bottom;
            panel.BackColor = Theme.BgPanel;
            panel.Padding = new Padding(16, 6, 16, 10);

            Panel logHeader = new Panel();
            logHeader.Size = new Size(1012, 26);
            logHeader.Dock = DockStyle.Top;

            Label lblLog = Theme.CreateLabel("Nhật ký hoạt động", Theme.FontBold, Theme.TextSecondary);
            lblLog.Location = new Point(0, 4);

            _lblProgressStatus = Theme.CreateLabel("", Theme.FontSmall, Theme.AccentBlue);
            _lblProgressStatus.Location = new Point(140, 5);

            _progressBar = new ProgressBar();
            _progressBar.Size = new Size(180, 16);
            _progressBar.Location = new Point(730, 4);
            _progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Hidden until ComputeMd5Async or SetBusyState(true) shows it.
            _progressBar.Visible = false;

            Button btnClearLog = Theme.CreateSecondaryButton("Xóa log", 74, 22);
            btnClearLog.Font = Theme.FontSmall;
            btnClearLog.Location = new Point(925, 1);
            btnClearLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Clears only the visible text; the log is not written anywhere else.
            btnClearLog.Click += (s, e) => _txtLog.Clear();

            logHeader.Controls.Add(lblLog);
            logHeader.Controls.Add(_lblProgressStatus);
            logHeader.Controls.Add(_progressBar);
            logHeader.Controls.Add(btnClearLog);

            _txtLog = new TextBox();
            _txtLog.Dock = DockStyle.Fill;
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.BackColor = Theme.BgInput;
            _txtLog.ForeColor = Color.FromArgb(203, 213, 225);
            _txtLog.BorderStyle = BorderStyle.FixedSingle;
            _txtLog.Font = Theme.FontMono;

            Panel borderTop = new Panel();
            borderTop.Dock = DockStyle.Top;
            borderTop.Height = 1;
            borderTop.BackColor = Theme.BorderSubtle;

            panel.Controls.Add(_txtLog);
            panel.Controls.Add(logHeader);
            // The border is added last, so it gets docked to Top first and the line sits above the
            // header row.
            panel.Controls.Add(borderTop);

            return panel;
        }

        #endregion

        #region Interaction & Business Logic

        /// <summary>
        /// Index 0, 1 or 2 shows the matching panel. Any other value hides all three, while the
        /// nested conditional picks the settings button as active. Example: SwitchTab(5) shows no
        /// panel and puts the underline under the settings button.
        /// </summary>
        private void SwitchTab(int index)
        {
            _panelExtract.Visible = (index == 0);
            _panelRestore.Visible = (index == 1);
            _panelSettings.Visible = (index == 2);

            Button activeBtn = index == 0 ? _btnNavExtract : (index == 1 ? _btnNavRestore : _btnNavSettings);
            Button[] navs = new Button[] { _btnNavExtract, _btnNavRestore, _btnNavSettings };
            foreach (Button nb in navs)
            {
                nb.ForeColor = (nb == activeBtn) ? Theme.TextPrimary : Theme.TextSecondary;
            }

            _panelNavUnderline.Left = activeBtn.Left;
            _panelNavUnderline.Width = activeBtn.Width;
        }

        /// <summary>
        /// Opens in the folder of the current path when that file exists. Cancelling leaves
        /// everything as it was; choosing a file goes through LoadGhoFile.
        /// </summary>
        private void BrowseGhoFile()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Chọn tệp ảnh Norton / Symantec Ghost (.GHO)";
                ofd.Filter = "Ghost Image Files (*.gho;*.ghs)|*.gho;*.ghs|Tất cả tệp (*.*)|*.*";
                if (!string.IsNullOrEmpty(_txtGhoPath.Text) && File.Exists(_txtGhoPath.Text))
                {
                    ofd.InitialDirectory = Path.GetDirectoryName(_txtGhoPath.Text);
                }
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    LoadGhoFile(ofd.FileName);
                }
            }
        }

        /// <summary>
        /// Only fills the given box. Nothing reaches the config or the engine until "Save &amp;
        /// apply" is pressed.
        /// </summary>
        private void BrowseExe(TextBox targetBox, string title)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = title;
                ofd.Filter = "Executable Files (*.exe)|*.exe";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    targetBox.Text = ofd.FileName;
                }
            }
        }

        /// <summary>
        /// Ignores empty or missing paths. Setting the path text refreshes the previews through
        /// TextChanged. The path is saved to config at once, then the header is inspected and shown
        /// without a hash, which clears any MD5 shown for an earlier file.
        /// </summary>
        private void LoadGhoFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            _txtGhoPath.Text = path;
            _config.LastGhoPath = path;
            _config.Save();

            // _currentMeta must be assigned before rendering, because the MD5 completion later
            // re-renders this same field.
            _currentMeta = GhoMetadata.Inspect(path);
            RenderMetadata(_currentMeta, null);
            UpdateCommandPreviews();

            AppendLog(string.Format("Đã nạp tệp: {0} ({1})", _currentMeta.FileName, GhoMetadata.FormatBytes(_currentMeta.FileSizeBytes)));
        }

        /// <summary>
        /// Colors the summary label by one of three states: any error message wins (red), then a
        /// valid signature (green), otherwise an unknown signature (amber). The details rows are
        /// then filled in every state, with "-" for missing values.
        /// </summary>
        private void RenderMetadata(GhoMetadata meta, string md5Value)
        {
            _lvMetaDetails.Items.Clear();

            // A null meta only empties the list; the summary label keeps whatever it showed
            // before.
            if (meta == null) return;

            if (!string.IsNullOrEmpty(meta.ErrorMessage))
            {
                _lblMetaSummary.Text = "Cảnh báo: " + meta.ErrorMessage;
                _lblMetaSummary.ForeColor = Theme.AccentRed;
            }
            else if (meta.IsValidGhostSignature)
            {
                string createdStr = meta.CreatedLocal.HasValue ? meta.CreatedLocal.Value.ToString("dd/MM/yyyy HH:mm:ss") : "Không xác định";
                // Example: two span files totalling 8 GB make the suffix " + 2 .GHS ... (8 GB)" in
                // FormatBytes' format; with no spans the suffix marks a single file.
                string spanInfo = meta.SpanFiles.Count > 0
                    ? string.Format(" + {0} tệp .GHS (Tổng {1})", meta.SpanFiles.Count, GhoMetadata.FormatBytes(meta.TotalSpanSizeBytes))
                    : " (Tệp đơn)";

                _lblMetaSummary.Text = string.Format("Hợp lệ [{0}]  |  {1}  |  Tạo lúc: {2}  |  {3}{4}",
                    meta.MagicHex, meta.FormatVersionDescription, createdStr, GhoMetadata.FormatBytes(meta.FileSizeBytes), spanInfo);
                _lblMetaSummary.ForeColor = Theme.AccentEmerald;
            }
            else
            {
                _lblMetaSummary.Text = string.Format("Cảnh báo: Chữ ký [{0}] không phải chuẩn .GHO truyền thống (vẫn có thể thử mở bằng Ghost Explorer).", meta.MagicHex);
                _lblMetaSummary.ForeColor = Theme.AccentAmber;
            }

            AddMetaRow("Tên tệp", meta.FileName);
            AddMetaRow("Chữ ký nhị phân (Magic)", meta.MagicHex ?? "-");
            AddMetaRow("Trạng thái định dạng", meta.IsValidGhostSignature ? "Hợp lệ (Symantec/Norton Ghost)" : "Không khớp chuẩn FE EF 01");
            AddMetaRow("Phiên bản Ghost", meta.FormatVersionDescription ?? "-");
            AddMetaRow("Ngày tạo (Giờ máy)", meta.CreatedLocal.HasValue ? meta.CreatedLocal.Value.ToString("dd/MM/yyyy HH:mm:ss") : "-");
            AddMetaRow("Ngày tạo (UTC)", meta.CreatedUtc.HasValue ? meta.CreatedUtc.Value.ToString("yyyy-MM-dd HH:mm:ss UTC") : "-");
            AddMetaRow("Dung lượng tệp chính", string.Format("{0} ({1:N0} bytes)", GhoMetadata.FormatBytes(meta.FileSizeBytes), meta.FileSizeBytes));
            AddMetaRow("Số tệp phân mảnh (.GHS)", meta.SpanFiles.Count.ToString());

            if (meta.SpanFiles.Count > 0)
            {
                AddMetaRow("Tổng dung lượng cả bộ", GhoMetadata.FormatBytes(meta.TotalSpanSizeBytes));
                // Span rows are numbered from 1 (i + 1) and show only the file name, not the
                // folder.
                for (int i = 0; i < meta.SpanFiles.Count; i++)
                {
                    AddMetaRow("  Span #" + (i + 1), Path.GetFileName(meta.SpanFiles[i]));
                }
            }

            // A null or empty md5Value shows the prompt to press the MD5 button instead of a hash.
            AddMetaRow("Mã kiểm tra MD5", string.IsNullOrEmpty(md5Value) ? "(Nhấn 'Tính mã MD5' để kiểm tra)" : md5Value);
        }

        /// <summary>
        /// A null value becomes an empty second column, so rows keep two cells.
        /// </summary>
        private void AddMetaRow(string key, string value)
        {
            ListViewItem item = new ListViewItem(key);
            item.SubItems.Add(value ?? "");
            _lvMetaDetails.Items.Add(item);
        }

        /// <summary>
        /// The MD5 button's handler starts or cancels. A second click while hashing only raises the
        /// cancel flag and returns; the worker sees it through the cancel delegate. Otherwise it
        /// checks the path, prepares the progress UI and queues the hash on the thread pool, with
        /// all UI updates sent back through SafeInvoke.
        /// </summary>
        private void ComputeMd5Async()
        {
            if (_isHashing)
            {
                _cancelHash = true;
                return;
            }

            string path = _txtGhoPath.Text.Trim();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                MessageBox.Show("Vui lòng chọn tệp .GHO hợp lệ trước.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both flags are set on the UI thread before the worker is queued. A click that
            // arrives after this point is taken as a cancel, and a stale cancel from an earlier
            // run is cleared.
            _isHashing = true;
            _cancelHash = false;
            _btnMd5.Text = "Hủy MD5";
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = 0;
            _progressBar.Visible = true;
            _lblProgressStatus.Text = "Đang tính MD5...";
            AppendLog("Bắt đầu tính mã MD5 cho tệp: " + path);

            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string hash = null;
                string err = null;
                try
                {
                    // The progress callback runs on the worker thread, so each update is
                    // marshalled. The value is clamped because ProgressBar.Value throws outside
                    // its default 0–100 range: 101 becomes 100 and -3 becomes 0. The label still
                    // shows the raw number.
                    hash = GhoMetadata.ComputeMd5(path, delegate(int pct) {
                        SafeInvoke(delegate {
                            _progressBar.Value = Math.Max(0, Math.Min(100, pct));
                            _lblProgressStatus.Text = string.Format("Đang tính MD5... {0}%", pct);
                        });
                    }, delegate { return _cancelHash; });
                }
                catch (Exception ex)
                {
                    // Only the message is kept. An unhandled exception on a thread-pool thread
                    // would end the whole process, so it is reported in the log instead.
                    err = ex.Message;
                }

                // Runs on the UI thread and resets the button, bar and label before reporting. An
                // error message is checked first. A null hash with no error is reported as
                // cancelled. Only a real hash is logged, and it is written into the details list
                // only while that list still shows the hashed file, not an image loaded since.
                SafeInvoke(delegate {
                    _isHashing = false;
                    _btnMd5.Text = "Tính mã MD5";
                    _progressBar.Visible = false;
                    _lblProgressStatus.Text = "";

                    if (!string.IsNullOrEmpty(err))
                    {
                        AppendLog("[LỖI MD5] " + err);
                        return;
                    }
                    if (hash == null)
                    {
                        AppendLog("Đã hủy quá trình tính mã MD5.");
                        return;
                    }

                    AppendLog("MD5: " + hash);
                    if (_currentMeta != null && _currentMeta.FilePath == path)
                    {
                        RenderMetadata(_currentMeta, hash);
                    }
                });
            });
        }

        /// <summary>
        /// Re-detects the binaries, then shows each path box as the detected path, else the
        /// configured path, else empty. Status labels come from detection alone. The badge has
        /// three states: both tools found, one kind missing, or none. Example: ghost64 found but no
        /// GhostExp gives hasGhostCli true and hasGhostExp false, so the amber "missing
        /// GhostExp.exe" badge shows.
        /// </summary>
        private void RefreshEngineStatus()
        {
            _engine.RefreshDetectedBinaries();

            _txtGhost64Path.Text = _engine.DetectedGhost64 ?? _config.Ghost64Path ?? "";
            _txtGhost32Path.Text = _engine.DetectedGhost32 ?? _config.Ghost32Path ?? "";
            _txtGhostExpPath.Text = _engine.DetectedGhostExp ?? _config.GhostExpPath ?? "";

            SetBinaryStatusLabel(_lblGhost64Status, _engine.DetectedGhost64);
            SetBinaryStatusLabel(_lblGhost32Status, _engine.DetectedGhost32);
            SetBinaryStatusLabel(_lblGhostExpStatus, _engine.DetectedGhostExp);

            // Availability of the imaging CLI depends on whatever GetPreferredGhostCliBinary
            // returns, not on the 64-bit and 32-bit fields separately.
            bool hasGhostCli = !string.IsNullOrEmpty(_engine.GetPreferredGhostCliBinary());
            bool hasGhostExp = !string.IsNullOrEmpty(_engine.DetectedGhostExp);

            if (hasGhostCli && hasGhostExp)
            {
                _lblEngineBadge.Text = "Ghost Engine: Sẵn sàng (Đủ bộ)";
                _lblEngineBadge.BackColor = Color.FromArgb(20, 83, 45);
                _lblEngineBadge.ForeColor = Color.FromArgb(134, 239, 172);
            }
            else if (hasGhostCli || hasGhostExp)
            {
                _lblEngineBadge.Text = hasGhostCli ? "Thiếu GhostExp.exe" : "Thiếu ghost64/32.exe";
                _lblEngineBadge.BackColor = Color.FromArgb(120, 53, 15);
                _lblEngineBadge.ForeColor = Color.FromArgb(253, 230, 138);
            }
            else
            {
                _lblEngineBadge.Text = "Chưa cài công cụ Ghost (Nhấn cấu hình)";
                _lblEngineBadge.BackColor = Color.FromArgb(127, 29, 29);
                _lblEngineBadge.ForeColor = Color.FromArgb(252, 165, 165);
            }

            // The preview binary names come from detection, so the previews must be redrawn after
            // every re-detection.
            UpdateCommandPreviews();
        }

        /// <summary>
        /// Marks a tool ready only when a path was detected and the file still exists at this
        /// moment.
        /// </summary>
        private void SetBinaryStatusLabel(Label lbl, string detectedPath)
        {
            if (!string.IsNullOrEmpty(detectedPath) && File.Exists(detectedPath))
            {
                lbl.Text = "✔ Đã sẵn sàng";
                lbl.ForeColor = Theme.AccentEmerald;
            }
            else
            {
                lbl.Text = "✖ Chưa tìm thấy";
                lbl.ForeColor = Theme.AccentAmber;
            }
        }

        /// <summary>
        /// Replaces the whole disk list, rebuilds the view (which clears the selected target) and
        /// logs how many physical disks were found.
        /// </summary>
        private void RefreshDiskList()
        {
            _disks = DiskEnumerator.EnumerateDisks();
            PopulateDiskListView();
            AppendLog(string.Format("Đã quét thấy {0} ổ đĩa vật lý.", _disks.Count));
        }

        /// <summary>
        /// Clears columns as well as rows, because the two modes use different column sets.
        /// Partition mode lists every partition of every disk, with PartitionItem tags and system
        /// rows in amber. Disk mode lists one row per disk, with PhysicalDiskInfo tags, a red row
        /// when any partition on it is the system drive, and its drive letters in the note.
        /// </summary>
        private void PopulateDiskListView()
        {
            _lvDisks.Items.Clear();
            _lvDisks.Columns.Clear();

            if (_rbModePartition.Checked)
            {
                _lvDisks.Columns.Add("Mã Ghost", 75);
                _lvDisks.Columns.Add("Ký tự", 65);
                _lvDisks.Columns.Add("Nhãn phân vùng", 145);
                _lvDisks.Columns.Add("Ổ đĩa vật lý", 220);
                _lvDisks.Columns.Add("Định dạng", 80);
                _lvDisks.Columns.Add("Dung lượng", 95);
                _lvDisks.Columns.Add("Còn trống", 95);
                _lvDisks.Columns.Add("Ghi chú", 175);

                foreach (PhysicalDiskInfo disk in _disks)
                {
                    foreach (PartitionItem p in disk.Partitions)
                    {
                        ListViewItem item = new ListViewItem(p.GhostAddress);
                        // Partitions without a letter show a hidden marker instead of a blank
                        // cell.
                        item.SubItems.Add(string.IsNullOrEmpty(p.DriveLetter) ? "(Ẩn)" : p.DriveLetter);
                        item.SubItems.Add(string.IsNullOrEmpty(p.VolumeLabel) ? "-" : p.VolumeLabel);
                        // With no model name the row shows "Disk " plus the disk number.
                        item.SubItems.Add(string.IsNullOrEmpty(p.DiskModel) ? "Disk " + p.GhostDiskNumber : p.DiskModel.Trim());
                        item.SubItems.Add(string.IsNullOrEmpty(p.FileSystem) ? "RAW/System" : p.FileSystem);
                        item.SubItems.Add(GhoMetadata.FormatBytes(p.SizeBytes));
                        // A free size of zero or less shows "-" instead of a formatted size.
                        item.SubItems.Add(p.FreeBytes > 0 ? GhoMetadata.FormatBytes(p.FreeBytes) : "-");
                        
                        // The note ranks system drive first, then boot partition, then nothing.
                        // For a system drive the wording depends on IsWinPE, which is called again
                        // for each such row.
                        string note = p.IsSystemDrive ? (AdminHelper.IsWinPE() ? "Hệ thống (WinPE)" : "HỆ THỐNG (Nên bung qua WinPE)") : (p.IsBootPartition ? "Phân vùng Boot" : "");
                        item.SubItems.Add(note);
                        item.Tag = p;

                        if (p.IsSystemDrive) item.ForeColor = Theme.AccentAmber;
                        _lvDisks.Items.Add(item);
                    }
                }
            }
            else
            {
                _lvDisks.Columns.Add("Mã Ghost", 85);
                _lvDisks.Columns.Add("Tên ổ đĩa (Model)", 320);
                _lvDisks.Columns.Add("Giao tiếp", 95);
                _lvDisks.Columns.Add("Dung lượng", 110);
                _lvDisks.Columns.Add("Số phân vùng", 100);
                _lvDisks.Columns.Add("Ghi chú", 240);

                foreach (PhysicalDiskInfo disk in _disks)
                {
                    // Collects two facts per disk in one pass: whether any partition is the system
                    // drive, and which letters it carries. Example: a disk with system C: and data
                    // D: gets the system warning plus the letters joined as "C:, D:".
                    bool containsSystem = false;
                    List<string> drives = new List<string>();
                    foreach (PartitionItem p in disk.Partitions)
                    {
                        if (p.IsSystemDrive) containsSystem = true;
                        if (!string.IsNullOrEmpty(p.DriveLetter)) drives.Add(p.DriveLetter);
                    }

                    ListViewItem item = new ListViewItem("Disk " + disk.GhostDiskNumber);
                    item.SubItems.Add(string.IsNullOrEmpty(disk.Model) ? "Unknown Disk" : disk.Model.Trim());
                    item.SubItems.Add(string.IsNullOrEmpty(disk.InterfaceType) ? "-" : disk.InterfaceType);
                    item.SubItems.Add(GhoMetadata.FormatBytes(disk.SizeBytes));
                    item.SubItems.Add(disk.Partitions.Count.ToString());

                    string note = (containsSystem ? "CHỨA Ổ HỆ THỐNG! " : "") + (drives.Count > 0 ? "Ổ: " + string.Join(", ", drives.ToArray()) : "");
                    item.SubItems.Add(note);
                    item.Tag = disk;

                    if (containsSystem) item.ForeColor = Theme.AccentRed;
                    _lvDisks.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Snapshot of the extract tab: paths are trimmed, the password is kept as typed, and the
        /// partition number is cast from the decimal control value.
        /// </summary>
        private ExtractOptions CollectExtractOptions()
        {
            return new ExtractOptions
            {
                GhoFilePath = _txtGhoPath.Text.Trim(),
                SourcePartitionIndex = (int)_numExtractPart.Value,
                InternalPath = _txtInternalPath.Text.Trim(),
                DestinationDir = _txtExtractDest.Text.Trim(),
                IgnoreCorrupt = _chkExtractCorrupt.Checked,
                Password = _txtExtractPwd.Text
            };
        }

        /// <summary>
        /// Snapshot of the restore tab. The target comes from the selected row's Tag type. A
        /// PartitionItem sets both disk and partition numbers. A PhysicalDiskInfo sets only the
        /// disk number. With no selection both target fields keep their RestoreOptions defaults.
        /// </summary>
        private RestoreOptions CollectRestoreOptions()
        {
            RestoreOptions opt = new RestoreOptions();
            opt.GhoFilePath = _txtGhoPath.Text.Trim();
            opt.RestoreWholeDisk = _rbModeDisk.Checked;
            opt.SourcePartitionIndex = (int)_numRestoreSrcPart.Value;
            opt.AutoConfirmSure = _chkSure.Checked;
            opt.BatchMode = _chkBatch.Checked;
            opt.AutoReboot = _chkRb.Checked;
            opt.ExitOnComplete = _chkFx.Checked;
            opt.IgnoreCrc = _chkCrcIgnore.Checked;
            opt.DisableNtfsCheck = _chkNtil.Checked;
            opt.IgnoreIde = _chkNoIde.Checked;
            opt.Password = _txtRestorePwd.Text;
            opt.ExtraFlags = _txtRestoreExtra.Text.Trim();

            // Apply selected target
            if (_lvDisks.SelectedItems.Count > 0)
            {
                object tag = _lvDisks.SelectedItems[0].Tag;
                if (tag is PartitionItem)
                {
                    PartitionItem p = (PartitionItem)tag;
                    opt.TargetGhostDisk = p.GhostDiskNumber;
                    opt.TargetGhostPartition = p.GhostPartitionNumber;
                }
                else if (tag is PhysicalDiskInfo)
                {
                    PhysicalDiskInfo d = (PhysicalDiskInfo)tag;
                    opt.TargetGhostDisk = d.GhostDiskNumber;
                }
            }

            return opt;
        }

        private void UpdateCommandPreviews()
        {
            // The null checks cover change events that fire while BuildLayout is still creating
            // controls and the preview boxes do not exist yet.
            if (_txtExtractCmdPreview != null)
            {
                // The shown name is the detected file's name, or the literal GhostExp.exe when
                // none was found; the preview never launches anything.
                string binName = string.IsNullOrEmpty(_engine.DetectedGhostExp) ? "GhostExp.exe" : Path.GetFileName(_engine.DetectedGhostExp);
                ExtractOptions opt = CollectExtractOptions();
                string args = _engine.BuildGhostExpExtractArguments(opt);
                _txtExtractCmdPreview.Text = binName + " " + args;
            }

            if (_txtRestoreCmdPreview != null)
            {
                // With no detected CLI binary, the fallback name follows OS bitness: a 64-bit
                // Windows shows ghost64.exe and a 32-bit one ghost32.exe.
                string binName = string.IsNullOrEmpty(_engine.GetPreferredGhostCliBinary()) ? (Environment.Is64BitOperatingSystem ? "ghost64.exe" : "ghost32.exe") : Path.GetFileName(_engine.GetPreferredGhostCliBinary());
                RestoreOptions opt = CollectRestoreOptions();
                string args = _engine.BuildRestoreArguments(opt);
                _txtRestoreCmdPreview.Text = binName + " " + args;
            }
        }

        /// <summary>
        /// Checks only that the path in the box exists. A typed path that was never inspected still
        /// passes, because _currentMeta is not consulted.
        /// </summary>
        private bool ValidateGhoSelected()
        {
            string gho = _txtGhoPath.Text.Trim();
            if (string.IsNullOrEmpty(gho) || !File.Exists(gho))
            {
                MessageBox.Show("Vui lòng chọn một tệp ảnh .GHO hợp lệ trước.", "Thiếu tệp .GHO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs an existing image and an existing GhostExp binary. The arguments come only from
        /// the path, the extract password and the corrupt flag, so the destination, partition and
        /// internal path are not used. The GUI launch does not enter the busy state, and launch
        /// failures are both logged and shown.
        /// </summary>
        private void RunOpenGhostExplorer()
        {
            if (!ValidateGhoSelected()) return;

            if (string.IsNullOrEmpty(_engine.DetectedGhostExp) || !File.Exists(_engine.DetectedGhostExp))
            {
                PromptMissingBinary("GhostExp.exe", "xem và giải nén file bên trong .GHO");
                return;
            }

            string password = _txtExtractPwd.Text;
            bool ignoreCorrupt = _chkExtractCorrupt.Checked;
            string args = _engine.BuildGhostExpOpenArguments(_txtGhoPath.Text.Trim(), password, ignoreCorrupt);

            try
            {
                _engine.LaunchInteractiveGui(_engine.DetectedGhostExp, args, (line) => AppendLog(line));
            }
            catch (Exception ex)
            {
                AppendLog("[LỖI] Không thể mở GhostExp.exe: " + ex.Message);
                MessageBox.Show("Không thể khởi chạy GhostExp.exe:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The checks run in order: image, GhostExp binary, a non-empty destination, then creating
        /// that destination, where a failure stops the run. It then enters the busy state and runs
        /// the tool. Every output line and the exit callback are marshalled to the UI thread. The
        /// busy state is cleared whatever the exit code.
        /// </summary>
        private void RunGhostExpExtractCli()
        {
            if (!ValidateGhoSelected()) return;

            if (string.IsNullOrEmpty(_engine.DetectedGhostExp) || !File.Exists(_engine.DetectedGhostExp))
            {
                PromptMissingBinary("GhostExp.exe", "giải nén tự động file từ .GHO");
                return;
            }

            ExtractOptions opt = CollectExtractOptions();
            if (string.IsNullOrEmpty(opt.DestinationDir))
            {
                MessageBox.Show("Vui lòng chọn thư mục đích để giải nén.", "Thiếu thư mục đích", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                if (!Directory.Exists(opt.DestinationDir))
                {
                    Directory.CreateDirectory(opt.DestinationDir);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể tạo thư mục đích:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string args = _engine.BuildGhostExpExtractArguments(opt);
            SetBusyState(true, "Đang giải nén file từ .GHO...");
            _engine.RunProcessAsync(_engine.DetectedGhostExp, args, true, (line) => SafeInvoke(() => AppendLog(line)), (code) => SafeInvoke(delegate {
                SetBusyState(false, "");
                AppendLog("Quá trình giải nén kết thúc với mã thoát: " + code);
                // Exit code 0 is treated as success and offers to open the folder; any other code
                // shows a warning that points to the log and the GUI explorer.
                if (code == 0)
                {
                    DialogResult openFolder = MessageBox.Show("Giải nén hoàn tất!\nBạn có muốn mở thư mục đích ngay bây giờ không?", "Thành công", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // Checks the folder again before opening, since it may have been removed while
                    // the job ran.
                    if (openFolder == DialogResult.Yes && Directory.Exists(opt.DestinationDir))
                    {
                        Process.Start("explorer.exe", opt.DestinationDir);
                    }
                }
                else
                {
                    MessageBox.Show(string.Format("GhostExp kết thúc với mã lỗi {0}. Hãy kiểm tra nhật ký hoặc thử mở bằng giao diện Ghost Explorer GUI.", code), "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// Needs an existing image and CLI binary. It uses the restore tab's password, not the
        /// extract tab's, and reports exit code 0 as an intact image and anything else as a
        /// possible damaged or incomplete span set.
        /// </summary>
        private void RunCheckImageIntegrity()
        {
            if (!ValidateGhoSelected()) return;

            string ghostBin = _engine.GetPreferredGhostCliBinary();
            if (string.IsNullOrEmpty(ghostBin) || !File.Exists(ghostBin))
            {
                PromptMissingBinary("ghost64.exe / ghost32.exe", "kiểm tra tính toàn vẹn ảnh .GHO");
                return;
            }

            string args = _engine.BuildCheckImageArguments(_txtGhoPath.Text.Trim(), _txtRestorePwd.Text);
            SetBusyState(true, "Đang kiểm tra tính toàn vẹn tệp .GHO...");
            _engine.RunProcessAsync(ghostBin, args, true, (line) => SafeInvoke(() => AppendLog(line)), (code) => SafeInvoke(delegate {
                SetBusyState(false, "");
                AppendLog("Kiểm tra toàn vẹn ảnh (-chkimg) kết thúc với mã thoát: " + code);
                if (code == 0)
                {
                    MessageBox.Show("Tệp ảnh .GHO toàn vẹn, không phát hiện lỗi dữ liệu!", "Kiểm tra thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Kiểm tra ảnh báo mã lỗi: " + code + ". Tệp .GHO có thể bị hỏng hoặc thiếu tệp .GHS.", "Phát hiện lỗi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// A chain of guards runs in order, and each one can stop the run: the image, a selected
        /// target, the CLI binary, admin rights, a target that holds the image's own drive, and a
        /// system target outside WinPE. A final confirmation that defaults to No comes last. Only
        /// then does the process start, with the same argument string the dialog showed.
        /// </summary>
        private void RunRestoreOperation()
        {
            if (!ValidateGhoSelected()) return;
            if (_lvDisks.SelectedItems.Count == 0)
            {
                MessageBox.Show("Vui lòng chọn phân vùng hoặc ổ cứng đích trong danh sách.", "Chưa chọn đích", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string ghostBin = _engine.GetPreferredGhostCliBinary();
            if (string.IsNullOrEmpty(ghostBin) || !File.Exists(ghostBin))
            {
                PromptMissingBinary("ghost64.exe / ghost32.exe", "bung ảnh .GHO lên ổ cứng/phân vùng");
                return;
            }

            // Without admin rights the restore never runs in this process. Yes tries an elevated
            // relaunch with the quoted image path and exits on success; both answers then return.
            if (!AdminHelper.IsAdministrator())
            {
                DialogResult resAdmin = MessageBox.Show("Bung ảnh .GHO trực tiếp lên ổ cứng yêu cầu quyền Administrator.\nBạn có muốn khởi chạy lại phần mềm với quyền Administrator ngay bây giờ không?", "Yêu cầu quyền Administrator", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resAdmin == DialogResult.Yes)
                {
                    if (AdminHelper.RestartAsAdministrator("\"" + _txtGhoPath.Text.Trim() + "\""))
                    {
                        Application.Exit();
                    }
                }
                return;
            }

            RestoreOptions opt = CollectRestoreOptions();

            // Safety Check: Source GHO drive vs target drive
            string ghoDrive = Path.GetPathRoot(opt.GhoFilePath);
            if (!string.IsNullOrEmpty(ghoDrive)) ghoDrive = ghoDrive.TrimEnd('\\').ToUpperInvariant();

            object tag = _lvDisks.SelectedItems[0].Tag;
            string targetDisplayName = "";
            bool targetIsSystem = false;
            bool conflictWithGhoDrive = false;

            // A partition target conflicts only when its own letter equals the image drive. A disk
            // target conflicts when any of its partitions does, and it counts as a system target
            // when any of its partitions is the system drive.
            if (tag is PartitionItem)
            {
                PartitionItem p = (PartitionItem)tag;
                targetDisplayName = p.DisplayLabel;
                targetIsSystem = p.IsSystemDrive;
                if (!string.IsNullOrEmpty(p.DriveLetter) && p.DriveLetter.Equals(ghoDrive, StringComparison.OrdinalIgnoreCase))
                {
                    conflictWithGhoDrive = true;
                }
            }
            else if (tag is PhysicalDiskInfo)
            {
                PhysicalDiskInfo d = (PhysicalDiskInfo)tag;
                targetDisplayName = d.DisplayName;
                foreach (PartitionItem p in d.Partitions)
                {
                    if (p.IsSystemDrive) targetIsSystem = true;
                    if (!string.IsNullOrEmpty(p.DriveLetter) && p.DriveLetter.Equals(ghoDrive, StringComparison.OrdinalIgnoreCase))
                    {
                        conflictWithGhoDrive = true;
                    }
                }
            }

            // This is a hard stop with no override; the image must be moved to another drive
            // first.
            if (conflictWithGhoDrive)
            {
                MessageBox.Show("CHẶN AN TOÀN: Phân vùng/ổ đĩa đích đang chứa chính tệp .GHO nguồn (" + ghoDrive + ")!\n\nKhông thể bung ảnh đè lên nơi đang đọc file .GHO. Hãy sao chép file .GHO sang ổ khác trước.",
                    "Cảnh báo an toàn dữ liệu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // WinPE system drive warning
            if (targetIsSystem && !AdminHelper.IsWinPE())
            {
                DialogResult resWinPe = MessageBox.Show("CẢNH BÁO QUAN TRỌNG:\n\nBạn đang chọn bung Ghost vào ổ đĩa/phân vùng đang chạy Windows hiện tại!\nTrong Windows thông thường, Symantec Ghost KHÔNG thể ghi đè ổ C: đang hoạt động.\n\nKhuyến nghị: Hãy dùng nút 'Xuất kịch bản WinPE (.bat)' rồi khởi động vào USB WinPE để bung an toàn.\n\nNhấn YES để xuất kịch bản WinPE (.bat), hoặc NO để hủy thao tác.",
                    "Không thể ghi đè trực tiếp Windows đang chạy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (resWinPe == DialogResult.Yes)
                {
                    ExportWinPeBatch();
                }
                return;
            }

            // Built once and used both in the confirmation text and as the actual process
            // arguments, so the command the user approves is the command that runs.
            string argsPreview = _engine.BuildRestoreArguments(opt);
            string restoreMessage = string.Format(
                "XÁC NHẬN BUNG ẢNH GHOST (TOÀN BỘ DỮ LIỆU ĐÍCH SẼ BỊ XÓA!)\n\n" +
                "• Nguồn .GHO : {0}\n" +
                "• Chế độ     : {1}\n" +
                "• Đích       : {2}\n\n" +
                "• Lệnh thực thi:\n\"{3}\" {4}\n\n" +
                "Bạn có CHẮC CHẮN muốn tiếp tục không?",
                opt.GhoFilePath,
                opt.RestoreWholeDisk ? "Bung toàn bộ Ổ cứng (Disk from Image)" : "Bung vào Phân vùng (Partition from Image)",
                targetDisplayName,
                Path.GetFileName(ghostBin),
                argsPreview);

            // Button2 (No) is the default, so pressing Enter cancels the overwrite.
            DialogResult confirm = MessageBox.Show(restoreMessage, "Cảnh báo ghi đè dữ liệu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                AppendLog("Người dùng đã hủy thao tác bung Ghost.");
                return;
            }

            // The action buttons stay disabled until the exit callback clears the busy state. Exit
            // code 0 shows success and any other code a warning that points to the log.
            SetBusyState(true, "Đang chạy tiến trình bung Ghost...");
            _engine.RunProcessAsync(ghostBin, argsPreview, true, (line) => SafeInvoke(() => AppendLog(line)), (code) => SafeInvoke(delegate {
                SetBusyState(false, "");
                AppendLog("Tiến trình bung Ghost kết thúc với mã thoát: " + code);
                if (code == 0)
                {
                    MessageBox.Show("Bung ảnh Ghost hoàn tất thành công!", "Thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Ghost kết thúc với mã thoát: " + code + ". Vui lòng kiểm tra nhật ký.", "Hoàn tất có cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// Needs only an existing image. No admin rights or target selection are checked, and the
        /// script is built from whatever the current option snapshot holds. Cancelling the save
        /// dialog writes nothing.
        /// </summary>
        private void ExportWinPeBatch()
        {
            if (!ValidateGhoSelected()) return;

            RestoreOptions opt = CollectRestoreOptions();
            string script = _engine.GenerateWinPeBatchScript(opt);

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "Lưu kịch bản bung Ghost cho WinPE";
                sfd.Filter = "Windows Batch Script (*.bat)|*.bat";
                sfd.FileName = "BungGhost_WinPE.bat";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // UTF8Encoding(false) writes no byte-order mark. cmd.exe would otherwise read
                    // the BOM bytes as part of the script's first command.
                    System.IO.File.WriteAllText(sfd.FileName, script, new System.Text.UTF8Encoding(false));
                    AppendLog("Đã xuất kịch bản WinPE tại: " + sfd.FileName);
                    MessageBox.Show("Đã tạo kịch bản WinPE thành công:\n" + sfd.FileName + "\n\nHướng dẫn: Khởi động máy vào USB WinPE, đặt file .bat này cùng thư mục tools\\ chứa ghost64.exe rồi chạy.", "Xuất kịch bản thành công", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Names the missing tool and the tools folder path; answering Yes switches to the settings
        /// tab (index 2).
        /// </summary>
        private void PromptMissingBinary(string binaryName, string actionDesc)
        {
            DialogResult dr = MessageBox.Show(
                string.Format("Chưa tìm thấy công cụ lõi {0} để {1}.\n\nHãy chép bộ công cụ Symantec Ghost chính chủ (ghost64.exe, ghost32.exe, GhostExp.exe) vào thư mục:\n{2}\n\nBạn có muốn chuyển sang tab 'Công cụ lõi & Hệ thống' để thiết lập ngay bây giờ không?",
                binaryName, actionDesc, _engine.ToolsDirectory),
                "Thiếu công cụ lõi Ghost",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (dr == DialogResult.Yes)
            {
                SwitchTab(2);
            }
        }

        /// <summary>
        /// Shared by both Stop buttons. It acts only when the engine reports a running process. The
        /// busy state is cleared later by that process's exit callback, not here.
        /// </summary>
        private void CancelRunningJob()
        {
            if (_engine.IsProcessRunning)
            {
                _engine.CancelActiveProcess();
                AppendLog("Đã gửi tín hiệu dừng tiến trình Ghost.");
            }
        }

        /// <summary>
        /// Flips the run buttons against the Stop buttons. The explorer, export and MD5 buttons are
        /// left alone. The progress bar is shown only while busy and switched to Marquee;
        /// ComputeMd5Async sets it back to Continuous for its own run.
        /// </summary>
        private void SetBusyState(bool busy, string statusText)
        {
            _btnRunExtractCli.Enabled = !busy;
            _btnStartRestore.Enabled = !busy;
            _btnCheckImg.Enabled = !busy;
            _btnStopExtract.Enabled = busy;
            _btnStopRestore.Enabled = busy;

            _progressBar.Visible = busy;
            if (busy)
            {
                _progressBar.Style = ProgressBarStyle.Marquee;
            }
            _lblProgressStatus.Text = statusText ?? "";
        }

        /// <summary>
        /// Does nothing until the log box exists. It must run on the UI thread, so callers on
        /// worker threads go through SafeInvoke. Example line: "[14:05:09] message" followed by a
        /// newline.
        /// </summary>
        private void AppendLog(string message)
        {
            if (_txtLog == null) return;
            string time = DateTime.Now.ToString("HH:mm:ss");
            string line = string.Format("[{0}] {1}{2}", time, message, Environment.NewLine);
            _txtLog.AppendText(line);
        }

        /// <summary>
        /// Callbacks from worker threads are queued with BeginInvoke, so the worker never waits on
        /// the UI. Calls already on the UI thread run at once. A disposed form skips the action. An
        /// exception from BeginInvoke, such as the handle being destroyed during close, is
        /// swallowed, and that callback is dropped.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch { }
            }
            else
            {
                action();
            }
        }
        #endregion
    }
}
