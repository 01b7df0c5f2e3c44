using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The HTTPS stand-in for the remote sites (stubs/server.py), serving a temporary folder.
public sealed class Server : IDisposable {
	private readonly string folder = Path.Combine(Path.GetTempPath(), "sites-" + Guid.NewGuid().ToString("N"));
	private readonly Process process;

	public Server() {
		Directory.CreateDirectory(folder);
		process = Process.Start(new ProcessStartInfo("python3", "stubs/server.py " + folder) {
			WorkingDirectory = Desktop.Root, UseShellExecute = false });
		// Fails the fixture if nothing listens within 10 seconds.
		Assert.True(SpinWait.SpinUntil(() => {
			try { using (new TcpClient("127.0.0.1", 443)) return true; }
			catch (SocketException) { return false; }
		}, 10000));
	}

	internal void Publish(string path, byte[] data) {
		path = Path.Combine(folder, path);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, data);
	}

	public void Dispose() {
		process.Kill();
		Directory.Delete(folder, true);
	}
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<Server> {
}
