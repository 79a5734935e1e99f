using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace NetRescue.Services;

/// <summary>
/// StartType holds the service start values: 2 automatic, 3 manual, 4 disabled.
/// </summary>
internal sealed record ServiceState(string Name, string DisplayName, bool Exists, bool Running, int StartType)
{
    public string StatusText => !Exists ? "未安装" : StartType == 4 ? "已禁用" : Running ? "正在运行" : "已停止";
}

/// <summary>
/// Queries and starts services through sc.exe, whose field names (STATE, START_TYPE) and numbers
/// are the same in every Windows language. Each call blocks until sc answers.
/// </summary>
internal static class ServiceHelper
{
    private static string Sc => Path.Combine(Environment.SystemDirectory, "sc.exe");

    public static ServiceState Query(string name, string displayName)
    {
        var query = Run("query " + name);
        // 1060 is "no such service"; sc prints the number beside its message as well.
        if (!query.Success && query.Output.Contains("1060"))
        {
            return new ServiceState(name, displayName, false, false, 0);
        }

        var state = Field(query.Output, "STATE");
        var startType = Field(Run("qc " + name).Output, "START_TYPE");
        // STATE 4 is RUNNING.
        return new ServiceState(name, displayName, true, state == 4, startType);
    }

    public static bool TrySetAutomatic(string name) => Run("config " + name + " start= auto").Success;

    /// <summary>
    /// Starts the service and waits up to about 10 s for it to report RUNNING.
    /// </summary>
    public static bool TryStart(string name)
    {
        if (!Run("start " + name).Success)
        {
            return Query(name, name).Running;
        }

        for (var i = 0; i < 20; i++)
        {
            if (Query(name, name).Running)
            {
                return true;
            }

            Thread.Sleep(500);
        }

        return false;
    }

    private static ShellResult Run(string arguments) =>
        ShellRunner.RunAsync(Sc, arguments, 15000, CancellationToken.None).GetAwaiter().GetResult();

    private static int Field(string output, string name)
    {
        var match = Regex.Match(output, @"^\s*" + name + @"\s*:\s*(\d+)", RegexOptions.Multiline);
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }
}
