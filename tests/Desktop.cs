/*
 * Starts the program under mono with its standard input and output redirected, so tests drive the
 * page with Send and read its printed lines with Expect. A background reader queues every non-null
 * output line, and Expect takes from that one queue in order, so a line skipped while looking for
 * one prefix is gone for later calls. Dispose kills a process that is still running before it
 * deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

// The built program, copied to a folder of its own and started as its users start it.
sealed class Desktop : IDisposable {
	/// <summary>
	/// Found once from the test binaries' folder, and Server also starts its script from here.
	/// </summary>
	internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
	internal readonly string Folder = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));
	private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
	internal readonly Process Process;

	internal Desktop(Action<string> prepare = null) {
		Directory.CreateDirectory(Folder);
		foreach (string file in new[] { "商机洞察.exe", "Microsoft.Web.WebView2.WinForms.dll" })
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
		prepare?.Invoke(Folder);
		var start = new ProcessStartInfo("mono", "商机洞察.exe") {
			WorkingDirectory = Folder, UseShellExecute = false,
			RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
		};
		start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "stubs", "registry");
		Process = Process.Start(start);
		Process.OutputDataReceived += (sender, args) => { if (args.Data != null) lines.Add(args.Data); };
		Process.BeginOutputReadLine();
	}

	private static string FindRoot(string folder) {
		// Trims the trailing slash first, since GetDirectoryName of /a/b/ gives /a/b and the climb
		// would not move up.
		return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
	}

	internal void Send(string line) {
		Process.StandardInput.WriteLine(line);
		Process.StandardInput.Flush();
	}

	// The next output line that starts with the prefix, skipping others.
	internal string Expect(string prefix) {
		string line;
		// Each wait is up to 30 seconds per line, so a steady flow of other lines can keep it
		// looking for longer in total.
		while (lines.TryTake(out line, TimeSpan.FromSeconds(30)))
			if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
		throw new TimeoutException("no line starting with " + prefix);
	}

	public void Dispose() {
		if (!Process.HasExited) Process.Kill();
		Directory.Delete(Folder, true);
	}
}
