/*
 * Reads the system hosts file to count entries and flag names mapped to anything but localhost,
 * supplies replacement text and backs the file up. Inspect never throws. A missing file returns a
 * state with Exists false and no Error, and a read failure sets Exists false with the message in
 * Error.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NetRescue.Network
{
    internal sealed class HostsState
    {
        public bool Exists { get; set; }

        /// <summary>Null when the file was read or is absent; why it could not be read otherwise.</summary>
        public string Error { get; set; }

        public int EntryCount { get; set; }

        /// <summary>"address name" for each entry that maps a name other than localhost.</summary>
        public List<string> Suspicious { get; set; } = new List<string>();
    }

    internal static class HostsFile
    {
        /// <summary>Found under the system directory, the same root the repair tools come from.</summary>
        public static string DefaultPath
        {
            get { return Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts"); }
        }

        public static string DefaultContent
        {
            get
            {
                // CRLF line endings and a final empty string give a trailing newline. Every line
                // is a comment, so the restored file maps no names.
                return string.Join("\r\n", new[]
                {
                    "# hosts 文件：每行一条记录，IP 地址在前，主机名在后，以空格或制表符分隔。",
                    "# 以 # 开头的内容为注释。",
                    "#",
                    "# 由断网急救工具箱恢复为默认内容；localhost 由系统自行解析：",
                    "#       127.0.0.1       localhost",
                    "#       ::1             localhost",
                    string.Empty
                });
            }
        }

        public static HostsState Inspect()
        {
            var state = new HostsState();
            try
            {
                if (!File.Exists(DefaultPath))
                {
                    return state;
                }
                foreach (var raw in File.ReadAllLines(DefaultPath))
                {
                    // Cuts the text after # before splitting. Lines with fewer than two fields,
                    // such as blank lines, comments or a lone address, are not counted as entries.
                    var hash = raw.IndexOf('#');
                    var parts = (hash >= 0 ? raw.Substring(0, hash) : raw)
                        .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    state.EntryCount++;
                    for (var i = 1; i < parts.Length; i++)
                    {
                        if (!parts[i].Equals("localhost", StringComparison.OrdinalIgnoreCase))
                        {
                            state.Suspicious.Add(parts[0] + " " + parts[i]);
                            break;
                        }
                    }
                }
                // Set only after every line was read. A failure partway sets Exists false but
                // keeps the counts gathered so far.
                state.Exists = true;
            }
            catch (Exception ex)
            {
                state.Exists = false;
                state.Error = ex.Message;
            }
            return state;
        }

        /// <summary>Copies the hosts file beside itself with a time-stamped suffix.</summary>
        public static string Backup()
        {
            // The stamp uses local time to the second, and the copy overwrites. Two backups within
            // one second keep only the later one. Copy failures reach the caller.
            var backup = DefaultPath + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(DefaultPath, backup, true);
            return backup;
        }
    }
}
