/*
 * Unpacks the embedded PowerShell tool scripts next to the executable, shows MySQL connection
 * fields, and runs backup-db.ps1 as a hidden PowerShell process that writes to a local folder the
 * user picks. The constructor prepares the working directory and builds the layout, and Load fills
 * the fields from the stored configuration. The connection test runs on a pool thread and returns
 * to the UI through BeginInvoke. A backup saves the fields, checks free space against the database
 * size, starts the process and streams its output into the log box. A one-second timer then
 * estimates progress from the size of the newest backup file and judges the result once the
 * process ends. The fields _running, _backupProc, _selectedPath, _startedAt and _dbBytes carry the
 * run state between these handlers, and closing the form kills a running process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MesDbBackup
{
    /// <summary>
    /// Handlers run on the UI thread except the connection-test worker and the process output
    /// callbacks, which reach controls only through BeginInvoke.
    /// </summary>
    internal sealed class MainForm : Form
    {
        // 打包在 exe 内的工具脚本
        private static readonly string[] PackedFiles = new string[]
        {
            "backup-ui-server.ps1",
            "backup-db.ps1",
            "db-config.ps1",
            "backup-ui.html",
            "restore-db.ps1",
            "install-backup-task.bat",
            "使用说明.txt",
        };

        /// <summary>
        /// The executable's folder, as returned by PrepareWorkDir; the script path, configuration
        /// load and save, and the PowerShell working directory all use it.
        /// </summary>
        private readonly string _workDir;
        private readonly TextBox _host;
        private readonly TextBox _port;
        private readonly TextBox _database;
        private readonly TextBox _user;
        private readonly TextBox _password;
        private readonly Label _cfgStatus;
        private readonly Label _picked;
        private readonly Label _spaceHint;
        private readonly Label _progHint;
        private readonly Label _runStatus;
        private readonly CheckBox _deleteOld;
        private readonly AiProgressBar _bar;
        private readonly TextBox _log;
        private readonly Button _btnTest;
        private readonly Button _btnSave;
        private readonly Button _btnBrowse;
        private readonly Button _btnBackup;
        /// <summary>
        /// Drives OnPoll once per second; it is started only after the backup process has started,
        /// and stopped when the process ends or the form closes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _poll;

        /// <summary>
        /// Empty until a folder is picked; once set it holds the GetSafePath form of the path, and
        /// OnBackup refuses to run while it is blank.
        /// </summary>
        private string _selectedPath = "";
        /// <summary>
        /// Non-null from a successful start until OnPoll sees the exit or OnClosing takes it; both
        /// clear the field before disposing the object.
        /// </summary>
        private Process _backupProc;
        private string _outFile = "";
        /// <summary>
        /// Start time of the current run; TestBackupFileOk rejects files last written more than two
        /// minutes before it.
        /// </summary>
        private DateTime _startedAt;
        /// <summary>
        /// Database size reported by MysqlUtil; a value of zero or less turns off both the
        /// free-space check and the percentage shown on the bar.
        /// </summary>
        private long _dbBytes;
        /// <summary>
        /// True only while a started process has not yet been seen to exit; OnPoll and the close
        /// prompt both test it.
        /// </summary>
        private bool _running;

        public MainForm()
        {
            // When the assembly location yields no directory, the AppDomain base directory is used
            // instead.
            string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(exeDir))
            {
                exeDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            // Runs before any control exists, so the scripts are on disk before Load reads the
            // configuration or a backup starts.
            _workDir = PrepareWorkDir(exeDir);

            Text = "MES 智能备份控制台";
            Font = Theme.Ui;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1020, 680);
            Size = new Size(1140, 740);
            DoubleBuffered = true;

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 96,
                BackColor = Theme.Header,
            };
            // Everything in the header is custom painted on each Paint: the gradient background, a
            // cyan top line, a faint bottom edge, the rounded logo tile, three text lines and the
            // badges.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (LinearGradientBrush bg = new LinearGradientBrush(header.ClientRectangle,
                    Theme.Header, Color.FromArgb(18, 12, 36), LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(bg, header.ClientRectangle);
                }
                using (Pen glow = new Pen(Color.FromArgb(180, Theme.Cyan), 2f))
                {
                    e.Graphics.DrawLine(glow, 0, 0, header.Width, 0);
                }
                using (Pen edge = new Pen(Color.FromArgb(60, Theme.Violet)))
                {
                    e.Graphics.DrawLine(edge, 0, header.Height - 1, header.Width, header.Height - 1);
                }

                Rectangle mark = new Rectangle(26, 24, 48, 48);
                using (GraphicsPath path = Theme.RoundRect(mark, 14))
                using (LinearGradientBrush mb = new LinearGradientBrush(mark, Theme.Cyan, Theme.Violet, 145f))
                {
                    e.Graphics.FillPath(mb, path);
                }
                TextRenderer.DrawText(e.Graphics, "M", Theme.Mark, mark, Theme.Ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                TextRenderer.DrawText(e.Graphics, "NEURAL ARCHIVE", Theme.Caption, new Point(86, 16), Theme.Cyan);
                TextRenderer.DrawText(e.Graphics, "MES 智能备份控制台", Theme.Title, new Point(84, 34), Theme.HeaderText);
                TextRenderer.DrawText(e.Graphics, "独立工具  ·  仅 MySQL  ·  不接入生产系统",
                    Theme.Caption, new Point(86, 66), Theme.HeaderMuted);

                // Badges are placed from right to left: badgeRight starts 22 px inside the right
                // edge and moves left by each badge width plus an 8 px gap. With a 60 px text, bw
                // is 76 and that badge starts at Width - 106. The first entry therefore sits
                // rightmost, and index 2, the leftmost, gets the cyan outline and text.
                string[] badges = new string[] { "AIR-GAPPED", "MYSQL", "LOCAL ONLY" };
                int badgeRight = header.Width - 22;
                for (int i = 0; i < badges.Length; i++)
                {
                    Size ts = TextRenderer.MeasureText(badges[i], Theme.Caption);
                    int bw = ts.Width + 16;
                    badgeRight -= bw + 8;
                    Rectangle br = new Rectangle(badgeRight, 36, bw, 24);
                    using (GraphicsPath bp = Theme.RoundRect(br, 12))
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                    using (Pen pen = new Pen(i == 2 ? Color.FromArgb(120, Theme.Cyan) : Color.FromArgb(50, 255, 255, 255)))
                    {
                        e.Graphics.FillPath(fill, bp);
                        e.Graphics.DrawPath(pen, bp);
                    }
                    TextRenderer.DrawText(e.Graphics, badges[i], Theme.Caption,
                        br, i == 2 ? Theme.Cyan : Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };

            // Two columns split 56/44; a mesh grid is painted behind them.
            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Theme.Bg,
                Padding = new Padding(18, 12, 14, 12),
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // PaintMesh redraws the grid over the whole body on every paint.
            body.Paint += new PaintEventHandler(PaintMesh);

            _host = MakeInput();
            _port = MakeInput();
            _database = MakeInput();
            _user = MakeInput();
            _password = MakeInput();
            // Masks the password; ReadUiConfig still reads it untrimmed.
            _password.UseSystemPasswordChar = true;
            // Shows the fixed database type only; it is read-only, skipped by Tab, and never read
            // by ReadUiConfig.
            TextBox type = MakeInput();
            type.Text = "MySQL";
            type.ReadOnly = true;
            type.BackColor = Theme.InputMuted;
            type.ForeColor = Theme.Muted;
            type.TabStop = false;

            CardPanel connCard = MakeCard();
            TableLayoutPanel connBody = MakeBody();
            // Rows: a 36 px header, the field grid filling the remaining height, a 42 px button
            // row and a 24 px status line.
            connBody.RowCount = 4;
            connBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            connBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            connBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            connBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));

            Panel connHead = MakeHead("01", "连接矩阵", "先测试，再保存", null);

            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = Theme.Card,
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Three equal rows hold the six fields, two per row.
            for (int i = 0; i < 3; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
            }
            grid.Controls.Add(MakeField("类型", type), 0, 0);
            grid.Controls.Add(MakeField("端口", _port), 1, 0);
            grid.Controls.Add(MakeField("IP / 主机", _host), 0, 1);
            grid.Controls.Add(MakeField("库名", _database), 1, 1);
            grid.Controls.Add(MakeField("账号", _user), 0, 2);
            grid.Controls.Add(MakeField("密码", _password), 1, 2);

            Panel actionRow = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
            // The buttons are placed at fixed points inside the action row; Save at x 122 clears
            // the 110 px Test button with a small gap.
            _btnTest = MakeButton("测试连接", false);
            _btnTest.Location = new Point(4, 4);
            _btnSave = MakeCyanButton("保存配置");
            _btnSave.Location = new Point(122, 4);
            _btnTest.Click += new EventHandler(OnTest);
            _btnSave.Click += new EventHandler(OnSave);
            actionRow.Controls.Add(_btnTest);
            actionRow.Controls.Add(_btnSave);

            _cfgStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted,
                BackColor = Theme.Card,
                Padding = new Padding(6, 0, 0, 0),
                Text = "填写 IP、账号、密码后点「测试连接」",
            };

            connBody.Controls.Add(connHead, 0, 0);
            connBody.Controls.Add(grid, 0, 1);
            connBody.Controls.Add(actionRow, 0, 2);
            connBody.Controls.Add(_cfgStatus, 0, 3);
            connCard.Controls.Add(connBody);

            CardPanel backupCard = MakeCard();
            TableLayoutPanel backupBody = MakeBody();
            // Rows from top: header with the browse button, picked folder (stretches), free-space
            // hint, delete-old checkbox, progress bar, progress text, and the start button row.
            backupBody.RowCount = 7;
            backupBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            backupBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            backupBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            backupBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            backupBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));
            backupBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            backupBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));

            _btnBrowse = MakeButton("浏览文件夹", false);
            _btnBrowse.Width = 128;
            _btnBrowse.Click += new EventHandler(OnBrowse);

            Panel pickHead = MakeHead("02", "归档目标", null, _btnBrowse);

            _picked = new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Input,
                ForeColor = Theme.Muted,
                Text = "  尚未选择保存位置",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 12, 0),
            };
            // A dashed cyan border is drawn one pixel inside the label on each paint, over its
            // background.
            _picked.Paint += new PaintEventHandler(delegate(object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(Color.FromArgb(90, Theme.Cyan)) { DashStyle = DashStyle.Dash })
                {
                    e.Graphics.DrawRectangle(border, 1, 1, _picked.Width - 3, _picked.Height - 3);
                }
            });

            _spaceHint = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted,
                BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "插入 U 盘或移动硬盘后选择目录，无需手输路径。",
            };

            _deleteOld = new CheckBox
            {
                Text = "同时删除该目录中超过 7 天的旧备份（U 盘建议不勾选）",
                ForeColor = Theme.Muted,
                Dock = DockStyle.Fill,
                BackColor = Theme.Card,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // OnPoll keeps the value between 2 and 99 while running and sets 100 only on success.
            _bar = new AiProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            _progHint = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Theme.Muted,
                BackColor = Theme.Card,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "",
            };

            Panel runRow = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
            _btnBackup = MakeButton("开始备份", true);
            _btnBackup.Width = 148;
            _btnBackup.Height = 36;
            _btnBackup.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            _btnBackup.Location = new Point(4, 4);
            _btnBackup.Click += new EventHandler(OnBackup);
            // Anchored right as well as left, so the status text widens with the card.
            _runStatus = new Label
            {
                AutoSize = false,
                Location = new Point(164, 10),
                Size = new Size(360, 24),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Theme.Muted,
                BackColor = Theme.Card,
                Text = "",
            };
            runRow.Controls.Add(_btnBackup);
            runRow.Controls.Add(_runStatus);

            backupBody.Controls.Add(pickHead, 0, 0);
            backupBody.Controls.Add(_picked, 0, 1);
            backupBody.Controls.Add(_spaceHint, 0, 2);
            backupBody.Controls.Add(_deleteOld, 0, 3);
            backupBody.Controls.Add(_bar, 0, 4);
            backupBody.Controls.Add(_progHint, 0, 5);
            backupBody.Controls.Add(runRow, 0, 6);
            backupCard.Controls.Add(backupBody);

            CardPanel logCard = MakeCard();
            TableLayoutPanel logBody = MakeBody();
            logBody.RowCount = 2;
            logBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            logBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            logBody.Controls.Add(MakeHead("03", "运行控制台", "实时输出", null), 0, 0);
            _log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                Dock = DockStyle.Fill,
                BackColor = Theme.LogBg,
                ForeColor = Theme.LogText,
                Font = Theme.Mono,
                Text = "等待操作…",
            };
            logBody.Controls.Add(_log, 0, 1);
            logCard.Controls.Add(logBody);

            TableLayoutPanel right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                ColumnCount = 1,
                RowCount = 2,
            };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 54f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 46f));
            right.Controls.Add(connCard, 0, 0);
            right.Controls.Add(backupCard, 0, 1);

            // The panel named right goes into column 0, so the connection and backup cards take
            // the wider 56 % column and the log takes the other.
            body.Controls.Add(right, 0, 0);
            body.Controls.Add(logCard, 1, 0);
            Controls.Add(body);
            // Docking is applied from the last-added control back, so adding the header after the
            // Fill body makes the header take the top strip first and the body fill only the space
            // below it.
            Controls.Add(header);

            // Created here but not started; OnBackup starts it once the process is running.
            _poll = new System.Windows.Forms.Timer();
            _poll.Interval = 1000;
            _poll.Tick += new EventHandler(OnPoll);
            // Fields are filled on Load, after the window handle exists, so the constructor never
            // touches stored configuration.
            Load += delegate { LoadConfigToUi(); };
            FormClosing += new FormClosingEventHandler(OnClosing);
        }

        /// <summary>
        /// Unpacks when backup-db.ps1 is missing or when the marker file exists. Files written by
        /// this executable are therefore overwritten on every start, while scripts already in the
        /// folder without the marker are left as they are. An I/O error here throws out of the
        /// constructor. The folder is returned unchanged.
        /// </summary>
        private static string PrepareWorkDir(string exeDir)
        {
            string ready = Path.Combine(exeDir, "backup-db.ps1");
            string marker = Path.Combine(exeDir, ".packed-by-mes-backup");
            // For example, a fresh folder has no script, so it unpacks and leaves the marker; on
            // later starts the marker keeps the answer true.
            bool shouldUnpack = !File.Exists(ready) || File.Exists(marker);
            if (shouldUnpack)
            {
                ExtractPackedFiles(exeDir);
                File.WriteAllText(marker, "packed", Encoding.ASCII);
            }
            return exeDir;
        }

        private static void ExtractPackedFiles(string dir)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (string name in PackedFiles)
            {
                // GetManifestResourceStream returns null for a name that has no embedded resource,
                // and that entry is skipped.
                Stream src = asm.GetManifestResourceStream(name);
                if (src != null)
                {
                    using (src)
                    using (FileStream dst = File.Create(Path.Combine(dir, name)))
                    {
                        src.CopyTo(dst);
                    }
                }
            }
        }

        private static CardPanel MakeCard()
        {
            return new CardPanel { Dock = DockStyle.Fill };
        }

        private static TableLayoutPanel MakeBody()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                BackColor = Theme.Card,
                Padding = new Padding(10, 6, 12, 8),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
            };
        }

        /// <summary>
        /// Lays out a section header: the step badge at x 2 and the title at x 38. An optional hint
        /// goes 8 px after the measured title width. An optional control is kept at the right edge
        /// by a Resize handler.
        /// </summary>
        private static Panel MakeHead(string step, string title, string hint, Control right)
        {
            Panel head = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
            Label stepBadge = MakeStep(step);
            stepBadge.Location = new Point(2, 8);
            Label titleLabel = SectionLabel(title, 38, 8);
            head.Controls.Add(stepBadge);
            head.Controls.Add(titleLabel);
            if (!string.IsNullOrEmpty(hint))
            {
                int w = TextRenderer.MeasureText(title, Theme.Section).Width;
                Label sub = new Label
                {
                    Text = hint,
                    Font = Theme.Caption,
                    ForeColor = Theme.Muted,
                    AutoSize = true,
                    Location = new Point(38 + 8 + w, 12),
                    BackColor = Theme.Card,
                };
                head.Controls.Add(sub);
            }
            if (right != null)
            {
                right.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                head.Controls.Add(right);
                EventHandler layout = delegate
                {
                    // For a 500 px head and a 128 px button, x is 368; the 120 px floor stops it
                    // overlapping the title when the head is narrow, so at 200 px wide x is 120,
                    // not 68.
                    right.Location = new Point(Math.Max(120, head.Width - right.Width - 4), 4);
                };
                head.Resize += layout;
                // Positions the control once now, because Resize may not fire before the head is
                // first shown.
                layout(head, EventArgs.Empty);
            }
            return head;
        }

        /// <summary>
        /// The input is added before the label, so the later-added label docks to the top first (20
        /// px) and the input fills the rest of the cell.
        /// </summary>
        private static Panel MakeField(string caption, Control input)
        {
            Panel wrap = new Panel();
            wrap.Dock = DockStyle.Fill;
            wrap.BackColor = Theme.Card;
            wrap.Margin = new Padding(4, 2, 8, 2);
            wrap.Padding = new Padding(0, 0, 4, 2);
            Label lbl = new Label();
            lbl.Text = caption;
            lbl.ForeColor = Theme.Muted;
            lbl.Font = Theme.Caption;
            lbl.Dock = DockStyle.Top;
            lbl.Height = 20;
            lbl.BackColor = Theme.Card;
            lbl.TextAlign = ContentAlignment.BottomLeft;
            input.Dock = DockStyle.Fill;
            wrap.Controls.Add(input);
            wrap.Controls.Add(lbl);
            return wrap;
        }

        private static Label MakeStep(string no)
        {
            return new Label
            {
                Text = no,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Theme.Ink,
                BackColor = Theme.Cyan,
                Size = new Size(28, 22),
                Location = new Point(0, 6),
                TextAlign = ContentAlignment.MiddleCenter,
            };
        }

        /// <summary>
        /// Draws light grid lines every 42 px across the sender's full size; a 100 px wide control
        /// gets vertical lines at 0, 42 and 84.
        /// </summary>
        private static void PaintMesh(object sender, PaintEventArgs e)
        {
            Control c = sender as Control;
            if (c == null) return;
            using (Pen p = new Pen(Theme.Mesh))
            {
                const int step = 42;
                for (int x = 0; x < c.Width; x += step)
                {
                    e.Graphics.DrawLine(p, x, 0, x, c.Height);
                }
                for (int y = 0; y < c.Height; y += step)
                {
                    e.Graphics.DrawLine(p, 0, y, c.Width, y);
                }
            }
        }

        private static Label SectionLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Font = Theme.Section,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(x, y),
                BackColor = Theme.Card,
            };
        }

        private static Label FieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                ForeColor = Theme.Muted,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Theme.Card,
            };
        }

        private static TextBox MakeInput()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Input,
                ForeColor = Theme.Text,
                Margin = new Padding(0),
            };
        }

        /// <summary>
        /// Primary buttons are dark cyan and lighten on hover; others are dark with a thin light
        /// border. Hover changes colour only while the button is enabled, but leaving always
        /// restores the resting colour.
        /// </summary>
        private static Button MakeButton(string text, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = 110;
            b.Height = 32;
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            if (primary)
            {
                b.FlatAppearance.BorderSize = 0;
                b.BackColor = Theme.CyanDeep;
                b.ForeColor = Theme.Ink;
                b.MouseEnter += delegate { if (b.Enabled) b.BackColor = Theme.Cyan; };
                b.MouseLeave += delegate { b.BackColor = Theme.CyanDeep; };
            }
            else
            {
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.BorderColor = Color.FromArgb(70, 255, 255, 255);
                b.BackColor = Color.FromArgb(18, 22, 32);
                b.ForeColor = Theme.Text;
                b.MouseEnter += delegate { if (b.Enabled) b.BackColor = Color.FromArgb(28, 36, 52); };
                b.MouseLeave += delegate { b.BackColor = Color.FromArgb(18, 22, 32); };
            }
            return b;
        }

        /// <summary>
        /// The reverse of a primary button: bright cyan at rest and dark cyan on hover.
        /// </summary>
        private static Button MakeCyanButton(string text)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = 110;
            b.Height = 32;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Theme.Cyan;
            b.ForeColor = Theme.Ink;
            b.Cursor = Cursors.Hand;
            b.MouseEnter += delegate { if (b.Enabled) b.BackColor = Theme.CyanDeep; };
            b.MouseLeave += delegate { b.BackColor = Theme.Cyan; };
            return b;
        }

        /// <summary>
        /// Builds the configuration from the fields on the UI thread. Text fields are trimmed,
        /// while the password keeps its spaces. Null text becomes empty.
        /// </summary>
        private DbConfig ReadUiConfig()
        {
            DbConfig c = new DbConfig();
            c.Host = (_host.Text ?? "").Trim();
            int port;
            // Any non-integer port, such as "" or "abc", becomes 3306; parsable values such as -1
            // or 99999 pass through unchecked.
            if (!int.TryParse((_port.Text ?? "").Trim(), out port)) port = 3306;
            c.Port = port;
            c.Database = (_database.Text ?? "").Trim();
            c.User = (_user.Text ?? "").Trim();
            c.Password = _password.Text ?? "";
            return c;
        }

        /// <summary>
        /// Shows whatever DbConfigStore.Load returns for the working folder, with the port as its
        /// decimal text.
        /// </summary>
        private void LoadConfigToUi()
        {
            DbConfig c = DbConfigStore.Load(_workDir);
            _host.Text = c.Host;
            _port.Text = c.Port.ToString();
            _database.Text = c.Database;
            _user.Text = c.User;
            _password.Text = c.Password;
        }

        /// <summary>
        /// Disables Test until the result arrives, so only one test runs at a time from this
        /// button. It snapshots the fields before queuing the work, since controls may be read only
        /// on the UI thread.
        /// </summary>
        private void OnTest(object sender, EventArgs e)
        {
            _btnTest.Enabled = false;
            SetCfg("正在测试连接，请稍候…", Theme.Warn);
            DbConfig c = ReadUiConfig();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Blocks on the pool thread. The returned message is shown in the OK colour,
                    // and any exception's message in the error colour.
                    string msg = MysqlUtil.TestConnection(c);
                    BeginInvoke(new Action(delegate
                    {
                        SetCfg(msg, Theme.Ok);
                        _btnTest.Enabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    // This also catches a result that cannot be sent because the form is gone, and
                    // that error is dropped.
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            SetCfg(ex.Message, Theme.Bad);
                            _btnTest.Enabled = true;
                        }));
                    }
                    catch (InvalidOperationException) { }
                }
            });
        }

        /// <summary>
        /// Saves synchronously on the UI thread; any exception's message goes to the configuration
        /// status line in the error colour.
        /// </summary>
        private void OnSave(object sender, EventArgs e)
        {
            try
            {
                DbConfig c = ReadUiConfig();
                DbConfigStore.Save(_workDir, c);
                SetCfg("已保存 MySQL 配置", Theme.Ok);
            }
            catch (Exception ex)
            {
                SetCfg(ex.Message, Theme.Bad);
            }
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择备份文件保存位置（可选手动插入的 U 盘或移动硬盘）";
                dlg.ShowNewFolderButton = true;
                dlg.RootFolder = Environment.SpecialFolder.MyComputer;
                // Reopens the dialog at the last chosen folder, if that folder still exists.
                if (!string.IsNullOrEmpty(_selectedPath) && Directory.Exists(_selectedPath))
                {
                    dlg.SelectedPath = _selectedPath;
                }
                // Cancelling leaves the chosen path and all labels unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A path without a drive letter, such as a network share, throws here. The
                    // message goes to the run status, and _selectedPath keeps its earlier value.
                    _selectedPath = GetSafePath(dlg.SelectedPath);
                    _picked.Text = "  " + _selectedPath;
                    _picked.ForeColor = Theme.Text;
                    // Zero means the free space could not be read; the hint then keeps its
                    // previous text.
                    long free = GetFreeBytes(_selectedPath);
                    if (free > 0)
                        _spaceHint.Text = "该磁盘剩余 " + Gb(free) + " GB。";
                    SetRun("已选择保存位置", Theme.Ok);
                }
                catch (Exception ex)
                {
                    SetRun(ex.Message, Theme.Bad);
                }
            }
        }

        /// <summary>
        /// Checks run in order: folder chosen, script present, configuration saved, enough space,
        /// folder created. Any exception before the process starts lands in the catch, which shows
        /// the message and re-enables the start button.
        /// </summary>
        private void OnBackup(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_selectedPath))
            {
                SetRun("请先点「浏览文件夹」选择保存位置", Theme.Bad);
                return;
            }
            string script = Path.Combine(_workDir, "backup-db.ps1");
            if (!File.Exists(script))
            {
                SetRun("找不到 backup-db.ps1", Theme.Bad);
                return;
            }
            try
            {
                DbConfig cfg = ReadUiConfig();
                // Saves the current fields before launching; a save error stops the run through
                // the catch below.
                DbConfigStore.Save(_workDir, cfg);
                string path = GetSafePath(_selectedPath);
                long free = GetFreeBytes(path);
                _dbBytes = MysqlUtil.GetDbSizeBytes(cfg);
                // Requires 20 % headroom over the database size. For a 10 GB database, 12 GB is
                // needed, so 11 GB free throws. The check is skipped when either size is zero or
                // less.
                if (_dbBytes > 0 && free > 0 && free < (long)(_dbBytes * 1.2))
                {
                    throw new Exception("目标盘剩余空间不足：约需 " + Gb((long)(_dbBytes * 1.2)) +
                        " GB，当前剩余 " + Gb(free) + " GB。请换更大的 U 盘/硬盘。");
                }
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Passed to the script as -KeepDaysParam: 7 when the checkbox is ticked, otherwise
                // 0.
                int keep = _deleteOld.Checked ? 7 : 0;
                // Prefers Windows PowerShell under the system directory and falls back to a plain
                // name resolved from the search path.
                string ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
                if (!File.Exists(ps)) ps = "powershell.exe";
                // A timestamped temp log name; it and its .err companion are deleted first if
                // present.
                _outFile = Path.Combine(Path.GetTempPath(), "mes_backup_ui_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
                string errFile = _outFile + ".err";
                TryDelete(_outFile);
                TryDelete(errFile);
                // GetSafePath returns a drive root as "E:\". Inside a quoted argument, a backslash
                // right before the closing quote would escape it, so the root is passed as "E:\\"
                // to keep the quote intact.
                string argPath = path.EndsWith("\\") ? path + "\\" : path;
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = ps;
                psi.Arguments = "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + script +
                    "\" -BackupDir \"" + argPath + "\" -KeepDaysParam " + keep;
                psi.WorkingDirectory = _workDir;
                // Redirecting output requires UseShellExecute to be false; CreateNoWindow keeps
                // the console hidden.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                _backupProc = new Process();
                _backupProc.StartInfo = psi;
                _backupProc.EnableRaisingEvents = true;
                // Standard output and error share one handler, so their lines reach the log in
                // arrival order.
                _backupProc.OutputDataReceived += new DataReceivedEventHandler(OnBackupOutput);
                _backupProc.ErrorDataReceived += new DataReceivedEventHandler(OnBackupOutput);
                if (!_backupProc.Start())
                {
                    throw new Exception("无法启动备份进程");
                }
                // Asynchronous reading can begin only after Start; from here OnBackupOutput
                // receives lines on a background thread.
                _backupProc.BeginOutputReadLine();
                _backupProc.BeginErrorReadLine();
                _running = true;
                _startedAt = DateTime.Now;
                _selectedPath = path;
                _btnBackup.Enabled = false;
                // The folder cannot change during the run, because polling scans it.
                _btnBrowse.Enabled = false;
                // The bar stays in marquee mode until OnPoll can compute a percentage.
                _bar.Style = ProgressBarStyle.Marquee;
                _bar.Value = 0;
                SetLog(new string[] { "开始备份到: " + path });
                if (_dbBytes > 0)
                    AppendLog("库数据约 " + Gb(_dbBytes) + " GB，采用边导出边压缩，请耐心等待，勿拔盘");
                SetRun("正在备份，数据量大时可能需要较长时间...", Theme.Warn);
                _poll.Start();
            }
            catch (Exception ex)
            {
                SetRun(ex.Message, Theme.Bad);
                _btnBackup.Enabled = true;
            }
        }

        /// <summary>
        /// Called on a background thread for each line. A null or empty Data is ignored, and null
        /// also marks the end of a stream.
        /// </summary>
        private void OnBackupOutput(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            // BeginInvoke requires the window handle. Output arriving after the form is gone is
            // dropped.
            try
            {
                BeginInvoke(new Action(delegate { AppendLog(e.Data); }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Updates progress from the backup folder, then checks whether the process has ended. When
        /// it has, it restores the buttons and reports success or failure.
        /// </summary>
        private void OnPoll(object sender, EventArgs e)
        {
            if (!_running) return;
            long bytes;
            string name;
            GetWrittenBackup(_selectedPath, out bytes, out name);
            // Shows a percentage only once the database size is known and more than 1 KB is on
            // disk. With a 2 GB database and a 500 MB file, 500/2048 gives 24 %. The result is
            // clamped to 2–99, so the bar never reads full before exit.
            if (_dbBytes > 0 && bytes > 1024)
            {
                _bar.Style = ProgressBarStyle.Continuous;
                int pct = (int)Math.Max(2, Math.Min(99, bytes * 100 / _dbBytes));
                _bar.Value = pct;
            }
            // Updated on every tick, even while nothing has been written yet (0.0 MB).
            _progHint.Text = "已写入 " + Mb(bytes) + " MB" +
                (string.IsNullOrEmpty(name) ? "" : "（" + name + "）") + "，请勿拔盘";

            // Works on a local copy of the process reference; a null reference is treated as
            // already finished.
            Process p = _backupProc;
            bool exited = false;
            int code = -1;
            if (p == null)
            {
                exited = true;
            }
            else
            {
                try
                {
                    // Refresh discards cached process information before HasExited is read.
                    p.Refresh();
                    exited = p.HasExited;
                    if (exited)
                    {
                        // Exit-code read failures leave the code at -1, which the success rule
                        // below treats as unknown.
                        try { p.WaitForExit(500); } catch { }
                        try { code = p.ExitCode; } catch { code = -1; }
                    }
                }
                catch
                {
                    // Any exception while querying the process ends the run as if the process had
                    // exited.
                    exited = true;
                }
            }
            if (!exited) return;
            _poll.Stop();
            _running = false;
            _btnBackup.Enabled = true;
            _btnBrowse.Enabled = true;
            _bar.Style = ProgressBarStyle.Continuous;
            bool fileOk = TestBackupFileOk(_selectedPath, _startedAt);
            // The run counts as successful if the exit code is 0, or, only when the exit code could
            // not be read, if a fresh backup file exists.
            bool ok = code == 0 || (code < 0 && fileOk);

            if (ok)
            {
                _bar.Value = 100;
                // Scans the folder again so the final message shows the finished file's size and
                // name.
                GetWrittenBackup(_selectedPath, out bytes, out name);
                _progHint.Text = "完成，文件约 " + Mb(bytes) + " MB：" + (name ?? "");
                AppendLog("备份完成");
                SetRun("备份完成", Theme.Ok);
            }
            else
            {
                string msg = "备份失败，退出码 " + (code < 0 ? "未知" : code.ToString());
                AppendLog(msg);
                SetRun(msg, Theme.Bad);
            }
            // The field is cleared before Dispose, so no later handler can reach a disposed
            // process.
            _backupProc = null;
            if (p != null)
            {
                try { p.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Asks for confirmation only while a backup runs. Choosing No cancels the close and leaves
        /// the backup running; otherwise the timer stops and any live process tree is killed.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (_running)
            {
                DialogResult r = MessageBox.Show(this,
                    "备份正在进行，关闭窗口会中断备份。确定退出吗？",
                    "MES 数据库备份", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            _poll.Stop();
            Process p = _backupProc;
            _backupProc = null;
            if (p != null)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        // Ends the whole tree rooted at the PowerShell process, so child processes
                        // it started are stopped too.
                        KillProcessTree(p.Id);
                    }
                }
                catch { }
                try { p.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Reports the newest file matching mes_cloud_*.sql.gz*, which also matches names with a
        /// suffix after .gz. The first file by newest write time whose name lacks ".tmp" is chosen;
        /// if all contain it, the newest overall is used. With only x.sql.gz.tmp present, that file
        /// is reported. Errors leave 0 bytes and an empty name.
        /// </summary>
        private static void GetWrittenBackup(string dir, out long bytes, out string name)
        {
            bytes = 0;
            name = "";
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                List<FileInfo> files = new List<FileInfo>(new DirectoryInfo(dir).GetFiles("mes_cloud_*.sql.gz*"));
                files.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });
                FileInfo pick = null;
                foreach (FileInfo f in files)
                {
                    if (f.Name.IndexOf(".tmp", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    pick = f;
                    break;
                }
                if (pick == null && files.Count > 0) pick = files[0];
                if (pick != null)
                {
                    name = pick.Name;
                    bytes = pick.Length;
                }
            }
            catch { }
        }

        /// <summary>
        /// Only names ending exactly in .sql.gz count. The newest by write time must be over 100
        /// bytes and written no earlier than two minutes before the start. For a 10:00 start, a
        /// file written at 09:59 passes and one at 09:57 fails. Any I/O error yields false.
        /// </summary>
        private static bool TestBackupFileOk(string dir, DateTime started)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            try
            {
                FileInfo latest = null;
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("mes_cloud_*.sql.gz"))
                {
                    if (latest == null || f.LastWriteTime > latest.LastWriteTime) latest = f;
                }
                if (latest == null || latest.Length <= 100) return false;
                if (latest.LastWriteTime < started.AddMinutes(-2)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Throws for blank input or for anything not starting with a drive letter and a backslash,
        /// after trimming spaces and quotes. GetFullPath resolves ".." segments. A drive root
        /// becomes an uppercase root such as "E:\"; other paths lose trailing backslashes, so
        /// "d:\a\..\b\" gives "d:\b".
        /// </summary>
        private static string GetSafePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new Exception("请先选择保存位置");
            string p = path.Trim().Trim(new char[] { '"' });
            if (!Regex.IsMatch(p, @"^[A-Za-z]:\\")) throw new Exception("只允许本机磁盘路径");
            string full = Path.GetFullPath(p);
            if (Regex.IsMatch(full, @"^[A-Za-z]:\\?$")) return Char.ToUpperInvariant(full[0]) + @":\";
            return full.TrimEnd(new char[] { '\\' });
        }

        /// <summary>
        /// Returns 0 for an invalid path, a drive that is not ready, or any error; callers treat 0
        /// as unknown free space.
        /// </summary>
        private static long GetFreeBytes(string path)
        {
            try
            {
                string safe = GetSafePath(path);
                string root = Path.GetPathRoot(safe);
                DriveInfo d = new DriveInfo(root);
                if (d.IsReady) return d.AvailableFreeSpace;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Runs taskkill with /T for the child tree and /F to force it, waits up to five seconds,
        /// and ignores every failure.
        /// </summary>
        private static void KillProcessTree(int pid)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "taskkill";
                psi.Arguments = "/PID " + pid + " /T /F";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                using (Process k = Process.Start(psi))
                {
                    if (k != null) k.WaitForExit(5000);
                }
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Binary units with fixed decimals: 1610612736 bytes gives "1.50" GB, and 1572864 bytes
        /// gives "1.5" MB.
        /// </summary>
        private static string Gb(long n) { return (n / 1073741824.0).ToString("0.00"); }
        private static string Mb(long n) { return (n / 1048576.0).ToString("0.0"); }

        private void SetCfg(string text, Color color)
        {
            _cfgStatus.Text = text ?? "";
            _cfgStatus.ForeColor = color;
        }

        private void SetRun(string text, Color color)
        {
            _runStatus.Text = text ?? "";
            _runStatus.ForeColor = color;
        }

        /// <summary>
        /// Replaces the log with the given lines, or restores the placeholder for null or empty
        /// input, then scrolls to the end.
        /// </summary>
        private void SetLog(string[] lines)
        {
            _log.Text = (lines != null && lines.Length > 0) ? string.Join(Environment.NewLine, lines) : "等待操作…";
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }

        /// <summary>
        /// Clears the placeholder before the first real line. Past 60000 characters only the last
        /// 40000 are kept, so a 60010-character log drops its first 20010.
        /// </summary>
        private void AppendLog(string line)
        {
            if (_log.Text == "等待操作…" || _log.Text == "等待操作...") _log.Text = "";
            if (_log.TextLength > 60000) _log.Text = _log.Text.Substring(_log.TextLength - 40000);
            _log.AppendText(line + Environment.NewLine);
        }
    }
}
