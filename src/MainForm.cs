/*
 * Scans the machine's HTTPS certificate bindings, lets the user pick a downloaded certificate zip,
 * file or folder, and applies or rolls back the update. The engine calls it makes (Engine.Scan,
 * CertSource.Load, Engine.Match, Engine.Apply and Engine.Rollback) run on a background thread
 * through Run. Results come back to the window through UI, and Fill then redraws the grid from the
 * shared entries list. Grid row i always mirrors entries[i], so entries must be replaced before
 * Fill runs. Log messages from the engine arrive through the ILog methods at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarlaZa
{
	// 主視窗：掃描 IIS https 憑證繫結 → 選擇從 MELVEDOR 網站下載的 zip → 更新(連同中繼鏈) → 備份可還原
	internal sealed class MainForm : Form, ILog
	{
		/// <summary>
		/// Used as the caption of every message box as well as the window title.
		/// </summary>
		public const string Title = "MELVEDOR SSL 憑證鏈離線更新工具(IIS)";
		/// <summary>
		/// The {0} placeholder takes the current certificate's decimal serial from
		/// CertSource.SerialDec. The form only displays the result or copies it to the clipboard.
		/// </summary>
		public const string DownloadUrl = "https://ssl2.melvedor.com.tw/NCWebSSL/cert.htm?sn={0}&type=zip";

		/// <summary>
		/// Shared by most controls. SetStatus relies on this to know which font it must not
		/// dispose.
		/// </summary>
		private readonly Font baseFont;
		private readonly Label status = new Label();
		private readonly DataGridView grid = new DataGridView();
		private readonly Label urlLabel = new Label();
		private readonly Button copyUrl = new Button();
		private readonly TextBox sourceBox = new TextBox();
		private readonly Button browseFile = new Button(), browseDir = new Button(), rescan = new Button(),
			apply = new Button(), rollback = new Button(), help = new Button();
		private readonly TextBox logBox = new TextBox();

		/// <summary>
		/// Replaced as a whole by ScanNow on the worker thread. Fill must run afterwards so that
		/// row indices match the list again.
		/// </summary>
		private List<Entry> entries = new List<Entry>();
		/// <summary>
		/// Stays null until a source has been loaded. While it is null, DoApply refuses to run and
		/// Fill shows the waiting state.
		/// </summary>
		private CertSource source;
		/// <summary>
		/// Set by Run on the UI thread and cleared by the worker in its finally block. A Run call
		/// made while it is set is silently dropped.
		/// </summary>
		private bool busy;

		public MainForm(string presetSource)
		{
			baseFont = new Font(PickFont(), 13f);
			Font = baseFont;
			Text = Title + " — 本工具無連網功能";
			AutoScaleMode = AutoScaleMode.Dpi;
			StartPosition = FormStartPosition.CenterScreen;
			var wa = Screen.PrimaryScreen.WorkingArea;
			// The window is clamped to the working area. If the screen is smaller than 1500x1000
			// it opens maximized instead.
			Size = new Size(Math.Min(1500, wa.Width), Math.Min(1000, wa.Height));
			MinimumSize = new Size(Math.Min(900, wa.Width), Math.Min(650, wa.Height));
			if (wa.Width < 1500 || wa.Height < 1000) WindowState = FormWindowState.Maximized;

			var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
			root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			root.Controls.Add(Banner(), 0, 0);
			root.Controls.Add(Body(), 0, 1);
			Controls.Add(root);

			rescan.Click += (s, e) => Run(ScanNow);
			browseFile.Click += (s, e) => ChooseFile();
			browseDir.Click += (s, e) => ChooseDir();
			apply.Click += (s, e) => DoApply();
			rollback.Click += (s, e) => DoRollback();
			help.Click += (s, e) => ShowHelp();
			copyUrl.Click += (s, e) => CopyUrl();
			grid.SelectionChanged += (s, e) => UpdateUrl();
			// A checkbox cell raises CellValueChanged only after its edit is committed. Committing
			// as soon as the cell turns dirty lets a tick reach entries immediately.
			grid.CurrentCellDirtyStateChanged += (s, e) =>
			{
				if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
			};
			grid.CellValueChanged += (s, e) =>
			{
				// Header clicks arrive with row -1, and only column 0 (the checkbox) is copied
				// back to Entry.Selected.
				if (e.RowIndex >= 0 && e.ColumnIndex == 0 && e.RowIndex < entries.Count)
					entries[e.RowIndex].Selected = Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value);
			};

			Info("本工具程式無連網功能：不會連線到任何網站或伺服器，私鑰不會被讀取、匯出或複製。");
			Info("步驟：① 確認下方列出的 IIS 憑證繫結 → ② 選擇從 MELVEDOR 網站下載的憑證 zip 檔 → ③ 按「開始更新」。");

			// Scanning waits until the window is visible so status and log output show on screen.
			// Without admin rights the scan still runs, and ScanNow then leaves this warning in
			// place.
			Shown += (s, e) =>
			{
				if (!Engine.IsAdmin())
					SetStatus(false, "× 沒有系統管理員權限：請在本程式上按右鍵 →「以系統管理員身分執行」");
				Run(() =>
				{
					ScanNow();
					if (presetSource != null)
					{
						// The preset source is loaded after ScanNow in the same worker action, so
						// MatchNow sees the freshly scanned entries.
						source = CertSource.Load(presetSource, this);
						UI(() => sourceBox.Text = presetSource);
						MatchNow();
					}
				});
			};
		}

		/// <summary>
		/// A Font built from a family that is not installed falls back to a substitute whose Name
		/// differs. Comparing Name therefore tells whether the family exists; if none match, the
		/// system default is used.
		/// </summary>
		private static string PickFont()
		{
			string[] names = { "Microsoft JhengHei UI", "Microsoft JhengHei", "微軟正黑體", "PMingLiU" };
			foreach (string n in names)
			{
				using (var f = new Font(n, 12f))
					if (f.Name == n) return n;
			}
			return SystemFonts.DefaultFont.Name;
		}

		private Control Banner()
		{
			var p = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = Color.FromArgb(0x0B, 0x6E, 0x4F),
				Padding = new Padding(20, 14, 20, 14),
				AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
			};
			var title = new Label
			{
				Text = "本工具程式無連網功能，無須擔心金鑰外洩", ForeColor = Color.White,
				Font = new Font(baseFont.FontFamily, 22f, FontStyle.Bold),
				AutoSize = true, Dock = DockStyle.Top,
			};
			var sub = new Label
			{
				Text = "所有處理都在這台電腦上完成，不會連線到任何網站或伺服器；私鑰不會被讀取、匯出或複製。",
				ForeColor = Color.FromArgb(0xE6, 0xF4, 0xEC),
				Font = new Font(baseFont.FontFamily, 13f),
				AutoSize = true, Dock = DockStyle.Top,
				Padding = new Padding(0, 6, 0, 0),
			};
			p.Controls.Add(sub);
			p.Controls.Add(title);   // 後加者在上
			return p;
		}

		private Control Body()
		{
			// Rows: 0 holds the heading, status and rescan; 1 the grid; 2 the URL bar; 3 the
			// source picker; 4 the hint; 5 the actions; 6 the log.
			var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(16, 8, 16, 8) };
			t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

			t.Controls.Add(Bold("① IIS 憑證繫結"), 0, 0);
			status.AutoSize = true;
			status.Anchor = AnchorStyles.Left;
			status.Text = "掃描中…";
			t.Controls.Add(status, 1, 0);
			rescan.Text = "重新掃描";
			rescan.AutoSize = true;
			t.Controls.Add(rescan, 2, 0);

			grid.Dock = DockStyle.Fill;
			grid.AllowUserToAddRows = false;
			grid.AllowUserToDeleteRows = false;
			grid.RowHeadersVisible = false;
			grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			grid.MultiSelect = false;
			grid.BackgroundColor = SystemColors.Window;
			grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			grid.RowTemplate.Height = 36;
			grid.ColumnHeadersHeight = 38;
			grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			// Column 0 is the only editable column, and the CellValueChanged handler depends on
			// that index.
			grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "更新", FillWeight = 7f });
			foreach (var c in new[]
			{
				Tuple.Create("繫結", 18f), Tuple.Create("站台 / 程式", 16f), Tuple.Create("網域(CN)", 18f),
				Tuple.Create("目前到期日", 11f), Tuple.Create("新憑證狀態", 34f),
			})
				grid.Columns.Add(new DataGridViewTextBoxColumn
				{
					HeaderText = c.Item1, FillWeight = c.Item2, ReadOnly = true,
				});
			grid.MinimumSize = new Size(0, 220);
			t.Controls.Add(grid, 0, 1);
			t.SetColumnSpan(grid, 3);
			t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			// Row 0 (heading and status) sizes to content. Row 1 holds the grid at a fixed 230 px,
			// just above its 220 px minimum height.
			t.RowStyles.Add(new RowStyle(SizeType.Absolute, 230f));

			var urlBar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
			copyUrl.Text = "複製下載網址";
			copyUrl.AutoSize = true;
			urlLabel.AutoSize = true;
			urlLabel.ForeColor = Color.DimGray;
			urlLabel.Padding = new Padding(0, 8, 0, 0);
			urlBar.Controls.Add(copyUrl);
			urlBar.Controls.Add(urlLabel);
			t.Controls.Add(urlBar, 0, 2);
			t.SetColumnSpan(urlBar, 3);

			t.Controls.Add(Bold("② 新憑證 zip 檔"), 0, 3);
			sourceBox.ReadOnly = true;
			sourceBox.Dock = DockStyle.Fill;
			t.Controls.Add(sourceBox, 1, 3);
			var pick = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
			browseFile.Text = "選擇檔案…";
			browseFile.AutoSize = true;
			browseDir.Text = "選擇資料夾…";
			browseDir.AutoSize = true;
			pick.Controls.Add(browseFile);
			pick.Controls.Add(browseDir);
			t.Controls.Add(pick, 2, 3);
			var hint = new Label
			{
				Text = "可選擇從 MELVEDOR 網站下載的 zip 檔，或放了 zip / 憑證檔的資料夾(多個網域可放在同一個資料夾)。",
				AutoSize = true, ForeColor = Color.DimGray,
			};
			t.Controls.Add(hint, 1, 4);
			t.SetColumnSpan(hint, 2);

			t.Controls.Add(Bold("③ 更新"), 0, 5);
			var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
			apply.Text = "開始更新";
			apply.AutoSize = true;
			apply.Font = new Font(baseFont, FontStyle.Bold);
			rollback.Text = "還原上次更新";
			rollback.AutoSize = true;
			help.Text = "使用說明";
			help.AutoSize = true;
			actions.Controls.Add(apply);
			actions.Controls.Add(rollback);
			actions.Controls.Add(help);
			t.Controls.Add(actions, 1, 5);
			t.SetColumnSpan(actions, 2);

			var logGroup = new GroupBox { Text = "執行紀錄", Dock = DockStyle.Fill };
			logBox.Multiline = true;
			logBox.ReadOnly = true;
			logBox.ScrollBars = ScrollBars.Vertical;
			logBox.Dock = DockStyle.Fill;
			logBox.BackColor = SystemColors.Window;
			logGroup.Controls.Add(logBox);
			t.Controls.Add(logGroup, 0, 6);
			t.SetColumnSpan(logGroup, 3);
			// Row styles are applied by index, so these must come after the two added earlier.
			// That leaves the percent style for row 6, and the log takes the remaining height.
			for (int rw = 2; rw <= 5; rw++) t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			return t;
		}

		private Label Bold(string s)
		{
			return new Label
			{
				Text = s, AutoSize = true, Font = new Font(baseFont, FontStyle.Bold),
				Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 8, 6),
			};
		}

		// ---- 動作 ----

		private void ScanNow()
		{
			// Runs on the worker thread, and only the grid and status work is posted to the UI.
			// The status is set only for admins, so the non-admin warning stays visible.
			var list = Engine.Scan(this);
			entries = list;
			// New entries are re-matched against an already loaded source so their readiness
			// survives a rescan.
			if (source != null) Engine.Match(entries, source, this);
			UI(() =>
			{
				Fill();
				if (Engine.IsAdmin())
					SetStatus(list.Count > 0, list.Count > 0
						? "√ 偵測到 " + list.Count + " 筆 https 憑證繫結(預設只勾選 IIS 的繫結)"
						: "× 這台電腦沒有任何 https 憑證繫結");
			});
		}

		/// <summary>
		/// Expects source to be non-null; it is called only after a load.
		/// </summary>
		private void MatchNow()
		{
			Engine.Match(entries, source, this);
			UI(Fill);
		}

		private void ChooseFile()
		{
			using (var dlg = new OpenFileDialog())
			{
				dlg.Title = "請選擇從 MELVEDOR 網站下載的憑證 zip 檔";
				dlg.Filter = "憑證 zip 檔或憑證檔|*.zip;*.cer;*.crt;*.pem;*.p7b|所有檔案|*.*";
				if (dlg.ShowDialog(this) == DialogResult.OK) LoadSource(dlg.FileName);
			}
		}

		private void ChooseDir()
		{
			using (var dlg = new FolderBrowserDialog { Description = "請選擇放了 MELVEDOR 憑證 zip 檔的資料夾" })
			{
				if (dlg.ShowDialog(this) == DialogResult.OK) LoadSource(dlg.SelectedPath);
			}
		}

		private void LoadSource(string path)
		{
			// The path is shown at once, while loading and matching happen on the worker thread.
			sourceBox.Text = path;
			Run(() =>
			{
				source = CertSource.Load(path, this);
				MatchNow();
			});
		}

		private void DoApply()
		{
			if (source == null)
			{
				MessageBox.Show(this, "請先完成 ② 選擇新憑證 zip 檔。", Title);
				return;
			}
			// Only rows that are both ticked and Ready are applied. Ready also decides in Fill
			// whether a row's checkbox can be edited.
			var doing = entries.Where(x => x.Selected && x.Ready).ToList();
			if (doing.Count == 0)
			{
				MessageBox.Show(this, "沒有需要更新的項目(請確認表格中「新憑證狀態」欄位與勾選)。", Title);
				return;
			}
			var msg = new StringBuilder("即將更新以下憑證繫結：\n\n");
			foreach (var x in doing)
			{
				msg.Append("・").Append(x.Binding.Key).Append("(").Append(x.Label).Append(")\n");
				if (x.HashChange)
					msg.Append("    憑證 ").Append(CertSource.Cn(x.Current)).Append("：到期 ")
						.Append(CertSource.Date(x.Current.NotAfter)).Append(" → ").Append(CertSource.Date(x.NewCert.NotAfter)).Append("\n");
				if (!x.HashChange) msg.Append("    憑證不變，調整存放區後重新套用繫結\n");
				if (x.MissingInter.Count > 0)
					msg.Append("    安裝中繼憑證 ").Append(x.MissingInter.Count).Append(" 張\n");
				if (x.Fixes.Count > 0)
				{
					msg.Append("    為了讓 IIS 送出完整憑證鏈(Apple 裝置需要)：\n");
					foreach (var f in x.Fixes)
						msg.Append("      ・").Append(f.Untrust
							? "移到「沒有信任的憑證」：自簽的 "
							: "從「" + StoreFix.StoreLabel(f.Store) + "」移除舊的 ")
							.Append(CertSource.Cn(f.Cert))
							.Append("(簽發者 ").Append(CertSource.IssuerCn(f.Cert))
							.Append("，到期 ").Append(CertSource.Date(f.Cert.NotAfter)).Append(")\n");
				}
			}
			// Only the first entry with a missing root supplies the name shown, even if several
			// entries lack one.
			if (doing.Any(x => x.RootMissing))
				msg.Append("\n另外會安裝根憑證「").Append(CertSource.Cn(doing.First(x => x.RootMissing).Root))
					.Append("」到「受信任的根憑證授權單位」。\n");
			msg.Append("\n原本的憑證會保留在存放區；被移動或移除的憑證會先備份到工具旁的 _backup，可隨時按「還原上次更新」全部放回原處。\n"
				+ "不需要重新啟動 IIS，新的連線會立即使用新憑證。\n\n是否繼續？");
			if (MessageBox.Show(this, msg.ToString(), "確認更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
				!= DialogResult.Yes) return;

			// On failure the bindings are rescanned so the grid shows their current state. The
			// exception is then rethrown with a prefix, and Run's catch logs it and shows it.
			Run(() =>
			{
				string backup;
				try
				{
					backup = Engine.Apply(entries, this);
				}
				catch (Exception ex)
				{
					ScanNow();
					throw new Exception("更新失敗，已切回原本的憑證。\n" + ex.Message);
				}
				// The path returned by Engine.Apply is shown so the user can find the backup
				// record.
				ScanNow();
				UI(() => MessageBox.Show(this, "更新完成，新的連線會立即使用新的憑證鏈(不需要重新啟動 IIS)。\n\n"
					+ "如需還原，請按「還原上次更新」。\n備份紀錄：" + backup, Title));
			});
		}

		private void DoRollback()
		{
			// A null result means there is no record to restore. The confirmation shows only the
			// file name of the backup.
			var b = Engine.LatestBackup();
			if (b == null) { MessageBox.Show(this, "這台電腦沒有本工具的更新紀錄。", Title); return; }
			if (MessageBox.Show(this, "要將憑證繫結切回 " + Path.GetFileName(b) + " 記錄的原本憑證嗎？", "確認還原",
				MessageBoxButtons.YesNo) != DialogResult.Yes) return;
			Run(() =>
			{
				Engine.Rollback(b, this);
				ScanNow();
				UI(() => MessageBox.Show(this, "已還原為原本的憑證。", Title));
			});
		}

		private void ShowHelp()
		{
			var f = new Form
			{
				Text = "使用說明", Size = new Size(1100, 800),
				StartPosition = FormStartPosition.CenterParent, Font = baseFont,
			};
			f.Controls.Add(new TextBox
			{
				Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
				Dock = DockStyle.Fill, Text = Program.Help(), BackColor = SystemColors.Window,
			});
			using (f) f.ShowDialog(this);
		}

		/// <summary>
		/// Maps the current grid row to entries by index. With no current row, the single entry is
		/// used when there is exactly one; otherwise the result is null.
		/// </summary>
		private Entry Selected()
		{
			if (grid.CurrentRow != null && grid.CurrentRow.Index < entries.Count)
				return entries[grid.CurrentRow.Index];
			return entries.Count == 1 ? entries[0] : null;
		}

		private void UpdateUrl()
		{
			var e = Selected();
			urlLabel.Text = e != null && e.Current != null
				? "下載網址(請在可上網的電腦開啟)：" + string.Format(DownloadUrl, CertSource.SerialDec(e.Current))
				: "選取上方的繫結後，可複製該憑證的下載網址，到可上網的電腦下載 zip 檔。";
		}

		private void CopyUrl()
		{
			var e = Selected();
			if (e == null || e.Current == null)
			{
				MessageBox.Show(this, "請先在表格中選取一筆繫結。", Title);
				return;
			}
			var u = string.Format(DownloadUrl, CertSource.SerialDec(e.Current));
			// Runs on the UI thread as a click handler, which Clipboard needs.
			Clipboard.SetText(u);
			Info("已複製下載網址到剪貼簿：" + u);
		}

		// ---- UI ----

		private void Fill()
		{
			// The state text is chosen in a fixed order: an error beats a missing source, then
			// up-to-date, then no new certificate, then ready. For example, an entry with an Error
			// still shows the error after a source is loaded.
			grid.Rows.Clear();
			foreach (var e in entries)
			{
				string state;
				if (e.Error != null) state = "× " + e.Error;
				else if (source == null) state = "等待選擇新憑證 zip 檔";
				else if (e.UpToDate) state = "√ 已是最新，不需更新";
				else if (e.NewCert == null) state = "— " + e.Note;
				else state = "√ " + e.Note + "，新到期日 " + CertSource.Date(e.NewCert.NotAfter);
				// The box is ticked only when the entry is both Ready and Selected. Entries that
				// are not Ready get a read-only cell so they cannot be ticked.
				int row = grid.Rows.Add(e.Ready && e.Selected,
					e.Binding.Key, e.Label,
					e.Current == null ? "" : CertSource.Cn(e.Current),
					e.Current == null ? "" : CertSource.Date(e.Current.NotAfter),
					state);
				grid.Rows[row].Cells[0].ReadOnly = !e.Ready;
			}
			UpdateUrl();
		}

		private void SetStatus(bool ok, string text)
		{
			status.ForeColor = ok ? Color.FromArgb(0x2E, 0x7D, 0x32) : Color.FromArgb(0xC6, 0x28, 0x28);
			var old = status.Font;
			status.Font = new Font(baseFont, ok ? FontStyle.Regular : FontStyle.Bold);
			// Until a font is assigned, status.Font returns the parent's inherited font, and
			// disposing that would break the parent. Only fonts this method created earlier are
			// disposed.
			if (old != status.Parent.Font) old.Dispose();
			status.Text = text;
		}

		private void Run(Action a)
		{
			// Called only from the UI thread (click handlers and Shown), so the check and the set
			// do not race with each other.
			if (busy) return;
			busy = true;
			SetButtons();
			// Any exception is logged and shown in a box. The finally block always clears busy and
			// re-enables the buttons through UI.
			var t = new Thread(() =>
			{
				try { a(); }
				catch (Exception ex)
				{
					Error(ex.Message);
					UI(() => MessageBox.Show(this, ex.Message, "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error));
				}
				finally { busy = false; UI(() => SetButtons()); }
			});
			// As a background thread it does not keep the process alive after the window closes.
			t.IsBackground = true;
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
		}

		private void SetButtons()
		{
			// Help is left out of this list, so it stays usable while work runs.
			foreach (var b in new[] { rescan, browseFile, browseDir, apply, rollback, copyUrl })
				b.Enabled = !busy;
		}

		private void UI(Action a)
		{
			// Calls after disposal are dropped. BeginInvoke posts without waiting, so the worker
			// continues, and calls made on the UI thread run inline.
			if (IsDisposed) return;
			if (InvokeRequired) BeginInvoke(a);
			else a();
		}

		private void Append(string prefix, string m)
		{
			// The time is taken when the message is logged, not when the UI thread appends it.
			string time = DateTime.Now.ToString("HH:mm:ss");
			UI(() =>
			{
				// CR characters are removed so that CRLF text splits on LF alone. Each line then
				// gets its own timestamp and prefix.
				foreach (var ln in m.Replace("\r", "").Split('\n'))
					logBox.AppendText("[" + time + "] " + prefix + ln + Environment.NewLine);
			});
		}

		/// <summary>
		/// These ILog methods may be called from any thread, because Append routes them through UI.
		/// </summary>
		public void Info(string m) { Append("", m); }
		public void Warn(string m) { Append("警告：", m); }
		public void Error(string m) { Append("錯誤：", m); }
	}
}
