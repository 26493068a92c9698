/*
 * Builds the main window of a VPN client. The constructor creates every control first, then loads
 * saved settings and startup options, snapshots the loaded configuration, sets up autosave and the
 * tray, and starts the client when the form is first shown. BuildUI lays out a terminal-styled
 * shell: a tab control for the pages, a bottom strip with the connect button and footer, and a
 * themed pass over the finished control tree. The settings page holds advanced transport and
 * pacing controls, and UpdatePacingControls switches them on or off from the mode and transport
 * choices. Two static helpers move an endpoint from the legacy host to the current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelsaNo
{
    internal sealed partial class ClientWindow : Form
    {
        /// <summary>
        /// Connection text boxes. BuildSettings creates endpoint and token on the main settings
        /// layout, and creates listen, bootstrap and ca inside the collapsible advanced panel.
        /// </summary>
        private TextBox endpoint;
        private TextBox token;
        private TextBox bootstrap;
        private TextBox listen;
        private TextBox ca;
        /// <summary>
        /// Initial text of the endpoint box when BuildSettings creates it, before any saved value
        /// is loaded.
        /// </summary>
        private const string DefaultEndpoint = "https://vpn-service.example/api/stream";
        private static string MigrateSavedEndpoint(string value)
        {
            return System.Text.RegularExpressions.Regex.Replace(value,
                @"\A(https://)legacy-host\.example(?=(?::[0-9]+)?(?:/|\z))",
                "${1}vpn-service.example",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
        private static string DistributionEndpoint(string value)
        {
            Uri parsed;
            if (Uri.TryCreate(value, UriKind.Absolute, out parsed) &&
                parsed.Scheme == "https" && parsed.IsDefaultPort && parsed.UserInfo == "" &&
                parsed.Host.Equals("legacy-host.example", StringComparison.OrdinalIgnoreCase))
                return new UriBuilder(parsed) { Host = "vpn-service.example" }.Uri.AbsoluteUri;
            return value;
        }
        private TextBox bypassApps;
        private TextBox tunDNS;
        private SiteRulesTextBox bypassSites;
        private ComboBox mode;
        private ComboBox transportMode;
        private ComboBox transportConnections;
        private ComboBox tcpRecovery;
        private ComboBox pacingMode;
        private NumericUpDown downloadBudgetMbps;
        private NumericUpDown pacingMbps;
        private CheckBox allowLAN;
        private CheckBox refreshColdTransports;
        private Label footer;
        private Label directStats;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Fixed in the constructor. When it is true, settings go to a separate folder and the
        /// title gets a preview suffix.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// The default per-user folder under local application data. It is readonly but still
        /// assignable in the constructor, which redirects it in preview mode.
        /// </summary>
        private readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaNo");
        /// <summary>
        /// Theme colours are copied once per window so the builders below can use short names.
        /// </summary>
        private readonly Color ink = TerminalTheme.Ink;
        private readonly Color muted = TerminalTheme.Muted;
        private readonly Color accent = TerminalTheme.Accent;
        private Label badge;
        private Label detail;
        private Label upload;
        private Label download;
        private Label uploadRate;
        private Label downloadRate;
        private Label sessions;
        private Label duration;
        private Label diagnostic;
        private Button connect;
        private Button disconnect;
        private Button check;
        private TabPage speedPage;
        private FieldSpeedChart speedChart;
        private Button speedDirect;
        private Button speedTunnel;
        private Button speedStop;
        private Label speedStatus;
        private Label speedSummary;
        private ListView speedResults;
        private int speedID;
        private string lastSpeedResults = "";
        private string lastSpeedError = "";
        private ListView history;
        private TabControl tabs;
        private Process engine;
        private StreamWriter engineInput;
        private int nextID;
        private int checkID;
        private bool closing;
        private string snapshotJSON = "{}";
        private string lastHistory = "";
        /// <summary>
        /// A dedicated lock object, kept separate from the window itself so that outside code
        /// locking on the form cannot contend with it.
        /// </summary>
        private readonly object pipeLock = new object();
        private FlowLayoutPanel terminalNav;
        private Label terminalBrand;
        private Label terminalConnectionTitle;
        private Label terminalSession;
        private Label terminalEndpoint;
        private Label terminalLog;
        /// <summary>
        /// Maps each tab page to its navigation button. The tab strip is visually hidden, so these
        /// buttons take the place of tab headers.
        /// </summary>
        private readonly Dictionary<TabPage, Button> terminalPages = new Dictionary<TabPage, Button>();
        private TabPage usersPage;
        private ListView userList;
        private Label identityStatus;
        private Label updateStatus;
        private TextBox releaseNotes;
        private Button createUser;
        private Button showUserProfile;
        private Button restoreUserProfile;
        private Button deleteUser;
        private Button setUserState;
        private Button downloadUpdate;
        private Button installUpdate;
        private Button updateCheck;
        private string installerPath = "";
        private string preferredUserID = "";
        private bool accountAdmin;
        private bool updateBusy;
        private bool accountBusy;
        private Label userProfileInfo;
        private System.Windows.Forms.Timer releaseTimer;
        /// <summary>
        /// Callbacks keyed by an integer ID. Each callback receives a dictionary of values and a
        /// string.
        /// </summary>
        private readonly Dictionary<int, Action<Dictionary<string, object>, string>> jobCallbacks = new Dictionary<int, Action<Dictionary<string, object>, string>>();
        internal bool AutoConnectAfterUpdate;

        /// <summary>
        /// Per-control text keyed by the control, together with the buttons that save it. Both live
        /// for as long as the window.
        /// </summary>
        private readonly Dictionary<Control, string> savedFields = new Dictionary<Control, string>();
        private readonly List<Button> saveButtons = new List<Button>();
        private string inlineError = "";
        private bool settingsLocked;
        /// <summary>
        /// The configuration snapshot taken in the constructor right after loading, used as the
        /// baseline for later edits.
        /// </summary>
        private Dictionary<string, object> savedConfig;
        private System.Windows.Forms.Timer appsSaveTimer;
        private Label appsSaveHint;

        private Button overviewSpeed;
        private Label overviewResult;
        private Panel overviewUpdatePanel;
        private Label overviewUpdateLabel;
        private Button overviewUpdateButton;
        private bool updateAvailable;
        private string offeredVersion = "";

        private TabPage labPage;
        private CheckBox observeLab;
        private Button captureLab;
        private Button compareCapacity;
        private Button compareConnections;
        private bool comparingCapacity;
        private Label labStatus;
        private Label labFailureCounts;
        private ListBox labHistory;
        private TextBox labSummary;
        private string labDir = "";
        private string labSession = "";
        private string previousState = "";
        private bool restoreLabTransport;
        private bool pendingLabAutoConnect;
        private bool labBusy;
        private bool loadingLabPreferences;
        private int labIdentity;
        /// <summary>
        /// Sample queues for the lab and socket telemetry. Both are readonly, so they are never
        /// replaced, only filled and drained.
        /// </summary>
        private readonly Queue<Dictionary<string, object>> labSamples = new Queue<Dictionary<string, object>>();
        /// <summary>
        /// Starts running when the window instance is created, not when the lab page is opened.
        /// </summary>
        private readonly Stopwatch labClock = Stopwatch.StartNew();
        private long sampleDue;
        private long nextAutomatic;
        private long nextLocalIncident;
        private long nextSocketPoll;
        private double previousFailed;
        private double previousCapacity;
        private double previousDrops;
        private double previousSiteFailures;
        private long nextNetworkCapture;
        private bool pendingDrops;
        private bool pendingSiteFailure;
        private Dictionary<string, object> previousFlowFailures;
        private int telemetryGeneration;
        private bool pollingSockets;
        private string reportedWait = "";
        private readonly Queue<Dictionary<string, object>> socketSamples = new Queue<Dictionary<string, object>>();

        private System.Windows.Forms.Timer networkSaveTimer;
        private Label networkSaveHint;
        private string checkedSiteDraft;
        private string siteProblems = "";
        /// <summary>
        /// The value in place before any saved DNS setting is read.
        /// </summary>
        private string lastValidTunDNS = "1.1.1.1";
        private bool networkSaveFailed;
        private bool siteCheckFailed;
        private bool siteCheckPending;
        private Label exclusionsReconnectHint;
        private Button exclusionsReconnect;
        private string appliedExclusions;
        /// <summary>
        /// The connection state begins as "disconnected" until the client reports otherwise.
        /// </summary>
        private string currentConnectionState = "disconnected";
        private bool connectionTesting;
        private Dictionary<string, object> reconnectConfig;
        /// <summary>
        /// Maps an integer request ID to a string for requests that are still in flight.
        /// </summary>
        private readonly Dictionary<int, string> connectionRequests = new Dictionary<int, string>();
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayStatus;
        private ToolStripMenuItem trayConnect;
        private ToolStripMenuItem trayDisconnect;
        private Icon trayGreen;
        private Icon trayRed;
        private Icon applicationIcon;
        private System.Windows.Forms.Timer trayClickTimer;
        /// <summary>
        /// DateTime.MinValue places this cutoff before any real time, so single clicks on the tray
        /// icon are not ignored at first.
        /// </summary>
        private DateTime ignoreTraySinglesUntil = DateTime.MinValue;
        private FormWindowState lastVisibleState;
        private bool exitRequested;
        private int disconnectRequest;
        internal bool StartInTray;
        internal bool AfterUpdate;
        private bool initialVisibility = true;
        private bool applicationStarted;
        private bool automaticStartupConnection;
        private bool loadedAutostart;
        private CheckBox startWithWindows;
        private CheckBox autoConnectOnLaunch;

        /// <summary>
        /// Win32 DestroyIcon frees a native icon handle. An Icon wrapped around a raw handle with
        /// Icon.FromHandle does not free that handle when it is disposed.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Passing a null settings directory means preview mode falls back to a "preview" subfolder
        /// of the normal data folder.
        /// </summary>
        public ClientWindow(bool previewMode) : this(previewMode, null) { }

        /// <summary>
        /// The order of steps matters here. BuildUI must run first so the fields that the loaders
        /// fill exist. The savedConfig snapshot is taken only after LoadSettings and
        /// InitStartupSettings, so it reflects the persisted values rather than the control
        /// defaults. The editing feedback, autosave and tray setup come after the snapshot.
        /// </summary>
        internal ClientWindow(bool previewMode, string settingsDirectory)
        {
            preview = previewMode;
            // If settingsDirectory is null, ?? falls back, for example to
            // "…\LocalApplicationData\BelsaNo\preview". Outside preview mode the argument is
            // ignored.
            if (preview) dataDir = settingsDirectory ?? Path.Combine(dataDir, "preview");
            Text = "NOx > · " + Program.ApplicationVersion;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 760);
            MinimumSize = new Size(1000, 680);
            Font = new Font("Consolas", 10F);
            BackColor = TerminalTheme.Background;
            ForeColor = ink;
            // Dpi scaling resizes the pixel sizes hard-coded below, such as the 176-pixel column
            // and the 75-pixel row, on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUI();
            LoadSettings();
            InitStartupSettings();
            // Snapshots the loaded values before any autosave or feedback handlers are installed.
            savedConfig = SettingsValues();
            InitEditingFeedback();
            InitAppAutosave();
            InitNetworkAutosave();
            InitTray();
            // Index 0 is the overview page, because BuildUI adds it to tabs first.
            tabs.SelectedIndex = 0;
            // Replaces the title set earlier so preview windows are easy to tell apart.
            if (preview) Text = "NOx > · " + Program.ApplicationVersion + " · просмотр интерфейса";
            // Shown is raised only the first time the form is displayed, so starting the client
            // here runs after the window is visible rather than during construction.
            Shown += delegate { StartClientOnce(); };
            FormClosing += OnClosing;
        }


        /// <summary>
        /// The root is a 2×2 grid: a fixed 176-pixel left column and a fill column, over a fill row
        /// and a fixed 75-pixel bottom row. The page area goes into cell (1,0) and the action strip
        /// into (1,1). The root is then passed to BuildTerminalShell. Theming runs only after every
        /// control is in place, and the colours that must differ are set after it.
        /// </summary>
        private void BuildUI()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding();
            root.ColumnCount = 2;
            root.RowCount = 2;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 75F));

            // The fixed 1×1 item size shrinks the built-in tab headers until the strip is
            // effectively invisible.
            tabs = new TerminalTabs();
            tabs.Dock = DockStyle.Fill;
            tabs.Margin = new Padding();
            tabs.Padding = new Point(0, 0);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(1, 1);
            TabPage overview = Page("Обзор");
            TabPage settings = Page("Подключение");
            TabPage history = Page("История");
            // BuildLab takes no parameter and works through this field, so the field must be set
            // before BuildLab is called.
            TabPage lab = Page("NOx Lab");
            this.labPage = lab;
            TabPage sites = Page("Исключения");
            this.speedPage = Page("Скорость");
            BuildOverview(overview);
            BuildSettings(settings);
            BuildHistory(history);
            BuildLab();
            BuildExceptions(sites);
            BuildSpeed(speedPage);
            // The pages are added in a different order from the one they were built in: exceptions
            // come before history. The tab indexes follow this add order.
            tabs.TabPages.Add(overview);
            tabs.TabPages.Add(settings);
            tabs.TabPages.Add(sites);
            tabs.TabPages.Add(history);
            tabs.TabPages.Add(speedPage);

            FieldBezel log = new FieldBezel(true);
            log.Dock = DockStyle.Fill;
            log.Margin = new Padding(8, 9, 10, 4);
            // The screen control wraps the tab control, and the bezel frames the screen.
            FieldScreen logScreen = new FieldScreen(tabs);
            logScreen.Dock = DockStyle.Fill;
            log.Controls.Add(logScreen);
            root.Controls.Add(log, 1, 0);
            BuildAccountAndUpdateUI();

            FieldBezel control = new FieldBezel(false);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(8, 3, 10, 8);
            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 2;
            actions.RowCount = 1;
            actions.Margin = new Padding();
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The button starts disabled. Its click only calls ToggleConnection.
            connect = new TerminalPowerButton();
            connect.Text = "Подключиться";
            connect.AccessibleName = "Подключить VPN";
            connect.Dock = DockStyle.Fill;
            connect.Margin = new Padding(0, 0, 8, 0);
            connect.Font = new Font("Consolas", 12, FontStyle.Bold);
            connect.Cursor = Cursors.Hand;
            connect.Enabled = false;
            connect.Click += delegate { ToggleConnection(); };
            actions.Controls.Add(connect, 0, 0);
            footer = new Label();
            footer.Dock = DockStyle.Fill;
            footer.TextAlign = ContentAlignment.MiddleLeft;
            footer.ForeColor = muted;
            footer.AutoEllipsis = true;
            Panel footerArea = new Panel();
            footerArea.Dock = DockStyle.Fill;
            footerArea.Margin = new Padding();
            FieldSpeaker speaker = new FieldSpeaker();
            speaker.Dock = DockStyle.Fill;
            footerArea.Controls.Add(footer);
            // The speaker is added after the footer and then brought to the front, so it covers
            // the label in the same area.
            footerArea.Controls.Add(speaker);
            speaker.BringToFront();
            // The speaker shows only while the footer is empty. Setting any footer text, such as
            // an inline error through UpdateMode, hides it and reveals the label underneath.
            footer.TextChanged += delegate { speaker.Visible = footer.Text.Length == 0; };
            actions.Controls.Add(footerArea, 1, 0);
            control.Controls.Add(actions);
            root.Controls.Add(control, 1, 1);
            BuildTerminalShell(root);
            // The first real UpdateMode call happens here. Earlier calls return at its null check,
            // because the footer did not exist yet.
            UpdateMode();
            Controls.Add(root);
            TerminalTheme.Apply(this);
            // usersPage and labPage are not among the pages added to tabs in this method, so
            // applying the theme to the form would not reach them. They are themed one by one.
            TerminalTheme.Apply(usersPage);
            TerminalTheme.Apply(labPage);
            // These assignments come after TerminalTheme.Apply so they take priority over anything
            // Apply sets on the same controls.
            footerArea.BackColor = Color.Transparent;
            terminalNav.Parent.BackColor = TerminalTheme.Case;
            HighlightTerminalNavigation();
            terminalConnectionTitle.ForeColor = accent;
            uploadRate.ForeColor = downloadRate.ForeColor = accent;
            // Styling the title bar needs a window handle. HandleCreated fires again if the handle
            // is ever recreated, so the dark title is applied again each time.
            HandleCreated += delegate { TerminalTheme.DarkTitle(this); };
        }

        /// <summary>
        /// Every page shares the background, a 20-pixel padding and AutoScroll, so tall content
        /// scrolls instead of being clipped.
        /// </summary>
        private TabPage Page(string title)
        {
            TabPage page = new FieldPage();
            page.Text = title;
            page.BackColor = TerminalTheme.Background;
            page.Padding = new Padding(20);
            page.AutoScroll = true;
            return page;
        }

        private Label Caption(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.ForeColor = muted;
            label.Margin = new Padding(0, 8, 0, 8);
            return label;
        }

        /// <summary>
        /// A fixed 180×44 flat button. The primary flag only switches the text colour to the accent
        /// colour.
        /// </summary>
        private Button ActionButton(string text, bool primary)
        {
            Button button = new TerminalButton();
            button.Text = text;
            button.AutoSize = false;
            button.Width = 180;
            button.Height = 44;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = TerminalTheme.Panel;
            button.ForeColor = primary ? accent : ink;
            button.Margin = new Padding(0, 8, 12, 8);
            button.Cursor = Cursors.Hand;
            return button;
        }

        private void BuildOverview(TabPage page)
        {
            BuildSimpleOverview(page);
        }

        /// <summary>
        /// Returns the card and hands back its total and rate labels through out parameters, so the
        /// caller can update them later. Both start at zero byte values.
        /// </summary>
        private Panel TrafficCard(string title, out Label total, out Label rate)
        {
            Panel card = new Panel();
            card.Dock = DockStyle.Fill;
            card.Padding = new Padding(18);
            card.BackColor = Color.FromArgb(242, 247, 249);
            card.Margin = new Padding(0, 0, 12, 0);
            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Location = new Point(18, 16);
            titleLabel.AutoSize = true;
            titleLabel.ForeColor = muted;
            card.Controls.Add(titleLabel);
            total = new Label();
            total.Text = "0 Б";
            total.Location = new Point(18, 48);
            total.AutoSize = true;
            total.Font = new Font("Consolas", 25F);
            card.Controls.Add(total);
            rate = new Label();
            rate.Text = "0 Б/с";
            rate.Location = new Point(18, 104);
            rate.AutoSize = true;
            rate.ForeColor = accent;
            card.Controls.Add(rate);
            return card;
        }

        /// <summary>
        /// Adds a caption and then the text box to the layout, so each field fills two consecutive
        /// rows of a one-column layout. The password flag masks the text with the system password
        /// character.
        /// </summary>
        private TextBox Field(TableLayoutPanel layout, string title, string initial, bool password)
        {
            layout.Controls.Add(Caption(title));
            TextBox box = new TextBox();
            box.Text = initial;
            box.Width = 690;
            box.Dock = DockStyle.Top;
            box.UseSystemPasswordChar = password;
            box.Margin = new Padding(0, 0, 0, 6);
            layout.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// The basic fields and buttons are always visible. The advanced panel starts hidden, and
        /// the toggle button flips its visibility and the arrow in its own label. Controls created
        /// here also attach handlers that call UpdateMode, UpdatePacingControls and
        /// InvalidateIdentity.
        /// </summary>
        private void BuildSettings(TabPage page)
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Top;
            layout.AutoSize = true;
            layout.ColumnCount = 1;
            endpoint = Field(layout, "Адрес подключения", DefaultEndpoint, false);
            endpoint.AccessibleName = "Адрес подключения";
            token = Field(layout, "Ключ доступа", "", true);
            token.AccessibleName = "Ключ доступа";
            BuildStartupSettings(layout);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.Dock = DockStyle.Top;
            buttons.Controls.Add(SaveButton());
            Button importProfile = ActionButton("Импорт профиля…", false);
            importProfile.Click += delegate { ImportProfile(); };
            buttons.Controls.Add(importProfile);
            Button refreshIdentity = ActionButton("Проверить права", false);
            refreshIdentity.Click += delegate { RefreshIdentity(true); };
            buttons.Controls.Add(refreshIdentity);
            layout.Controls.Add(buttons);

            Button toggle = ActionButton("Дополнительно ▾", false);
            toggle.Width = 240;
            layout.Controls.Add(toggle);
            TableLayoutPanel advanced = new TableLayoutPanel();
            advanced.Dock = DockStyle.Top;
            advanced.AutoSize = true;
            advanced.ColumnCount = 1;
            advanced.Visible = false;
            layout.Controls.Add(advanced);
            toggle.Click += delegate
            {
                advanced.Visible = !advanced.Visible;
                toggle.Text = advanced.Visible ? "Дополнительно ▴" : "Дополнительно ▾";
            };

            advanced.Controls.Add(Caption("Режим подключения"));
            mode = new ComboBox();
            mode.DropDownStyle = ComboBoxStyle.DropDownList;
            mode.Width = 690;
            mode.Items.Add("SOCKS5 — прокси для настроенных приложений");
            mode.Items.Add("TUN — TCP, UDP и DNS всего компьютера");
            // The default is index 1, the TUN entry. The handler is attached after this
            // assignment, so setting the default does not run UpdateMode.
            mode.SelectedIndex = 1;
            mode.SelectedIndexChanged += delegate { UpdateMode(); };
            advanced.Controls.Add(mode);

            advanced.Controls.Add(Caption("Транспорт"));
            transportMode = new ComboBox();
            transportMode.DropDownStyle = ComboBoxStyle.DropDownList;
            transportMode.Width = 225;
            transportMode.Items.Add("HTTP/2");
            transportMode.Items.Add("UDP v14 · 1400 Б");
            transportMode.Items.Add("UDP v14 · 2000 Б");
            // The handler is attached after the default is set. At that point the pacing controls
            // do not exist yet, and the guard in UpdatePacingControls covers that case.
            transportMode.SelectedIndex = 0;
            transportMode.SelectedIndexChanged += delegate { UpdatePacingControls(); };
            advanced.Controls.Add(transportMode);
            advanced.Controls.Add(Caption("Параллельные соединения с сервером"));
            transportConnections = new ComboBox();
            transportConnections.DropDownStyle = ComboBoxStyle.DropDownList;
            transportConnections.Width = 690;
            transportConnections.AccessibleName = "Параллельные соединения с сервером";
            transportConnections.Items.Add("1 — исходный режим");
            transportConnections.Items.Add("2");
            transportConnections.Items.Add("4");
            transportConnections.Items.Add("8");
            // Index 2 picks the "4" entry as the default connection count.
            transportConnections.SelectedIndex = 2;
            advanced.Controls.Add(transportConnections);
            refreshColdTransports = new FieldCheckBox();
            refreshColdTransports.Text = "Обновлять остывшие соединения для новых потоков";
            refreshColdTransports.Checked = true;
            refreshColdTransports.AutoSize = true;
            refreshColdTransports.Margin = new Padding(0, 8, 0, 4);
            advanced.Controls.Add(refreshColdTransports);
            advanced.Controls.Add(Caption("После 10 с без заметной входящей загрузки новые потоки получат свежий транспорт.\nУже открытые потоки продолжат работу. При достижении лимита старых транспортов обновление отложится."));
            advanced.Controls.Add(Caption("Управление входящей скоростью"));
            pacingMode = new ComboBox();
            pacingMode.DropDownStyle = ComboBoxStyle.DropDownList; pacingMode.Width = 690;
            pacingMode.AccessibleName = "Управление входящей скоростью";
            pacingMode.Items.Add("Общий бюджет клиента — на весь пул");
            pacingMode.Items.Add("Лимит на соединение — прежний режим");
            pacingMode.SelectedIndex = 0;
            advanced.Controls.Add(pacingMode);
            advanced.Controls.Add(Caption("Общий входящий бюджет клиента, Мбит/с"));
            // The range is 0–1000 in steps of 10, with a default of 250. The caption below states
            // that 0 means no limit.
            downloadBudgetMbps = new NumericUpDown(); downloadBudgetMbps.Minimum = 0; downloadBudgetMbps.Maximum = 1000;
            downloadBudgetMbps.Value = 250; downloadBudgetMbps.Increment = 10; downloadBudgetMbps.Width = 200;
            downloadBudgetMbps.AccessibleName = "Общий входящий бюджет клиента, Мбит/с";
            advanced.Controls.Add(downloadBudgetMbps);
            advanced.Controls.Add(Caption("Темп входящего TCP на соединение, Мбит/с"));
            pacingMbps = new NumericUpDown(); pacingMbps.Minimum = 0; pacingMbps.Maximum = 1000;
            pacingMbps.Value = 80; pacingMbps.Increment = 10; pacingMbps.Width = 200;
            pacingMbps.AccessibleName = "Темп входящего TCP на соединение, Мбит/с";
            advanced.Controls.Add(pacingMbps);
            advanced.Controls.Add(Caption("В общем режиме бюджет делят все соединения; простаивающие не удерживают долю.\n0 — без лимита. В прежнем режиме значение относится к одному соединению.\nБюджет считает данные туннеля; служебные байты и повторы увеличивают расход канала.\nИзменение применяется при следующем подключении."));
            pacingMode.SelectedIndexChanged += delegate { UpdatePacingControls(); };
            // Syncs the enabled states once. Every control that UpdatePacingControls touches
            // exists by now; tcpRecovery, created later, is not among them.
            UpdatePacingControls();
            advanced.Controls.Add(Caption("Восстановление TCP внутри TUN"));
            tcpRecovery = new ComboBox(); tcpRecovery.DropDownStyle = ComboBoxStyle.DropDownList; tcpRecovery.Width = 690;
            tcpRecovery.AccessibleName = "Восстановление TCP внутри TUN";
            tcpRecovery.Items.Add("Классическое SACK — проверка лишних повторов"); tcpRecovery.Items.Add("RACK — прежний режим");
            tcpRecovery.SelectedIndex = 0; advanced.Controls.Add(tcpRecovery);
            advanced.Controls.Add(Caption("Для сравнения скорости попробуйте 4. Изменение применяется при следующем подключении."));
            // Defaults to a loopback SOCKS5 address on port 1080.
            listen = Field(advanced, "Локальный адрес SOCKS5", "127.0.0.1:1080", false);
            bootstrap = Field(advanced, "IP сервера — необязательно", "", false);
            ca = Field(advanced, "Файл CA-сертификата — только для частного CA", "", false);
            Button browseCa = ActionButton("Выбрать CA…", false);
            browseCa.Click += delegate
            {
                // The using block disposes the dialog. If the dialog is cancelled, the CA path is
                // left as it was.
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Сертификаты (*.pem;*.crt)|*.pem;*.crt|Все файлы|*.*" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) ca.Text = dialog.FileName;
            };
            advanced.Controls.Add(browseCa);
            // Editing the endpoint or the key invalidates the identity for every keystroke.
            endpoint.TextChanged += delegate { InvalidateIdentity(); };
            token.TextChanged += delegate { InvalidateIdentity(); };
            page.Controls.Add(layout);
        }

        /// <summary>
        /// Only mirrors inlineError into the footer. The null check covers calls made before
        /// BuildUI creates the footer.
        /// </summary>
        private void UpdateMode()
        {
            if (footer == null) return;
            footer.Text = inlineError;
        }

        /// <summary>
        /// Returns early until all three pacing controls exist. The transport box follows
        /// mode.Enabled. With the items listed in BuildSettings, HTTP/2 (index 0) makes pacing
        /// available, and either UDP entry (index 1 or 2) disables the pacing mode, connection
        /// count and cold-refresh controls. When pacing is available, the pacing mode picks which
        /// number box is enabled. For example, with HTTP/2 and pacing mode 0, the shared budget is
        /// enabled and the per-connection rate is disabled; with pacing mode 1 it is the other way
        /// round.
        /// </summary>
        private void UpdatePacingControls()
        {
            if (pacingMode == null || pacingMbps == null || downloadBudgetMbps == null) return;
            transportMode.Enabled = mode.Enabled;
            bool pacingAvailable = mode.Enabled && (transportMode.SelectedIndex == 0 || transportMode.SelectedIndex == 3);
            pacingMode.Enabled = transportConnections.Enabled = refreshColdTransports.Enabled = pacingAvailable;
            downloadBudgetMbps.Enabled = pacingAvailable && pacingMode.SelectedIndex == 0;
            pacingMbps.Enabled = pacingAvailable && pacingMode.SelectedIndex == 1;
        }

        /// <summary>
        /// A multiline box with a vertical scroll bar and a fixed height. AcceptsReturn makes Enter
        /// insert a new line instead of triggering the form's default button.
        /// </summary>
        private TextBox RuleField(TableLayoutPanel layout, string caption, int height)
        {
            layout.Controls.Add(Caption(caption));
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Dock = DockStyle.Top;
            box.Width = 690;
            box.Height = height;
            box.AcceptsReturn = true;
            layout.Controls.Add(box);
            return box;
        }
    }
}
