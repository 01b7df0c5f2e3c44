/*
 * Exercises the self-update with real executables compiled at run time, whose assembly version
 * carries the build number. Each is zipped under a 商机洞察 folder with placeholder files and
 * published with an update.json manifest on the update host. A page line then asks the program for
 * build 2 with a digest. A good update must make the program exit and the build installed under
 * Windows版本/2 write its marker. A bad digest, an extra or missing file, or a different build must
 * leave no install, report desktopFailed and keep the program running.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

[Collection("server")]
public class UpdateTests {
	private static readonly string[] Files = {
		"商机洞察.exe", "商机洞察.exe.config", "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll"
	};
	private static readonly byte[] Placeholder = Encoding.UTF8.GetBytes("<configuration />");
	private readonly Server server;

	public UpdateTests(Server server) {
		this.server = server;
	}

	// A newer build of the program: it only marks its folder when it starts.
	private static byte[] Build(int code) {
		string exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
		// The marker is written to the working directory, and AssertStarted looks for it in
		// Windows版本/2, so the build must be started with that folder as its working directory.
		var results = new CSharpCodeProvider().CompileAssemblyFromSource(
			new CompilerParameters { OutputAssembly = exe, GenerateExecutable = true },
			"[assembly: System.Reflection.AssemblyVersion(\"1.0." + code + ".0\")] static class Build { " +
			"static void Main() { System.IO.File.WriteAllText(\"started\", \"\"); } }");
		Assert.Empty(results.Errors);
		byte[] data = File.ReadAllBytes(exe);
		File.Delete(exe);
		return data;
	}

	private static byte[] Zip(byte[] exe, params string[] names) {
		using (var buffer = new MemoryStream()) {
			using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
				foreach (string name in names) {
					// Only the exe entry carries real content, and every other name, extra.dll
					// included, gets the placeholder text.
					byte[] data = name == Files[0] ? exe : Placeholder;
					using (var entry = archive.CreateEntry("商机洞察/" + name).Open()) entry.Write(data, 0, data.Length);
				}
			return buffer.ToArray();
		}
	}

	private static string Sha(byte[] data) {
		return BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
	}

	// Publishes the zip as build 2 and asks the running program for build 2 with the digest.
	private void Update(Desktop desktop, byte[] zip, string digest) {
		// The manifest's sha256 always matches the zip, so the wrong-digest case is refused
		// because of the digest sent in the page line.
		server.Publish("insights-service.example/desktop/update.json",
			Encoding.UTF8.GetBytes("{\"versionCode\":2,\"sha256\":\"" + Sha(zip) + "\"}"));
		server.Publish("insights-service.example/desktop/shangji-insights-windows-v2.zip", zip);
		desktop.Send("{\"type\":\"update\",\"version\":2,\"digest\":\"" + digest + "\"}");
	}

	private static void AssertStarted(Desktop desktop) {
		// The old process must exit within 60 seconds, and the new build must then mark its folder
		// within 30.
		Assert.True(desktop.Process.WaitForExit(60000));
		Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(desktop.Folder, "Windows版本", "2", "started")), 30000));
	}

	[Fact]
	public void InstallsAndStartsAPublishedBuild() {
		byte[] zip = Zip(Build(2), Files);
		using (var desktop = new Desktop()) {
			desktop.Expect("navigated ");
			Update(desktop, zip, Sha(zip));
			AssertStarted(desktop);
		}
	}

	[Fact]
	public void StartsTheNewestInstalledBuildInstead() {
		byte[] exe = Build(2);
		// Build 2 is already installed before the program starts, so the program must hand over
		// without any update message.
		using (var desktop = new Desktop(folder => {
			string build = Directory.CreateDirectory(Path.Combine(folder, "Windows版本", "2")).FullName;
			foreach (string name in Files) File.WriteAllBytes(Path.Combine(build, name), name == Files[0] ? exe : Placeholder);
		})) AssertStarted(desktop);
	}

	[Fact]
	public void RefusesAWrongDigestAnUnexpectedZipOrBuild() {
		byte[] exe = Build(2), zip = Zip(exe, Files), extra = Zip(exe, Files.Concat(new[] { "extra.dll" }).ToArray()),
			missing = Zip(exe, Files.Take(4).ToArray()), wrongBuild = Zip(Build(3), Files);
		using (var desktop = new Desktop()) {
			desktop.Expect("navigated ");
			foreach (var update in new[] {
				Tuple.Create(zip, Sha(Placeholder)), Tuple.Create(extra, Sha(extra)),
				Tuple.Create(missing, Sha(missing)), Tuple.Create(wrongBuild, Sha(wrongBuild))
			}) {
				Update(desktop, update.Item1, update.Item2);
				desktop.Expect("execute window.receiveAppUpdate?.('desktopFailed')");
				Assert.False(Directory.Exists(Path.Combine(desktop.Folder, "Windows版本", "2")));
				Assert.False(desktop.Process.HasExited);
			}
		}
	}
}
