using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BeldaLor
{
    /// <summary>
    /// All pages are built once in the constructor and afterwards only shown or hidden, so page
    /// controls keep their values when the user goes Back and forward again; the settings fields
    /// below hold the values the install worker actually reads.
    /// </summary>
    public class SetupWizardForm : Form
    {
        // Wizard pages indexes
        private const int PageWelcome = 0;
        private const int PageLicense = 1;
        private const int PageDestination = 2;
        private const int PageTasks = 3;
        private const int PageReady = 4;
        private const int PageInstalling = 5;
        private const int PageFinished = 6;
        /// <summary>
        /// Sizes pagePanels and bounds GoToPage; the page constants must stay 0 to TotalPages - 1
        /// in display order, because Back and Next move by subtracting or adding one.
        /// </summary>
        private const int TotalPages = 7;

        // Installation settings
        private string targetInstallDir;
        /// <summary>
        /// The initial values of these flags become the initial check states of the Tasks and
        /// Finished page boxes, and are used unchanged when the Welcome page's update button jumps
        /// straight to installing.
        /// </summary>
        private bool autoStartWithWindows = false;
        private bool createDesktopShortcut = true;
        private bool createStartMenuShortcut = true;
        private bool launchAfterInstall = true;
        /// <summary>
        /// Read only while the Welcome page is built: it switches that page's title and text and
        /// adds the button that jumps straight to installing.
        /// </summary>
        private bool isExistingOrUpdate;
        /// <summary>
        /// When set, the form opens on the Installing page and, after a successful install, closes
        /// through CompleteAndExit without ever showing the Finished page.
        /// </summary>
        private bool autoStartInstallOnLoad;
        /// <summary>
        /// Index of the visible page; also read by the header's Paint handler to size the progress
        /// line and by the Next and Cancel handlers.
        /// </summary>
        private int currentPageIndex = 0;
        /// <summary>
        /// True from the moment GoToPage queues the worker until the worker's final callback runs
        /// on the UI thread; while true, the FormClosing handler cancels every close attempt.
        /// </summary>
        private bool installWorkerRunning;

        // Main Layout Panels
        private Panel bottomBar;
        private Button btnBack;
        private Button btnNext;
        private Button btnCancel;

        /// <summary>
        /// Shown for the five numbered steps, License through Installing, and hidden on Welcome and
        /// Finished, which carry their own sidebar banner instead.
        /// </summary>
        private Panel headerPanel;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Label lblHeaderStep;

        /// <summary>
        /// Hosts all seven page panels docked on top of each other; only one is visible at a time.
        /// </summary>
        private Panel contentPanel;

        // Page specific controls
        private Panel[] pagePanels = new Panel[TotalPages];
        /// <summary>
        /// Kept as fields because GoToPage, UpdateReadySummary, UpdateDiskSpaceInfo and the install
        /// status helpers reach these controls after their page builders have returned.
        /// </summary>
        private RadioButton rbAccept;
        private RadioButton rbDoNotAccept;
        private TextBox txtDestination;
        private Button btnBrowse;
        private Label lblDiskSpace;
        private CheckBox chkDesktop;
        private CheckBox chkStartMenu;
        private CheckBox chkAutoStart;
        private TextBox txtSummary;
        private Label lblInstallStatus;
        private Label lblInstallPercent;
        private Label lblInstallDetail;
        private ProgressBar prgInstall;
        private CheckBox chkLaunchOnFinish;

        /// <summary>
        /// A null or empty customDir falls back to Program.GetInstalledDir(). All four arguments
        /// are stored before InitializeWizardUI runs because the page builders read them while
        /// creating controls, for example the Finished checkbox's initial state from
        /// launchAfterInstall.
        /// </summary>
        public SetupWizardForm(string customDir, bool shouldLaunch = true, bool existingOrUpdate = false, bool autoStartInstall = false)
        {
            targetInstallDir = string.IsNullOrEmpty(customDir) ? Program.GetInstalledDir() : customDir;
            launchAfterInstall = shouldLaunch;
            isExistingOrUpdate = existingOrUpdate;
            autoStartInstallOnLoad = autoStartInstall;

            InitializeWizardUI();
        }

        #region Premium UI Factory Helpers

        /// <summary>
        /// Re-applied by GoToPage each time a page is shown, so Next can switch between the dark
        /// style and the green Install/Finish style; the hover colour comes from FlatAppearance,
        /// which takes effect with the Flat style set here.
        /// </summary>
        private void StylePrimaryButton(Button btn, Color bgColor, Color hoverColor)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = hoverColor;
            btn.BackColor = bgColor;
            btn.ForeColor = Color.White;
            btn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Gives Back, Cancel and Browse a one-pixel grey border on white, setting them apart from
        /// the borderless filled primary button.
        /// </summary>
        private void StyleSecondaryButton(Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
            btn.BackColor = Color.White;
            btn.ForeColor = Color.FromArgb(51, 65, 85);
            btn.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            btn.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Paints the dark left banner of the Welcome and Finished pages; isFinished swaps the blue
        /// accent for green and the inner glyph for a checkmark. Apart from the divider, which
        /// follows bounds, every shape uses fixed pixel positions from the banner's top-left
        /// corner.
        /// </summary>
        private void DrawSidebarBanner(Graphics g, Rectangle bounds, bool isFinished)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Premium Dark Gradient Background
            using (var bgBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                bounds,
                Color.FromArgb(15, 23, 42), // Deep Navy/Slate
                Color.FromArgb(30, 41, 59), // Slate Gray
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(bgBrush, bounds);
            }

            // Accent Top Bar
            Color accentColor = isFinished ? Color.FromArgb(16, 185, 129) : Color.FromArgb(56, 189, 248);
            using (var accentBrush = new SolidBrush(accentColor))
            {
                // A 4-pixel strip running the full height of the left edge.
                g.FillRectangle(accentBrush, 0, 0, 4, bounds.Height);
            }

            // Draw icon circle
            Rectangle circleBounds = new Rectangle(22, 26, 40, 40);
            // Same hue as the accent but with alpha 30 out of 255, so the circle fill is a faint
            // tint over the gradient while the outline uses the solid accent.
            Color iconColor = isFinished ? Color.FromArgb(30, 16, 185, 129) : Color.FromArgb(30, 56, 189, 248);
            using (var iconBg = new SolidBrush(iconColor))
            using (var pen = new Pen(accentColor, 1.5f))
            {
                g.FillEllipse(iconBg, circleBounds);
                g.DrawEllipse(pen, circleBounds);
            }

            if (isFinished)
            {
                // Draw checkmark
                using (var checkPen = new Pen(Color.FromArgb(74, 222, 128), 2.5f))
                {
                    checkPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    checkPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    checkPen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    // Three points forming a short down-stroke and a longer up-stroke inside the
                    // 40-pixel circle at (22, 26); round caps and joins soften the ends.
                    g.DrawLines(checkPen, new Point[] {
                        new Point(33, 46),
                        new Point(39, 52),
                        new Point(51, 39)
                    });
                }
            }
            else
            {
                // Draw glyph
                using (var glyphPen = new Pen(Color.FromArgb(56, 189, 248), 2f))
                {
                    glyphPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    glyphPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // A 20 by 14 rectangle with a short horizontal line below it, both inside the
                    // circle.
                    g.DrawRectangle(glyphPen, 32, 37, 20, 14);
                    g.DrawLine(glyphPen, 37, 55, 47, 55);
                }
            }

            // Divider
            using (var dividerPen = new Pen(Color.FromArgb(51, 65, 85), 1f))
            {
                // Horizontal divider 48 pixels above the bottom edge, inset 20 pixels from each
                // side.
                g.DrawLine(dividerPen, 20, bounds.Height - 48, bounds.Width - 20, bounds.Height - 48);
            }
        }

        #endregion

        /// <summary>
        /// Builds the frame (bottom bar, header, content area), then every page panel, and only
        /// then picks the first page. The order matters: GoToPage touches the buttons, the header
        /// labels and every entry of pagePanels, so it may only run once all of them exist.
        /// </summary>
        private void InitializeWizardUI()
        {
            this.Text = "Setup — nordanex.pk Enterprise Desktop";
            this.Size = new Size(680, 480);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.DoubleBuffered = true;
            this.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            this.BackColor = Color.White;
            this.ForeColor = Color.FromArgb(15, 23, 42);

            try
            {
                // Reuses the executable's associated icon for the window; any exception is
                // swallowed and the default form icon stays.
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                System.Drawing.Icon appIcon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (appIcon != null) this.Icon = appIcon;
            }
            catch { }

            // Bottom Bar
            bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(248, 250, 252) };
            // Draws a one-pixel separator along the top edge of the bar.
            bottomBar.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawLine(pen, 0, 0, bottomBar.Width, 0);
                }
            };

            Label lblVersion = new Label
            {
                Text = "nordanex.pk  •  v2.4.157",
                Location = new Point(22, 21),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            btnBack = new Button { Text = "< &Back", Size = new Size(92, 32), Location = new Point(352, 14) };
            StyleSecondaryButton(btnBack);
            // Back steps one page down; GoToPage ignores an index of -1, and Back is disabled on
            // Welcome and Installing in any case.
            btnBack.Click += (s, e) => { GoToPage(currentPageIndex - 1); };

            btnNext = new Button { Text = "&Next >", Size = new Size(98, 32), Location = new Point(452, 14) };
            StylePrimaryButton(btnNext, Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59));
            // OnNextClicked validates the Destination page, advances otherwise, and acts as Finish
            // on the last page.
            btnNext.Click += OnNextClicked;

            btnCancel = new Button { Text = "Cancel", Size = new Size(92, 32), Location = new Point(558, 14) };
            StyleSecondaryButton(btnCancel);
            // OnCancelClicked ignores clicks while on the Installing page, where the button is
            // also disabled, because nothing here can stop the worker once it is queued.
            btnCancel.Click += OnCancelClicked;
            // The window's close button is held back while the worker runs, for the same reason
            // as Cancel.
            this.FormClosing += (s, e) => { if (installWorkerRunning) e.Cancel = true; };

            bottomBar.Controls.Add(lblVersion);
            bottomBar.Controls.Add(btnBack);
            bottomBar.Controls.Add(btnNext);
            bottomBar.Controls.Add(btnCancel);
            // The bottom bar is added before the header and the content panel. Docking is laid out
            // in reverse order of addition, so the content panel is brought to the front below
            // once it is added: it is then docked last and fills only the space left between the
            // header and the bottom bar.
            this.Controls.Add(bottomBar);

            // Header Panel
            headerPanel = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.White, Visible = false };
            // Repainted through Invalidate in GoToPage on each numbered step, so the progress line
            // follows the current page.
            headerPanel.Paint += (s, e) =>
            {
                // Accent Bar
                using (var accentBrush = new SolidBrush(Color.FromArgb(15, 23, 42)))
                {
                    e.Graphics.FillRectangle(accentBrush, 0, 0, headerPanel.Width, 3);
                }
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawLine(pen, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
                }

                // Step Progress Line
                if (currentPageIndex >= PageLicense && currentPageIndex <= PageInstalling)
                {
                    // The filled width is the fraction currentPageIndex / 5 of the header width:
                    // License (1) fills one fifth, Ready (4) four fifths and Installing (5) the
                    // whole width; for a 664-pixel header, License gives (int)(664 * 0.2) = 132
                    // pixels.
                    int totalSteps = PageInstalling;
                    double stepProgress = (double)currentPageIndex / totalSteps;
                    int activeWidth = (int)(headerPanel.Width * stepProgress);
                    using (var progressBrush = new SolidBrush(Color.FromArgb(16, 185, 129)))
                    {
                        e.Graphics.FillRectangle(progressBrush, 0, headerPanel.Height - 3, activeWidth, 3);
                    }
                }
            };

            lblHeaderTitle = new Label { Location = new Point(28, 14), AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };
            lblHeaderSubtitle = new Label { Location = new Point(28, 39), Size = new Size(500, 20), Font = new Font("Segoe UI", 8.75f, FontStyle.Regular), ForeColor = Color.FromArgb(100, 116, 139) };
            // Shows "Step n of 5", where n equals the page index for pages 1 to 5, matching the
            // progress line's fraction.
            lblHeaderStep = new Label { Location = new Point(545, 22), Size = new Size(96, 24), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8f, FontStyle.Bold), BackColor = Color.FromArgb(241, 245, 249), ForeColor = Color.FromArgb(51, 65, 85) };

            headerPanel.Controls.Add(lblHeaderTitle);
            headerPanel.Controls.Add(lblHeaderSubtitle);
            headerPanel.Controls.Add(lblHeaderStep);
            this.Controls.Add(headerPanel);

            // Main Content Container
            contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            this.Controls.Add(contentPanel);
            contentPanel.BringToFront();

            // Initialize all page panels
            pagePanels[PageWelcome] = CreateWelcomePage();
            // Each builder also assigns the field controls it owns; a page's array slot is its
            // page constant, which GoToPage relies on when it shows the panel whose index matches.
            pagePanels[PageLicense] = CreateLicensePage();
            pagePanels[PageDestination] = CreateDestinationPage();
            pagePanels[PageTasks] = CreateTasksPage();
            pagePanels[PageReady] = CreateReadyPage();
            pagePanels[PageInstalling] = CreateInstallingPage();
            pagePanels[PageFinished] = CreateFinishedPage();

            // Every page fills the content area and starts hidden; GoToPage makes exactly one of
            // them visible.
            foreach (var panel in pagePanels)
            {
                panel.Dock = DockStyle.Fill;
                panel.Visible = false;
                contentPanel.Controls.Add(panel);
            }

            // In the auto-start mode the wizard opens directly on the Installing page, which
            // starts the worker once the form has loaded and has a handle for it to post to.
            if (autoStartInstallOnLoad)
            {
                this.Load += (s, e) => GoToPage(PageInstalling);
            }
            else
            {
                // Normal mode shows Welcome straight away; no worker is queued for this page, so
                // no window handle is needed yet.
                GoToPage(PageWelcome);
            }
        }

        #region Page Builders

        /// <summary>
        /// isExistingOrUpdate and targetInstallDir are read once here, so later changes to either
        /// do not alter this page's text or buttons.
        /// </summary>
        private Panel CreateWelcomePage()
        {
            Panel page = new Panel { BackColor = Color.White };

            // Left Sidebar Banner
            Panel leftBanner = new Panel { Dock = DockStyle.Left, Width = 185, BackColor = Color.FromArgb(15, 23, 42) };
            // The banner's labels have transparent backgrounds so the gradient painted here shows
            // through behind them.
            leftBanner.Paint += (s, e) => DrawSidebarBanner(e.Graphics, leftBanner.ClientRectangle, false);

            Label lblBrand = new Label
            {
                Text = "nordanex.pk\nENTERPRISE",
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(20, 78),
                AutoSize = true
            };

            Label lblBrandVer = new Label
            {
                Text = "VERSION 2.4.157",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                BackColor = Color.Transparent,
                Location = new Point(21, 134),
                AutoSize = true
            };

            Label lblTagline = new Label
            {
                Text = "Unified Fiscalization &\nOmnichannel POS\n\nFBR • PRA • SRB\nKPRA • BRA",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.Transparent,
                Location = new Point(20, 164),
                AutoSize = true
            };

            Label lblCompany = new Label
            {
                Text = "Sample Vendor Company",
                Font = new Font("Segoe UI", 7.75f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.Transparent,
                Location = new Point(20, 355),
                AutoSize = true
            };

            leftBanner.Controls.Add(lblBrand);
            leftBanner.Controls.Add(lblBrandVer);
            leftBanner.Controls.Add(lblTagline);
            leftBanner.Controls.Add(lblCompany);
            page.Controls.Add(leftBanner);

            // Main Description Area
            Label lblWelcomeTitle = new Label
            {
                Text = isExistingOrUpdate ? "Update nordanex.pk Enterprise Desktop (v2.4.157)" : "Welcome to the nordanex.pk Setup Wizard",
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(212, 26),
                Size = new Size(430, 52)
            };

            // In update mode the message embeds targetInstallDir as it stood at construction;
            // later edits on the Destination page do not update this label.
            Label lblWelcomeText = new Label
            {
                Text = isExistingOrUpdate ?
                    "An existing installation of nordanex.pk Enterprise Desktop was detected at:\n" + targetInstallDir + "\n\nClick \"Update Now\" below to upgrade to Version 2.4.157, or click \"Next >\" to review settings." :
                    "This wizard will guide you through installing nordanex.pk Enterprise Desktop on your computer.\n\nIt is recommended that you close any running instances of nordanex.pk before continuing.",
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(212, 82),
                Size = new Size(430, 88)
            };

            Panel featureCard = new Panel { Location = new Point(212, 178), Size = new Size(430, 118), BackColor = Color.FromArgb(248, 250, 252) };
            featureCard.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, featureCard.Width - 1, featureCard.Height - 1);
                }
            };

            Label lblFeatureTitle = new Label
            {
                Text = "INCLUDED ENTERPRISE CAPABILITIES",
                Font = new Font("Segoe UI", 7.75f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(14, 12),
                AutoSize = true
            };

            Label lblFeatureBullets = new Label
            {
                Text = "•  Real-Time FBR PRAL Digital Invoicing & QR Generation\n" +
                       "•  Provincial Authority Connectors (PRA, SRB, KPRA, BRA)\n" +
                       "•  Offline-First POS, ESC/POS Thermal Printing & Cash Drawer\n" +
                       "•  Hardware-Backed Secure Credential Storage",
                Font = new Font("Segoe UI", 8.75f, FontStyle.Regular),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(14, 34),
                Size = new Size(402, 74)
            };

            featureCard.Controls.Add(lblFeatureTitle);
            featureCard.Controls.Add(lblFeatureBullets);

            page.Controls.Add(lblWelcomeTitle);
            page.Controls.Add(lblWelcomeText);
            page.Controls.Add(featureCard);

            if (isExistingOrUpdate)
            {
                Button btnUpdateNow = new Button { Text = "Update / Install v2.4.157 Now", Location = new Point(212, 312), Size = new Size(240, 36) };
                StylePrimaryButton(btnUpdateNow, Color.FromArgb(16, 185, 129), Color.FromArgb(5, 150, 105));
                // Jumps from page 0 straight to Installing, skipping license, destination and
                // tasks, so the install uses the constructor's folder and the default flags: both
                // shortcuts on, startup launch off.
                btnUpdateNow.Click += (s, e) => GoToPage(PageInstalling);
                page.Controls.Add(btnUpdateNow);
            }

            return page;
        }

        /// <summary>
        /// The accept choice lives only in the radio buttons; GoToPage reads rbAccept whenever this
        /// page is entered to decide whether Next is enabled.
        /// </summary>
        private Panel CreateLicensePage()
        {
            Panel page = new Panel { BackColor = Color.White };

            Label lblInst = new Label
            {
                Text = "Please read the following License Agreement. You must accept the terms before continuing.",
                Location = new Point(28, 16),
                Size = new Size(608, 22),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            // The padded panel acts as the box border: the borderless TextBox fills the inside of
            // its one-pixel padding, leaving the outer pixel for the outline painted here.
            Panel txtBorder = new Panel { Location = new Point(28, 46), Size = new Size(608, 200), BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(1) };
            txtBorder.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(203, 213, 225)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, txtBorder.Width - 1, txtBorder.Height - 1);
                }
            };

            TextBox txtLicense = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Consolas", 8.5f),
                Text = GetLicenseAgreementText()
            };
            txtBorder.Controls.Add(txtLicense);

            // Starts accepted, so Next is enabled the first time this page is reached.
            rbAccept = new RadioButton
            {
                Text = "I &accept the agreement",
                Location = new Point(30, 258),
                Size = new Size(340, 24),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Checked = true
            };
            // Both radios run the same handler body: whichever one changes, Next is set from
            // rbAccept, so choosing "do not accept" disables Next and choosing accept enables it
            // again.
            rbAccept.CheckedChanged += (s, e) => btnNext.Enabled = rbAccept.Checked;

            rbDoNotAccept = new RadioButton
            {
                Text = "I &do not accept the agreement",
                Location = new Point(30, 284),
                Size = new Size(340, 24),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                Checked = false
            };
            rbDoNotAccept.CheckedChanged += (s, e) => btnNext.Enabled = rbAccept.Checked;

            page.Controls.Add(lblInst);
            page.Controls.Add(txtBorder);
            page.Controls.Add(rbAccept);
            page.Controls.Add(rbDoNotAccept);

            return page;
        }

        /// <summary>
        /// Looks for the text in three places in order: the embedded resource named LicenseText
        /// (read as UTF-8), a LICENSE-SAAS.txt beside the executable, then the same file name two
        /// folders up under public\downloads; the first hit wins. Any exception in these steps is
        /// swallowed, and when nothing is found the short built-in notice at the end is returned,
        /// so the license box always has text.
        /// </summary>
        private static string GetLicenseAgreementText()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (System.IO.Stream s = asm.GetManifestResourceStream("LicenseText"))
                {
                    if (s != null)
                    {
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }

                string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE-SAAS.txt");
                if (System.IO.File.Exists(filePath))
                {
                    return System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                }

                // The ".." segments are joined to BaseDirectory unresolved; File.Exists and
                // ReadAllText accept them as they stand.
                string devPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\..\\public\\downloads\\LICENSE-SAAS.txt");
                if (System.IO.File.Exists(devPath))
                {
                    return System.IO.File.ReadAllText(devPath, System.Text.Encoding.UTF8);
                }
            }
            catch { }

            return "NORDANEX.PK ENTERPRISE B2B SAAS LICENSE & STATUTORY DIGITAL INVOICING COMPLIANCE AGREEMENT\r\n" +
                   "SAMPLE VENDOR COMPANY\r\n" +
                   "Official License Publication: https://nordanex.example/terms or public/downloads/LICENSE-SAAS.txt";
        }

        /// <summary>
        /// txtDestination is the single entry point for the folder: every change, typed or from
        /// Browse, flows through its TextChanged handler into targetInstallDir.
        /// </summary>
        private Panel CreateDestinationPage()
        {
            Panel page = new Panel { BackColor = Color.White };

            Label lblMsg = new Label
            {
                Text = "Setup will install nordanex.pk Enterprise Desktop into the following folder.\r\n" +
                       "To continue, click Next. To choose a different folder, click Browse.",
                Location = new Point(28, 20),
                Size = new Size(608, 42),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            Panel cardDest = new Panel { Location = new Point(28, 76), Size = new Size(608, 92), BackColor = Color.FromArgb(248, 250, 252) };
            cardDest.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, cardDest.Width - 1, cardDest.Height - 1);
                }
            };

            Label lblFolTitle = new Label
            {
                Text = "DESTINATION FOLDER",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.75f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            txtDestination = new TextBox
            {
                Text = targetInstallDir,
                Location = new Point(16, 40),
                Size = new Size(468, 24),
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular)
            };
            txtDestination.TextChanged += (s, e) =>
            {
                // Trimming here keeps leading and trailing spaces out of targetInstallDir, and a
                // field of only spaces becomes empty, which OnNextClicked then rejects; each
                // keystroke also refreshes the free-space line.
                targetInstallDir = txtDestination.Text.Trim();
                UpdateDiskSpaceInfo();
            };

            btnBrowse = new Button { Text = "&Browse...", Location = new Point(494, 38), Size = new Size(96, 28) };
            StyleSecondaryButton(btnBrowse);
            btnBrowse.Click += (s, e) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Select Destination Folder for nordanex.pk Enterprise Desktop";
                    // Opens at the current folder; on OK the chosen path is written into the text
                    // box rather than the field, so TextChanged does the trimming and the
                    // disk-space refresh.
                    dlg.SelectedPath = targetInstallDir;
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        txtDestination.Text = dlg.SelectedPath;
                    }
                }
            };

            cardDest.Controls.Add(lblFolTitle);
            cardDest.Controls.Add(txtDestination);
            cardDest.Controls.Add(btnBrowse);

            // The 150 MB figure is shown as text; UpdateDiskSpaceInfo uses the same number to
            // colour the free-space line red, and Next does not check it.
            Label lblSpaceReq = new Label
            {
                Text = "At least 150.0 MB of free disk space is required.",
                Location = new Point(28, 192),
                Size = new Size(608, 20),
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            lblDiskSpace = new Label
            {
                Text = "Calculating available disk space...",
                Location = new Point(28, 218),
                Size = new Size(608, 22),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42)
            };

            page.Controls.Add(lblMsg);
            page.Controls.Add(cardDest);
            page.Controls.Add(lblSpaceReq);
            page.Controls.Add(lblDiskSpace);

            return page;
        }

        /// <summary>
        /// Reports free space for the drive holding targetInstallDir. Path.GetPathRoot gives "D:\"
        /// for "D:\Apps\Pos"; a relative path yields an empty root and the label falls back to
        /// "Drive information unavailable.", as does any exception from an invalid path or an
        /// unreadable drive.
        /// </summary>
        private void UpdateDiskSpaceInfo()
        {
            try
            {
                string root = Path.GetPathRoot(targetInstallDir);
                if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                {
                    DriveInfo drive = new DriveInfo(root);
                    // Bytes to GiB rounded to two places: 53,687,091,200 bytes / 1,073,741,824
                    // gives 50, and 1,610,612,736 bytes gives 1.5.
                    double freeGb = Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024 * 1024), 2);
                    lblDiskSpace.Text = string.Format("Space available on drive {0} {1} GB", root, freeGb);
                    // Red when below 150 * 1024 * 1024 = 157,286,400 bytes; the product fits in an
                    // int and is promoted to long for the comparison.
                    lblDiskSpace.ForeColor = drive.AvailableFreeSpace < (150 * 1024 * 1024) ? Color.Red : Color.FromArgb(15, 23, 42);
                }
                else
                {
                    lblDiskSpace.Text = "Drive information unavailable.";
                }
            }
            catch
            {
                lblDiskSpace.Text = "Drive information unavailable.";
            }
        }

        /// <summary>
        /// Each checkbox starts from its field and writes back on every change, so the field always
        /// matches the box and keeps its value across Back and Next.
        /// </summary>
        private Panel CreateTasksPage()
        {
            Panel page = new Panel { BackColor = Color.White };

            Label lblMsg = new Label
            {
                Text = "Select the additional tasks you would like Setup to perform while installing nordanex.pk Enterprise Desktop, then click Next.",
                Location = new Point(28, 20),
                Size = new Size(608, 36),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            Panel cardTasks = new Panel { Location = new Point(28, 68), Size = new Size(608, 160), BackColor = Color.FromArgb(248, 250, 252) };
            cardTasks.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, cardTasks.Width - 1, cardTasks.Height - 1);
                }
            };

            Label lblTasksTitle = new Label
            {
                Text = "SHORTCUTS & STARTUP OPTIONS",
                Location = new Point(16, 14),
                AutoSize = true,
                Font = new Font("Segoe UI", 7.75f, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            chkDesktop = new CheckBox
            {
                Text = "Create a &desktop shortcut",
                Location = new Point(20, 44),
                Size = new Size(540, 24),
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(15, 23, 42),
                Checked = createDesktopShortcut
            };
            chkDesktop.CheckedChanged += (s, e) => createDesktopShortcut = chkDesktop.Checked;

            chkStartMenu = new CheckBox
            {
                Text = "Create a &Start Menu program shortcut",
                Location = new Point(20, 78),
                Size = new Size(540, 24),
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(15, 23, 42),
                Checked = createStartMenuShortcut
            };
            chkStartMenu.CheckedChanged += (s, e) => createStartMenuShortcut = chkStartMenu.Checked;

            chkAutoStart = new CheckBox
            {
                Text = "&Launch nordanex.pk automatically when Windows starts",
                Location = new Point(20, 112),
                Size = new Size(540, 24),
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(15, 23, 42),
                Checked = autoStartWithWindows
            };
            chkAutoStart.CheckedChanged += (s, e) => autoStartWithWindows = chkAutoStart.Checked;

            cardTasks.Controls.Add(lblTasksTitle);
            cardTasks.Controls.Add(chkDesktop);
            cardTasks.Controls.Add(chkStartMenu);
            cardTasks.Controls.Add(chkAutoStart);

            page.Controls.Add(lblMsg);
            page.Controls.Add(cardTasks);

            return page;
        }

        /// <summary>
        /// Only the empty summary box is built here; UpdateReadySummary fills it each time the page
        /// is entered, so it reflects the latest folder and task choices.
        /// </summary>
        private Panel CreateReadyPage()
        {
            Panel page = new Panel { BackColor = Color.White };

            Label lblMsg = new Label
            {
                Text = "Setup is now ready to begin installing nordanex.pk Enterprise Desktop on your computer.\r\n" +
                       "Click Install to continue, or click Back to review settings.",
                Location = new Point(28, 18),
                Size = new Size(608, 40),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            Panel summaryBorder = new Panel { Location = new Point(28, 68), Size = new Size(608, 224), BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(8) };
            summaryBorder.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, summaryBorder.Width - 1, summaryBorder.Height - 1);
                }
            };

            txtSummary = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(30, 41, 59),
                Font = new Font("Segoe UI", 9f)
            };

            summaryBorder.Controls.Add(txtSummary);
            page.Controls.Add(lblMsg);
            page.Controls.Add(summaryBorder);

            return page;
        }

        /// <summary>
        /// Rebuilds the whole summary from the current fields, using CRLF breaks because a
        /// multiline TextBox breaks lines on "\r\n". The component list at the end is fixed text
        /// and is not read from the payload.
        /// </summary>
        private void UpdateReadySummary()
        {
            txtSummary.Text = "Destination location:\r\n" +
                              "  " + targetInstallDir + "\r\n\r\n" +
                              "Selected tasks:\r\n" +
                              "  * Desktop shortcut: " + (createDesktopShortcut ? "Yes" : "No") + "\r\n" +
                              "  * Start Menu shortcut: " + (createStartMenuShortcut ? "Yes" : "No") + "\r\n" +
                              "  * Launch on Windows startup: " + (autoStartWithWindows ? "Yes" : "No") + "\r\n\r\n" +
                              "Statutory components to extract:\r\n" +
                              "  * Flutter Windows Core Engine (flutter_windows.dll)\r\n" +
                              "  * FBR Secure Storage Windows Plugin (flutter_secure_storage_windows_plugin.dll)\r\n" +
                              "  * Hardware & POS Native Plugins (Thermal Printing, Biometrics, Audio)\r\n" +
                              "  * Flutter Assets & Shaders (data/icudtl.dat, data/flutter_assets)";
        }

        /// <summary>
        /// Holds the controls the worker drives: SetInstallStatus writes the status line and bar,
        /// SetInstallProgress the bar and detail line, and both update the percent label.
        /// </summary>
        private Panel CreateInstallingPage()
        {
            Panel page = new Panel { BackColor = Color.White };

            Label lblMsg = new Label
            {
                Text = "Please wait while Setup installs nordanex.pk Enterprise Desktop on your computer.",
                Location = new Point(28, 22),
                Size = new Size(608, 24),
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            Panel progressCard = new Panel { Location = new Point(28, 64), Size = new Size(608, 136), BackColor = Color.FromArgb(248, 250, 252) };
            progressCard.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, progressCard.Width - 1, progressCard.Height - 1);
                }
            };

            lblInstallStatus = new Label
            {
                Text = "Preparing installation...",
                Location = new Point(20, 22),
                Size = new Size(460, 22),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42)
            };

            lblInstallPercent = new Label
            {
                Text = "0%",
                Location = new Point(510, 22),
                Size = new Size(76, 22),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129)
            };

            // The 0 to 100 range matches the clamping in the two status helpers, so every value
            // they assign fits.
            prgInstall = new ProgressBar
            {
                Location = new Point(20, 54),
                Size = new Size(568, 22),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            lblInstallDetail = new Label
            {
                Text = "Initializing setup package...",
                Location = new Point(20, 88),
                Size = new Size(568, 34),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139)
            };

            progressCard.Controls.Add(lblInstallStatus);
            progressCard.Controls.Add(lblInstallPercent);
            progressCard.Controls.Add(prgInstall);
            progressCard.Controls.Add(lblInstallDetail);

            page.Controls.Add(lblMsg);
            page.Controls.Add(progressCard);

            return page;
        }

        /// <summary>
        /// Mirrors the Welcome layout with the green variant of the banner; the launch checkbox is
        /// its only interactive control.
        /// </summary>
        private Panel CreateFinishedPage()
        {
            Panel page = new Panel { BackColor = Color.White };

            // Left Sidebar Banner
            Panel leftBanner = new Panel { Dock = DockStyle.Left, Width = 185, BackColor = Color.FromArgb(15, 23, 42) };
            leftBanner.Paint += (s, e) => DrawSidebarBanner(e.Graphics, leftBanner.ClientRectangle, true);

            Label lblBrand = new Label
            {
                Text = "nordanex.pk\nINSTALLED",
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(74, 222, 128),
                BackColor = Color.Transparent,
                Location = new Point(20, 78),
                AutoSize = true
            };

            Label lblBrandVer = new Label
            {
                Text = "SETUP COMPLETE",
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                BackColor = Color.Transparent,
                Location = new Point(21, 134),
                AutoSize = true
            };

            Label lblTagline = new Label
            {
                Text = "Setup has completed\nsuccessfully.\n\nReady for POS &\nFiscal Billing.",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.Transparent,
                Location = new Point(20, 164),
                AutoSize = true
            };

            Label lblCompany = new Label
            {
                Text = "Sample Vendor Company",
                Font = new Font("Segoe UI", 7.75f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                BackColor = Color.Transparent,
                Location = new Point(20, 355),
                AutoSize = true
            };

            leftBanner.Controls.Add(lblBrand);
            leftBanner.Controls.Add(lblBrandVer);
            leftBanner.Controls.Add(lblTagline);
            leftBanner.Controls.Add(lblCompany);
            page.Controls.Add(leftBanner);

            // Content
            Label lblTitle = new Label
            {
                Text = "Completing the nordanex.pk Setup Wizard",
                Font = new Font("Segoe UI", 13.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(212, 28),
                Size = new Size(430, 36)
            };

            Label lblText = new Label
            {
                Text = "nordanex.pk Enterprise Desktop has been installed on your computer.\n\nYou can launch the application from your Desktop or Start Menu shortcuts, or click Finish below.",
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(212, 74),
                Size = new Size(430, 76)
            };

            Panel readyCard = new Panel { Location = new Point(212, 162), Size = new Size(430, 96), BackColor = Color.FromArgb(240, 253, 244) };
            readyCard.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(187, 247, 208)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, readyCard.Width - 1, readyCard.Height - 1);
                }
            };

            Label lblCardTitle = new Label
            {
                Text = "ENVIRONMENT VERIFIED",
                Font = new Font("Segoe UI", 7.75f, FontStyle.Bold),
                ForeColor = Color.FromArgb(21, 128, 61),
                Location = new Point(14, 12),
                AutoSize = true
            };

            Label lblCardText = new Label
            {
                Text = "✓  Flutter Windows runtime & native DLLs installed\n" +
                       "✓  Secure credential storage & encryption ready\n" +
                       "✓  Thermal ESC/POS & fiscal peripheral drivers ready",
                Font = new Font("Segoe UI", 8.75f, FontStyle.Regular),
                ForeColor = Color.FromArgb(22, 101, 52),
                Location = new Point(14, 34),
                Size = new Size(402, 54)
            };

            readyCard.Controls.Add(lblCardTitle);
            readyCard.Controls.Add(lblCardText);

            chkLaunchOnFinish = new CheckBox
            {
                Text = "&Launch nordanex.pk Enterprise Desktop now",
                Location = new Point(214, 282),
                Size = new Size(400, 26),
                Checked = launchAfterInstall,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42)
            };
            // Starts from the constructor's shouldLaunch and writes back on change;
            // CompleteAndExit reads launchAfterInstall when Finish is clicked.
            chkLaunchOnFinish.CheckedChanged += (s, e) => launchAfterInstall = chkLaunchOnFinish.Checked;

            page.Controls.Add(lblTitle);
            page.Controls.Add(lblText);
            page.Controls.Add(readyCard);
            page.Controls.Add(chkLaunchOnFinish);

            return page;
        }

        #endregion

        /// <summary>
        /// Indexes outside 0 to 6 are ignored. After storing the index, every panel except the
        /// target is hidden and the switch sets the header text and button state for that page.
        /// Each case sets visibility and enabled state explicitly, because a page can be reached
        /// from either neighbour and must not inherit the previous page's button layout.
        /// </summary>
        private void GoToPage(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= TotalPages) return;
            currentPageIndex = pageIndex;

            for (int i = 0; i < TotalPages; i++)
            {
                pagePanels[i].Visible = (i == pageIndex);
            }

            switch (pageIndex)
            {
                case PageWelcome:
                    headerPanel.Visible = false;
                    btnBack.Visible = true;
                    // Back stays visible but disabled, so the button row keeps its layout.
                    btnBack.Enabled = false;
                    btnNext.Text = "&Next >";
                    btnNext.Enabled = true;
                    StylePrimaryButton(btnNext, Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59));
                    btnCancel.Enabled = true;
                    btnCancel.Visible = true;
                    break;

                case PageLicense:
                    headerPanel.Visible = true;
                    // Invalidate repaints the header so its progress line picks up the new
                    // currentPageIndex.
                    headerPanel.Invalidate();
                    lblHeaderTitle.Text = "License Agreement";
                    lblHeaderSubtitle.Text = "Please review the license terms before proceeding with installation.";
                    lblHeaderStep.Text = "Step 1 of 5";
                    btnBack.Visible = true;
                    btnBack.Enabled = true;
                    btnNext.Text = "&Next >";
                    // Recomputed on every entry, so coming back here with "do not accept" still
                    // selected keeps Next disabled.
                    btnNext.Enabled = rbAccept != null && rbAccept.Checked;
                    StylePrimaryButton(btnNext, Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59));
                    btnCancel.Enabled = true;
                    btnCancel.Visible = true;
                    break;

                case PageDestination:
                    headerPanel.Visible = true;
                    headerPanel.Invalidate();
                    lblHeaderTitle.Text = "Select Destination Location";
                    lblHeaderSubtitle.Text = "Where should nordanex.pk Enterprise Desktop be installed?";
                    lblHeaderStep.Text = "Step 2 of 5";
                    btnBack.Visible = true;
                    btnBack.Enabled = true;
                    btnNext.Text = "&Next >";
                    btnNext.Enabled = true;
                    StylePrimaryButton(btnNext, Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59));
                    btnCancel.Enabled = true;
                    btnCancel.Visible = true;
                    // Refreshes the free-space line on entry: the text box was given its text
                    // before TextChanged was hooked, so on the first visit the label still holds
                    // its placeholder.
                    UpdateDiskSpaceInfo();
                    break;

                case PageTasks:
                    headerPanel.Visible = true;
                    headerPanel.Invalidate();
                    lblHeaderTitle.Text = "Select Additional Tasks";
                    lblHeaderSubtitle.Text = "Which additional shortcuts and options should be configured?";
                    lblHeaderStep.Text = "Step 3 of 5";
                    btnBack.Visible = true;
                    btnBack.Enabled = true;
                    btnNext.Text = "&Next >";
                    btnNext.Enabled = true;
                    StylePrimaryButton(btnNext, Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59));
                    btnCancel.Enabled = true;
                    btnCancel.Visible = true;
                    break;

                case PageReady:
                    headerPanel.Visible = true;
                    headerPanel.Invalidate();
                    lblHeaderTitle.Text = "Ready to Install";
                    lblHeaderSubtitle.Text = "Setup is now ready to begin installing nordanex.pk on your computer.";
                    lblHeaderStep.Text = "Step 4 of 5";
                    // Rebuilt on each entry from the current fields, so it reflects any change
                    // made after going Back.
                    UpdateReadySummary();
                    btnBack.Visible = true;
                    btnBack.Enabled = true;
                    btnNext.Text = "&Install";
                    btnNext.Enabled = true;
                    StylePrimaryButton(btnNext, Color.FromArgb(16, 185, 129), Color.FromArgb(5, 150, 105));
                    btnCancel.Enabled = true;
                    btnCancel.Visible = true;
                    break;

                case PageInstalling:
                    headerPanel.Visible = true;
                    headerPanel.Invalidate();
                    lblHeaderTitle.Text = "Installing";
                    lblHeaderSubtitle.Text = "Please wait while Setup installs nordanex.pk Enterprise Desktop...";
                    lblHeaderStep.Text = "Step 5 of 5";
                    // All three buttons are disabled; together with installWorkerRunning, the
                    // window offers no way off this page until the worker posts back.
                    btnBack.Enabled = false;
                    btnNext.Enabled = false;
                    btnCancel.Enabled = false;
                    // Set before queuing, so the flag is already true when the worker starts; only
                    // the worker's UI-thread callbacks clear it. Every entry to this page queues a
                    // new worker, reached from Next on Ready, the Welcome update button or the
                    // auto-start Load handler.
                    installWorkerRunning = true;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ExecuteInstallWorker));
                    break;

                case PageFinished:
                    // Back and Cancel are hidden and Next becomes Finish; AcceptButton makes Enter
                    // trigger it.
                    headerPanel.Visible = false;
                    btnBack.Visible = false;
                    btnCancel.Visible = false;
                    btnNext.Text = "&Finish";
                    btnNext.Enabled = true;
                    StylePrimaryButton(btnNext, Color.FromArgb(16, 185, 129), Color.FromArgb(5, 150, 105));
                    this.AcceptButton = btnNext;
                    break;
            }
        }

        /// <summary>
        /// Only the Destination page is validated: an empty folder stops here with a message, and
        /// otherwise Path.GetFullPath makes the path absolute, so "C:\Apps\.\Pos" becomes
        /// "C:\Apps\Pos" and a bare "Pos" resolves against the current directory. If GetFullPath
        /// throws, its message is shown and the page stays put.
        /// </summary>
        private void OnNextClicked(object sender, EventArgs e)
        {
            if (currentPageIndex == PageDestination)
            {
                if (string.IsNullOrEmpty(targetInstallDir))
                {
                    MessageBox.Show("Please enter a valid installation folder.", "Invalid Path", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                try
                {
                    // The normalised path goes back into the field, so the summary and the worker
                    // see the absolute form while the text box still shows what was typed.
                    targetInstallDir = Path.GetFullPath(targetInstallDir);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The specified installation path is invalid: " + ex.Message, "Invalid Path", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
            }

            // On the last page Next is Finish, which may launch and then closes; elsewhere it
            // advances one page, which from Ready means into Installing.
            if (currentPageIndex == PageFinished)
            {
                CompleteAndExit();
            }
            else
            {
                GoToPage(currentPageIndex + 1);
            }
        }

        /// <summary>
        /// Asks for confirmation and closes on Yes; the early return covers the Installing page,
        /// and on Finished the button is hidden.
        /// </summary>
        private void OnCancelClicked(object sender, EventArgs e)
        {
            if (currentPageIndex == PageInstalling) return;

            DialogResult confirm = MessageBox.Show(
                "Setup is not complete. If you exit now, nordanex.pk Enterprise Desktop will not be installed.\r\n\r\n" +
                "Are you sure you want to exit Setup?",
                "Exit Setup",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm == DialogResult.Yes)
            {
                // Close raises FormClosing, which lets it through because installWorkerRunning is
                // false outside the Installing page.
                this.Close();
            }
        }

        /// <summary>
        /// Launches the installed executable only when the launch flag is set and the file exists
        /// under targetInstallDir; a missing file is skipped without a message, a failed start
        /// shows an error box, and the form closes afterwards in every case.
        /// </summary>
        private void CompleteAndExit()
        {
            if (launchAfterInstall)
            {
                string exePath = Path.Combine(targetInstallDir, Program.AppExeName);
                if (File.Exists(exePath))
                {
                    try
                    {
                        // Shell execution with the install folder as working directory starts the
                        // app in its own folder rather than in the setup's current directory.
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            FileName = exePath,
                            WorkingDirectory = targetInstallDir,
                            UseShellExecute = true,
                            Verb = "open"
                        };
                        Process.Start(startInfo);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Could not launch application: " + ex.Message, "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
            }
            this.Close();
        }

        /// <summary>
        /// Runs on a thread-pool thread and touches no controls directly: every UI change goes
        /// through SetInstallStatus, SetInstallProgress or BeginInvoke. Steps run in a fixed order:
        /// close running instances, create the folder, unpack the payload, copy the uninstaller,
        /// replace shortcuts, register startup and uninstall, clean up. The bar moves to 5, 10 and
        /// 15, then 15 to 80 during unpacking, 85 for shortcuts and 100 at the end. Any exception
        /// jumps to the catch, which reports it and closes; files already written are left in
        /// place.
        /// </summary>
        private void ExecuteInstallWorker(object state)
        {
            try
            {
                SetInstallStatus("Closing running instances...", 5);
                // Called with 6 before anything is written into the folder.
                Program.EnsureProcessesTerminated(6);

                SetInstallStatus("Creating installation directory...", 10);
                // A relative folder, as /dir= may give, is made full for the prefix check below.
                targetInstallDir = Path.GetFullPath(targetInstallDir);
                if (!Directory.Exists(targetInstallDir))
                {
                    Directory.CreateDirectory(targetInstallDir);
                }

                SetInstallStatus("Extracting core binaries and plugins...", 15);
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The payload is a zip stored as the manifest resource AppPayload; without it the
                // install stops at 15% through the catch below.
                using (System.IO.Stream resStream = asm.GetManifestResourceStream("AppPayload"))
                {
                    if (resStream == null)
                    {
                        throw new InvalidOperationException("Embedded application payload was not found inside the installer.");
                    }

                    using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(resStream, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        // An empty archive skips the loop, so no percentage is computed and the
                        // division below never sees a zero count.
                        int totalEntries = archive.Entries.Count;
                        int processed = 0;
                        foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                        {
                            processed++;
                            // Each entry's path is joined to the folder and fully resolved,
                            // collapsing ".." segments before the prefix test; entries that
                            // resolve outside targetInstallDir are skipped but still counted in
                            // processed.
                            string destPath = Path.GetFullPath(Path.Combine(targetInstallDir, entry.FullName));
                            if (!destPath.StartsWith(targetInstallDir, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Zip directory entries have an empty Name because their FullName ends
                            // in a slash, so they only create the folder; file entries are written
                            // by Program.SafeExtractEntry.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                if (!Directory.Exists(destPath))
                                {
                                    Directory.CreateDirectory(destPath);
                                }
                            }
                            else
                            {
                                Program.SafeExtractEntry(entry, destPath);
                            }

                            // Progress is posted on every fourth entry and on the last one, mapped
                            // onto 15 to 80%: with 40 entries, entry 20 gives 15 + (int)(0.5 * 65)
                            // = 15 + 32 = 47, and entry 40 gives 80.
                            if (processed % 4 == 0 || processed == totalEntries)
                            {
                                int extractPercent = 15 + (int)((double)processed / totalEntries * 65);
                                SetInstallProgress(extractPercent, "Extracting: " + entry.FullName);
                            }
                        }
                    }
                }

                // Both paths are built from the final absolute folder and used for shortcuts,
                // startup and uninstall registration, whether or not the uninstaller copy below
                // succeeds.
                string mainExeDest = Path.Combine(targetInstallDir, Program.AppExeName);
                string uninstExeDest = Path.Combine(targetInstallDir, "uninstall.exe");

                // Copy the setup executable as the uninstaller
                try
                {
                    // Copies the running setup executable into the folder as uninstall.exe,
                    // overwriting any earlier copy; an existing copy's attributes are reset to
                    // Normal first so a read-only file can be replaced. Any failure here is
                    // ignored and the install goes on.
                    string selfPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    if (File.Exists(selfPath))
                    {
                        if (File.Exists(uninstExeDest))
                        {
                            try { File.SetAttributes(uninstExeDest, FileAttributes.Normal); } catch { }
                        }
                        File.Copy(selfPath, uninstExeDest, true);
                    }
                }
                catch { }

                // 85% marks the start of the shortcut and registration phase.
                SetInstallStatus("Creating shortcuts & registry entries...", 85);
                // Remove legacy shortcuts
                string[] oldShortcuts = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DI-FBR Desktop.lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DI-FBR.lnk")
                };
                // Removes shortcuts and a Start Menu folder under other names from the desktop and
                // Start Menu; each delete is tried on its own and any failure ignored.
                foreach (string oldLnk in oldShortcuts)
                {
                    try { if (File.Exists(oldLnk)) File.Delete(oldLnk); } catch { }
                }

                string oldStartMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "DI-FBR");
                try { if (Directory.Exists(oldStartMenuDir)) Directory.Delete(oldStartMenuDir, true); } catch { }

                if (createDesktopShortcut)
                {
                    string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "nordanex.pk.lnk");
                    // The icon location "path,0" is the shell's file-plus-index form and takes the
                    // first icon in the installed executable.
                    Program.CreateShortcut(shortcutPath, mainExeDest, targetInstallDir, mainExeDest + ",0", "nordanex.pk Enterprise Desktop - Fiscal Invoicing & POS");
                }

                if (createStartMenuShortcut)
                {
                    string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "nordanex.pk");
                    if (!Directory.Exists(startMenuDir))
                    {
                        Directory.CreateDirectory(startMenuDir);
                    }
                    string startMenuShortcutPath = Path.Combine(startMenuDir, "nordanex.pk.lnk");
                    Program.CreateShortcut(startMenuShortcutPath, mainExeDest, targetInstallDir, mainExeDest + ",0", "nordanex.pk Enterprise Desktop - Fiscal Invoicing & POS");
                    
                    string uninstallLnk = Path.Combine(startMenuDir, "Uninstall nordanex.pk.lnk");
                    // The uninstall shortcut goes in the same Start Menu folder, so it is created
                    // only when the Start Menu option is chosen.
                    Program.CreateShortcut(uninstallLnk, uninstExeDest, targetInstallDir, uninstExeDest + ",0", "Uninstall nordanex.pk Enterprise Desktop");
                }

                if (autoStartWithWindows)
                {
                    // Called only when the option is on; with it off, SetAutoStart is not called
                    // here at all.
                    Program.SetAutoStart(mainExeDest, true);
                }

                // Runs whatever tasks were chosen.
                Program.RegisterUninstall(targetInstallDir, mainExeDest, uninstExeDest);

                // Cleanup residual installer temp artifacts
                Program.CleanupTempArtifacts(targetInstallDir);

                SetInstallProgress(100, "Installation complete!");
                // Keeps the finished 100% state on screen for half a second before the page
                // changes.
                Thread.Sleep(500);

                // Transition to Finished page on UI thread
                this.BeginInvoke(new Action(() =>
                {
                    // Cleared first, on the UI thread, so the Close inside CompleteAndExit is not
                    // cancelled by the FormClosing handler. In auto-start mode the Finished page
                    // is skipped and the constructor's launch flag decides whether the app starts.
                    installWorkerRunning = false;
                    if (autoStartInstallOnLoad)
                    {
                        CompleteAndExit();
                    }
                    else
                    {
                        GoToPage(PageFinished);
                    }
                }));
            }
            catch (Exception ex)
            {
                this.BeginInvoke(new Action(() =>
                {
                    // Same order as on success: the flag must be false before Close, or
                    // FormClosing would cancel it and leave the window open with every button
                    // disabled.
                    installWorkerRunning = false;
                    MessageBox.Show("An error occurred during installation:\r\n\r\n" + ex.Message, "Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                }));
            }
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns at once, so the worker never waits on the UI. The value is clamped to 0 to 100
        /// before it reaches the ProgressBar, so 120 shows as 100 and -5 as 0.
        /// </summary>
        private void SetInstallStatus(string status, int progress)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetInstallStatus(status, progress)));
                return;
            }
            int safeProgress = Math.Min(100, Math.Max(0, progress));
            lblInstallStatus.Text = status;
            prgInstall.Value = safeProgress;
            if (lblInstallPercent != null)
            {
                lblInstallPercent.Text = safeProgress + "%";
            }
        }

        /// <summary>
        /// Same marshalling and clamping as SetInstallStatus, but it writes the detail line instead
        /// of the status line, so the status line keeps the current phase while the detail names
        /// the entry being extracted.
        /// </summary>
        private void SetInstallProgress(int progress, string detail)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetInstallProgress(progress, detail)));
                return;
            }
            int safeProgress = Math.Min(100, Math.Max(0, progress));
            prgInstall.Value = safeProgress;
            if (lblInstallPercent != null)
            {
                lblInstallPercent.Text = safeProgress + "%";
            }
            lblInstallDetail.Text = detail;
        }
    }
}
