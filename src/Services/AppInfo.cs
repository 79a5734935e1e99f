namespace NetRescue.Services;

internal static class AppInfo
{
    /// <summary>
    /// The program's own .exe, also when another host such as a test runner loaded it.
    /// </summary>
    public static string ExecutablePath => typeof(AppInfo).Assembly.Location;
}
