/*
 * Downloads a file in the background to a temporary path and reports progress, and fetches version
 * JSON synchronously. Start replaces any earlier WebClient and returns the temp path at once. The
 * callback receives the same ProgressArg object each time, first for progress and then once at the
 * end with isAbort or isComp set. MetaVersionInfo reads and writes the version JSON with
 * DataContractJsonSerializer and compares versions by packing them into one integer.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WinHeroLauncher {
	/// <summary>
	/// ダウンロード
	/// </summary>
	public class Download : IDisposable {
		/// <summary>
		/// One instance per Start call, changed in place by both handlers.
		/// </summary>
		public class ProgressArg {
			public bool isAbort;
			public bool isComp;
			public long current;
			public long end;
		}

		public string downloadFile { get; private set; }

		private WebClient wc;

		public string Start(string url, Action<Download, ProgressArg> progress) {
			ProgressArg pa = new ProgressArg();

			// The previous client's completion handler may still run after this replacement.
			if (wc != null) {
				wc.Dispose();
			}
			wc = new WebClient();

			wc.DownloadProgressChanged += (s, a) => {
				pa.current = a.BytesReceived;
				pa.end = a.TotalBytesToReceive;
				progress.Invoke(this, pa);
			};
			// An error and a cancellation both end as isAbort. Clearing wc here means a later
			// Dispose keeps the finished file.
			wc.DownloadFileCompleted += (s, a) => {
				if (a.Error != null) {
					pa.isAbort = true;
				} else if (a.Cancelled) {
					pa.isAbort = true;
				} else {
					pa.isComp = true;
				}
				if (wc != null) {
					wc.Dispose();
					wc = null;
				}
				// current is set equal to end, so the final report shows full progress even on
				// abort.
				pa.current = pa.end;
				progress.Invoke(this, pa);
			};

			// GetTempFileName creates an empty file, which the download then overwrites.
			downloadFile = Path.GetTempFileName();
			wc.DownloadFileAsync(new Uri(url), downloadFile);
			return downloadFile;
		}

		/// <summary>
		/// Returns null when the download throws; parsing is left to VersionInfo.CreateFromJson.
		/// </summary>
		public static VersionInfo VersionCheck(string url) {
			string v;
			using (WebClient wc = new WebClient()) {
				try {
					v = wc.DownloadString(url);
				} catch (Exception) {
					return null;
				}
			}
			return VersionInfo.CreateFromJson(v);
		}
		public static MetaVersionInfo MetaVersionCheck(string url) {
			string v;
			using (WebClient wc = new WebClient()) {
				try {
					v = wc.DownloadString(url);
				} catch (Exception) {
					return null;
				}
			}
			return MetaVersionInfo.CreateFromJson(v);
		}

		/// <summary>
		/// Acts only while a download is running: it cancels it and deletes the partial temp file,
		/// ignoring delete errors.
		/// </summary>
		public void Dispose() {
			if (wc != null) {
				wc.CancelAsync();
				wc.Dispose();
				wc = null;
				if (downloadFile != null) {
					if (File.Exists(downloadFile)) {
						try {
							File.Delete(downloadFile);
							downloadFile = null;
						} catch (Exception) {
						}
					}
				}
			}
		}

	}


	/// <summary>
	/// {
	/// "StandaloneWindows64" :
	/// {
	/// "major":12,
	/// "minor":65,
	/// "revision":0
	/// }
	/// }
	/// </summary>
	public class MetaVersionInfo : IComparable<MetaVersionInfo> {
		/// <summary>
		/// The lowercase names match the JSON keys shown above.
		/// </summary>
		public class StandaloneWindows {
			public int major { get; set; }
			public int minor { get; set; }
			public int revision { get; set; }
		}

		public StandaloneWindows StandaloneWindows64 { get; set; } = new StandaloneWindows();

		public override string ToString() {
			if (StandaloneWindows64 == null) {
				return base.ToString();
			}
			return string.Format("{0}.{1}.{2}", StandaloneWindows64.major, StandaloneWindows64.minor, StandaloneWindows64.revision);
		}

		/// <summary>
		/// Minor and revision are padded to three digits, so 12.65.0 packs to 12065000; ordering
		/// holds only while minor and revision stay below 1000.
		/// </summary>
		public int ToInt {
			get {
				return int.Parse(string.Format("{0:d}{1:d3}{2:d3}", StandaloneWindows64.major, StandaloneWindows64.minor, StandaloneWindows64.revision));
			}
		}




		/// <summary>
		/// Returns null when the JSON does not parse.
		/// </summary>
		public static MetaVersionInfo CreateFromJson(string json) {
			try {
				var jser = new DataContractJsonSerializer(typeof(MetaVersionInfo));
				using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
					return jser.ReadObject(ms) as MetaVersionInfo;
				}
			} catch (Exception) {
			}
			return null;
		}

		/// <summary>
		/// Returns true when writing throws and false on success.
		/// </summary>
		public bool WriteJson(string fpath) {
			var jser = new DataContractJsonSerializer(typeof(MetaVersionInfo));
			try {
				using (var fs = new FileStream(fpath, FileMode.Create)) {
					jser.WriteObject(fs, this);
				}
			} catch (Exception) {
				return true;
			}
			return false;
		}

		public static MetaVersionInfo CreateFromLocalJson(string fpath) {
			if (!File.Exists(fpath)) {
				return null;
			}

			try {
				string json;
				using (var sr = new StreamReader(fpath, Encoding.UTF8)) {
					json = sr.ReadToEnd();
				}
				var jser = new DataContractJsonSerializer(typeof(MetaVersionInfo));
				using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
					return jser.ReadObject(ms) as MetaVersionInfo;
				}
			} catch (Exception) {
			}
			return null;
		}

		/// <summary>
		/// Throws ArgumentException when either side has no StandaloneWindows64; the sign of the
		/// packed difference gives the order.
		/// </summary>
		public int CompareTo(MetaVersionInfo other) {
			if (StandaloneWindows64 == null || other.StandaloneWindows64 == null) {
				throw new ArgumentException();
			}
			return ToInt - other.ToInt;
		}
	}
}
