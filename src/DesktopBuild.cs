/// <summary>
/// Holds one constant base web address for the desktop client.
/// </summary>
static class DesktopBuild {
	internal const string Origin = "https://insights-service.example/";
}
