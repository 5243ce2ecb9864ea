/*
 * A progress window runs one of three jobs, chosen by the mode passed to the constructor and
 * started from OnShown. INSTALL asks for a folder, stores it in
 * Configure.Instance.ClientInstallFolder and reports success through DialogResult. The two update
 * modes start a Download whose OnProgress callback moves the progress bar. When the download
 * completes, the callback either extracts the client zip or swaps the launcher executable, then
 * closes the form. Abort runs from the Stop button or from an aborted download and is guarded by
 * the shared Program.isDownloadAbort flag.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace WinHeroLauncher {
	/// <summary>
	/// ランチャー画面(インストール、ランチャー更新、ゲーム更新)
	/// </summary>
	public class FrmMain : Form {
		public enum EMODE {
			INSTALL,
			LAUNCHUPDATE,
			GAMEUPDATE
		}

		/// <summary>
		/// Fixed for the form's lifetime; it picks both what OnShown starts and which completion
		/// path OnProgress takes.
		/// </summary>
		private readonly EMODE mode;
		private Download download;
		private Label lblMessage;
		private ProgressBar progressBar;
		private Button btnStop;

		public FrmMain(EMODE mode) {
			this.mode = mode;
			InitializeComponent();
		}

		private void InitializeComponent() {
			lblMessage = new Label { Location = new Point(12, 12), Size = new Size(360, 20) };
			progressBar = new ProgressBar { Location = new Point(12, 40), Size = new Size(360, 23) };
			btnStop = new Button { Location = new Point(297, 72), Size = new Size(75, 23), Text = CustomString.StopButtonText };
			btnStop.Click += (s, e) => Abort();
			Controls.AddRange(new Control[] { lblMessage, progressBar, btnStop });
			ClientSize = new Size(384, 107);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = CustomString.AppName;
		}

		/// <summary>
		/// This runs once the window is displayed, so the folder dialog opened below has a visible
		/// owner.
		/// </summary>
		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			switch (mode) {
			case EMODE.INSTALL:
				SelectInstallFolder();
				break;
			case EMODE.LAUNCHUPDATE:
				StartDownload(CustomString.Msg_LuncherDownloading, CustomString.LuncherURL);
				break;
			case EMODE.GAMEUPDATE:
				StartDownload(CustomString.Msg_ClientDownliading, CustomString.ClientURL);
				break;
			}
		}

		private void SelectInstallFolder() {
			using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = CustomString.Msg_SelectInstallFolder }) {
				if (dlg.ShowDialog(this) == DialogResult.OK) {
					Configure.Instance.ClientInstallFolder = Path.Combine(dlg.SelectedPath, CustomString.AppFolder);
					Directory.CreateDirectory(Configure.Instance.ClientInstallFolder);
					DialogResult = DialogResult.OK;
				}
			}
			// The form closes whether or not a folder was chosen; on cancel DialogResult keeps its
			// default, so the caller sees a result other than OK.
			Close();
		}

		private void StartDownload(string message, string url) {
			lblMessage.Text = message;
			download = new Download();
			download.Start(url, OnProgress);
		}

		private void OnProgress(Download d, Download.ProgressArg pa) {
			// With current 50, end 200 and Maximum 100 the bar is set to 50*100/200 = 25; an end
			// of 0 leaves the bar unchanged and avoids dividing by zero.
			if (pa.end > 0) {
				progressBar.Value = (int)(pa.current * progressBar.Maximum / pa.end);
			}
			if (pa.isAbort) {
				Abort();
			} else if (pa.isComp) {
				// LAUNCHUPDATE takes the else branch; INSTALL never starts a download, so it never
				// reaches this point.
				if (mode == EMODE.GAMEUPDATE) {
					InstallClient(d.downloadFile);
				} else {
					ReplaceLauncher(d.downloadFile);
				}
				Close();
			}
		}

		private void Abort() {
			// Makes Abort act once: a Stop click and an aborted progress report do not show two
			// messages. The flag is process-wide, so later calls return until something resets it.
			if (Program.isDownloadAbort) {
				return;
			}
			Program.isDownloadAbort = true;
			download?.Dispose();
			MessageBox.Show(CustomString.Msg_DownloadAbort, CustomString.AppName);
			Close();
		}

		private void InstallClient(string zipFile) {
			lblMessage.Text = CustomString.Msg_Installing;
			// Repaints the label now, before the extraction below keeps this method busy.
			lblMessage.Refresh();
			try {
				using (ZipArchive zip = ZipFile.OpenRead(zipFile)) {
					foreach (ZipArchiveEntry entry in zip.Entries) {
						// An entry such as "../x.dll" resolves above the client folder and fails
						// the prefix test.
						string path = Path.GetFullPath(Path.Combine(CustomString.ClientDirectory, entry.FullName));
						if (!path.StartsWith(Path.GetFullPath(CustomString.ClientDirectory), StringComparison.Ordinal)) {
							// クライアントフォルダの外を指すエントリは壊れたファイルとして扱う。
							throw new InvalidDataException(entry.FullName);
						}
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						// Directory entries have an empty Name, so they only get the folder
						// created above.
						if (entry.Name.Length > 0) {
							// net48のExtractToDirectoryは上書きできないため、1ファイルずつ上書きする。
							entry.ExtractToFile(path, true);
						}
					}
				}
				// The version is recorded only after every entry has been extracted; a broken zip
				// throws before reaching this, and a null result leaves the local version file as
				// it was.
				MetaVersionInfo mv = Download.MetaVersionCheck(CustomString.ClientVerURL);
				if (mv != null) {
					new VersionInfo() {
						master_version = {
							major = mv.StandaloneWindows64.major,
							minor = mv.StandaloneWindows64.minor,
							revision = mv.StandaloneWindows64.revision
						}
					}.WriteJson(CustomString.ClientVerLocal);
				}
			} catch (InvalidDataException) {
				// Only InvalidDataException is caught, which covers a file that is not a valid zip
				// and the folder check above; any other exception propagates.
				MessageBox.Show(CustomString.Msg_DownloadFileBroken, CustomString.AppName);
			}
			// Runs after success or after the caught failure, but not when some other exception
			// escapes.
			File.Delete(zipFile);
		}

		private void ReplaceLauncher(string newLauncher) {
			// 実行中のexeは上書きできないが名前は変えられるので、先に退避する。
			string exe = Application.ExecutablePath;
			// Clears the previous update's leftover, because File.Move throws when the destination
			// already exists.
			File.Delete(exe + ".old");
			File.Move(exe, exe + ".old");
			File.Move(newLauncher, exe);
			// 新しいランチャーは-pidでこのプロセスの終了を待つ。
			Configure.Runasadmin(Configure.GetProcessArg());
		}
	}
}
