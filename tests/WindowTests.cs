/*
 * Starts the program and checks the bridge script it injects, the address it opens and where its
 * window sits. It also checks that navigation away from app.example is cancelled and that
 * window.open is refused.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class WindowTests {
	[Fact]
	public void StartsTheWebAppWithTheBridgeAndKeepsItToItsOrigin() {
		using (var desktop = new Desktop()) {
			// The expected device id is the first 16 bytes of SHA-256 over this fixed text, in
			// lower-case hex.
			byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("shangji-desktop:6f1c2a4e-8b3d-4e57-9a02-3c5d7e91b8f4"));
			string device = BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
			string script = desktop.Expect("script ");
			Assert.Contains("const device = \"" + device + "\";", script);
			Assert.Contains("appVersionCode: () => 1,", script);
			desktop.Expect("navigated https://app.example/");
			// 1180×840 centred on the 1280×1024 screen of the test run.
			var windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") {
				UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
			// The offsets follow from the sizes: (1280 − 1180) / 2 = 50 and (1024 − 840) / 2 = 92.
			Assert.Matches("\"商机有据\".* \\+50\\+92", windows.StandardOutput.ReadToEnd());
			desktop.Send("https://elsewhere.example/");
			desktop.Expect("cancelled https://elsewhere.example/");
			desktop.Send("open https://app.example/other");
			desktop.Expect("refused https://app.example/other");
		}
	}
}
