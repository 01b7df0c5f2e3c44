/*
 * Finds, downloads, verifies and launches newer builds of the desktop executable, each kept in a
 * sibling folder named by its build number. VersionsFolder locates the shared parent whether the
 * running copy is the base install or is itself one of those numbered folders. LaunchLatest scans
 * that parent and starts the highest complete build newer than the running assembly. Install
 * checks a small manifest against the expected code and SHA-256 digest, downloads the archive
 * under a size cap and hashes it. Unpack then extracts it into a temporary folder, checks it, and
 * moves it into place before it is started.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

static class DesktopUpdate {
	private const string Executable = "商机洞察.exe";
	/// <summary>
	/// Every file a version folder must hold. Unpack requires the archive to hold exactly these
	/// under one top folder.
	/// </summary>
	private static readonly string[] Required = {
		Executable,
		"商机洞察.exe.config",
		"WebView2Loader.dll",
		"Microsoft.Web.WebView2.Core.dll",
		"Microsoft.Web.WebView2.WinForms.dll"
	};
	private const string FolderName = "Windows版本";
	/// <summary>
	/// 24 MiB (25,165,824 bytes), the cap for the archive download and for each extracted entry.
	/// </summary>
	private const int ZipLimit = 24 * 1024 * 1024;
	internal static int VersionCode { get { return Assembly.GetExecutingAssembly().GetName().Version.Build; } }

	private static string VersionsFolder() {
		var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
		// Running from Windows版本\42 as build 42 returns the parent, so sibling builds are scanned.
		// Otherwise it returns the Windows版本 child of the base directory.
		return current.Parent != null && current.Parent.Name == FolderName && current.Name == VersionCode.ToString(CultureInfo.InvariantCulture) ?
			current.Parent.FullName : Path.Combine(current.FullName, FolderName);
	}

	private static int ReadVersion(string folder) {
		// Returns 0 for an incomplete folder or an unreadable executable, and callers treat 0 as
		// no usable version.
		if (!Required.All(file => File.Exists(Path.Combine(folder, file)))) return 0;
		try { return AssemblyName.GetAssemblyName(Path.Combine(folder, Executable)).Version.Build; }
		catch (BadImageFormatException) { return 0; }
		catch (IOException) { return 0; }
		catch (UnauthorizedAccessException) { return 0; }
	}

	private static bool OpenVersion(string folder) {
		using (var process = Process.Start(new ProcessStartInfo(Path.Combine(folder, Executable)) {
			WorkingDirectory = folder,
			UseShellExecute = false
		})) return process != null;
	}

	internal static bool LaunchLatest() {
		string root = VersionsFolder();
		if (!Directory.Exists(root)) return false;
		try {
			// A folder counts only if its name equals the build read from it, so a folder "43"
			// holding build 44 is skipped. Enumeration is lazy, so its IO errors arise inside this
			// try.
			var versions = Directory.EnumerateDirectories(root).Select(path => new { Path = path, Code = ReadVersion(path) })
				.Where(version => version.Code > VersionCode && Path.GetFileName(version.Path) == version.Code.ToString(CultureInfo.InvariantCulture));
			var newest = versions.OrderByDescending(version => version.Code).FirstOrDefault();
			return newest != null && OpenVersion(newest.Path);
		}
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
		catch (Win32Exception) { return false; }
	}

	private static async Task<byte[]> Download(HttpClient client, Uri uri, int maxBytes, CancellationToken token) {
		// Headers-only completion lets the body be streamed and capped instead of buffered whole.
		using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token)) {
			response.EnsureSuccessStatusCode();
			long? length = response.Content.Headers.ContentLength;
			// The declared length is checked first when present, and the loop below enforces the
			// cap when it is absent or wrong.
			if (length.HasValue && length.Value > maxBytes) throw new InvalidDataException();
			using (var stream = await response.Content.ReadAsStreamAsync())
			using (var buffer = new MemoryStream()) {
				byte[] chunk = new byte[32768];
				int read;
				while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, token)) != 0) {
					// With maxBytes 8192, 8000 bytes buffered and 500 more read, the total of 8500
					// exceeds the cap and throws.
					if (buffer.Length + read > maxBytes) throw new InvalidDataException();
					buffer.Write(chunk, 0, read);
				}
				return buffer.ToArray();
			}
		}
	}

	private static string Unpack(byte[] data, string root, int code) {
		Directory.CreateDirectory(root);
		string target = Path.Combine(root, code.ToString(CultureInfo.InvariantCulture));
		// A target already complete at this build is reused without extracting.
		if (ReadVersion(target) == code) return target;
		// The temporary folder sits under the same root, so the final Directory.Move renames
		// within one volume.
		string temp = Path.Combine(root, ".download-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(temp);
		try {
			var expected = new HashSet<string>(Required.Select(file => "商机洞察/" + file), StringComparer.Ordinal);
			using (var archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read)) {
				// Allows the required files plus one extra, the text file skipped below.
				if (archive.Entries.Count > expected.Count + 1) throw new InvalidDataException();
				foreach (var entry in archive.Entries) {
					if (entry.FullName == "商机洞察/使用说明.txt") continue;
					// Remove fails for an unexpected or repeated path, so each required file is
					// written once. Empty or oversized entries are rejected.
					if (!expected.Remove(entry.FullName) || entry.Length <= 0 || entry.Length > ZipLimit) throw new InvalidDataException();
					using (var input = entry.Open())
					using (var output = File.Create(Path.Combine(temp, entry.Name))) input.CopyTo(output);
				}
			}
			// All required files must be present and the executable's build must equal the
			// requested code.
			if (expected.Count != 0 || ReadVersion(temp) != code) throw new InvalidDataException();
			// The version folder appears only after full verification, replacing an incomplete or
			// differing one. The finally block removes the temp folder on any failure.
			if (Directory.Exists(target)) Directory.Delete(target, true);
			Directory.Move(temp, target);
			return target;
		} finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
	}

	private sealed class Release {
		/// <summary>
		/// The lowercase names match the JSON keys the serializer maps.
		/// </summary>
		public int versionCode { get; set; }
		public string sha256 { get; set; }
	}

	internal static async Task<bool> Install(string origin, int code, string digest) {
		// The digest must be 64 lowercase hex characters, and a code not newer than the running
		// build is refused.
		if (code <= VersionCode || !Regex.IsMatch(digest, "\\A[a-f0-9]{64}\\z")) return false;
		Uri baseUri = new Uri(origin);
		// With redirects and cookies off, both requests stay at the given origin.
		var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
		using (var client = new HttpClient(handler))
		using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(75))) {
			// Resolved relative to origin. With a trailing slash the path is appended, and without
			// one the last segment is replaced. The manifest is capped at 8192 bytes.
			byte[] info = await Download(client, new Uri(baseUri, "desktop/update.json"), 8192, cancel.Token);
			var release = new JavaScriptSerializer().Deserialize<Release>(Encoding.UTF8.GetString(info));
			// The manifest must repeat exactly the code and digest the caller passed.
			if (release == null || release.versionCode != code || release.sha256 != digest) return false;
			string name = "desktop/shangji-insights-windows-v" + code.ToString(CultureInfo.InvariantCulture) + ".zip";
			byte[] data = await Download(client, new Uri(baseUri, name), ZipLimit, cancel.Token);
			using (var checksum = SHA256.Create()) {
				// Formats the hash as lowercase hex without dashes so it compares with digest.
				string hash = BitConverter.ToString(checksum.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
				if (hash != digest) return false;
			}
			return OpenVersion(Unpack(data, VersionsFolder(), code));
		}
	}
}
