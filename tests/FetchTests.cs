/*
 * Drives the program's fetch bridge. Each task goes in as a JSON line holding an id and the task
 * itself as a nested JSON string. Its answer returns as one or more window.receiveGuangdong calls,
 * each carrying the id, a chunk and a last flag. The tests expect status, type and base64 body for
 * allowed addresses on the official site, {} for other schemes, hosts, ports, methods or paths,
 * and status 404 for a missing file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[Collection("server")]
public class FetchTests {
	private const string Site = "https://gdgpo.czt.gd.gov.cn";
	private const string Reply = "execute window.receiveGuangdong?.(";
	private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
	private static readonly byte[] Page = Encoding.UTF8.GetBytes("{\"notices\":[1,2]}");
	private readonly Server server;

	public FetchTests(Server server) {
		this.server = server;
	}

	// Asks for one task as the page does and joins the chunks of its answer, noting which was last.
	private static string Fetch(Desktop desktop, string method, string url, List<bool> lasts = null) {
		string id = Guid.NewGuid().ToString("N");
		desktop.Send(Json.Serialize(new { id, task = Json.Serialize(new { url, method, body = "page=1" }) }));
		var payload = new StringBuilder();
		object[] reply;
		do {
			string line = desktop.Expect(Reply);
			// Cuts off the prefix and the closing parenthesis and wraps the rest in square
			// brackets, so the call's arguments parse as a JSON array: execute
			// window.receiveGuangdong?.("ab","{}",true) gives ["ab","{}",true].
			reply = (object[])Json.DeserializeObject("[" + line.Substring(Reply.Length, line.Length - Reply.Length - 1) + "]");
			Assert.Equal(id, reply[0]);
			payload.Append(reply[1]);
			lasts?.Add((bool)reply[2]);
		} while (!(bool)reply[2]);
		return payload.ToString();
	}

	private static string Answer(string type, byte[] data) {
		return "{\"status\":200,\"type\":\"" + type + "\",\"setCookie\":null,\"data\":\"" + Convert.ToBase64String(data) + "\"}";
	}

	[Fact]
	public void FetchesFromTheOfficialSite() {
		server.Publish("gdgpo.czt.gd.gov.cn/gpfa-main-web/notices.json", Page);
		server.Publish("gdgpo.czt.gd.gov.cn/gateway/gpfa-test/ignore/search", Page);
		using (var desktop = new Desktop()) {
			desktop.Expect("navigated ");
			Assert.Equal(Answer("application/json", Page), Fetch(desktop, "GET", Site + "/gpfa-main-web/notices.json"));
			Assert.Equal(Answer("application/octet-stream", Page), Fetch(desktop, "POST", Site + "/gateway/gpfa-test/ignore/search"));
		}
	}

	[Fact]
	public void AnswersRefusedTasksMissingFilesAndLongRepliesByTheRules() {
		server.Publish("insights-service.example/gpfa-main-web/notices.json", Page);
		server.Publish("gdgpo.czt.gd.gov.cn/gateway/gpfa-test/ignore/delete", Page);
		server.Publish("gdgpo.czt.gd.gov.cn/other/notices.json", Page);
		byte[] large = new byte[120000];
		server.Publish("gdgpo.czt.gd.gov.cn/gpfa-goodslibrary-web/large.bin", large);
		using (var desktop = new Desktop()) {
			desktop.Expect("navigated ");
			// Each of these differs from an allowed fetch in one thing only: the scheme, host,
			// port, method or path.
			Assert.Equal("{}", Fetch(desktop, "GET", "http://gdgpo.czt.gd.gov.cn/gpfa-main-web/notices.json"));
			Assert.Equal("{}", Fetch(desktop, "GET", "https://insights-service.example/gpfa-main-web/notices.json"));
			Assert.Equal("{}", Fetch(desktop, "GET", Site + ":8443/gpfa-main-web/notices.json"));
			Assert.Equal("{}", Fetch(desktop, "POST", Site + "/gateway/gpfa-test/ignore/delete"));
			Assert.Equal("{}", Fetch(desktop, "GET", Site + "/other/notices.json"));
			// A missing file gives only the status, with no type or data.
			Assert.Equal("{\"status\":404}", Fetch(desktop, "GET", Site + "/gpfa-main-web/missing.json"));
			var lasts = new List<bool>();
			Assert.Equal(Answer("application/octet-stream", large), Fetch(desktop, "GET", Site + "/gpfa-goodslibrary-web/large.bin", lasts));
			// The 120000 zero bytes become 160000 base64 characters, and the program must send
			// them as exactly two chunks.
			Assert.Equal(new[] { false, true }, lasts);
		}
	}
}
