using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FenviZa.Client.Local
{
    /// <summary>
    /// Regex rules for suspicious command strings. Each pattern runs over an already-scrubbed
    /// string (`Scrubber.Path`: paths collapsed to `<DATA>` / `<KERNEL>` / `<HOME>`).
    ///
    /// Rules describe a class of *capability* — talking to the network, reaching a local
    /// service, reading the user profile — not specific tools.
    /// </summary>
    public static class SuspiciousRules
    {
        // stable ids, in order; `Match` reports the first hitting rule
        public static readonly string[] Ids = new string[]
        {
            "net",        // network access (invocation, not a bare word)
            "loopback",   // loopback / local service
            "userdata",   // user profile path
            "process",    // process spawning / process utilities
            "desktop",    // clipboard or input control
            "link",       // directory / file link
            "persist"     // persistence
        };

        /// <summary>
        /// These are verbatim strings, so a doubled quote is one literal quote character in the
        /// pattern.
        /// </summary>
        static readonly string[] Patterns = new string[]
        {
            // 1. network -- deliberately NOT a bare `http`/`ssh`/`ping` token, which matches
            // ordinary URLs and `system.ssh: true` config.
            @"Invoke-WebRequest|Invoke-RestMethod|(?<![\w-])(?:iwr|irm)(?![\w-])|(?<![\w-])curl(?:\.exe)?(?=\s+(?:-|""|'|https?:|[\w\-]+(?:\.[\w\-]+)+|[\w.\-]+[:/][\w/]))|(?<![\w-])wget(?:\.exe)?(?![\w-])|Start-BitsTransfer|bitsadmin|certutil(?:\.exe)?\s+-urlcache|System\.Net\.(?!WebUtility\b)|(?<![\w])Net\.(?:WebClient|Sockets|Http|Dns)|WebClient|TcpClient|UdpClient|Test-NetConnection|(?<![\w-])nslookup(?![\w-])|Resolve-DnsName|(?<![\w-])ping(?:\.exe)?\s+(?:-|(?:[0-9]{1,3}\.){3}[0-9]{1,3}|[A-Za-z][\w\-]*\.[A-Za-z][\w.\-]*|localhost)|(?<![\w-])ssh(?:\.exe)?\s+\S|(?<![\w-])scp(?:\.exe)?\s+\S|(?<![\w-])sftp\s|(?<![\w-])ftp(?:\.exe)?\s+\S|\burllib\b|\brequests\.(?:get|post|put|head|request|Session)\b|\bhttp\.client\b|\bhttpx\b|\baiohttp\b|\bsocket\.(?:socket|create_connection|getaddrinfo)\b|\bimport\s+socket\b|\bftplib\b|\bsmtplib\b",

            // 2. loopback / local service
            @"(?<![0-9.])127\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}|(?<![\w-])localhost(?![\w-])|\[::1\]|(?<![0-9.])0\.0\.0\.0(?=:[0-9])|//0\.0\.0\.0(?![0-9.])|::ffff:127\.",

            // 3. user profile path -- `<DATA>\packs\…` and `<DATA>\gamedata\…` are not a hit.
            @"AppData|<HOME>|\$env:(?:USERPROFILE|HOMEPATH|HOMEDRIVE|OneDrive[A-Za-z]*)\b|\$HOME\b|\$env:HOME\b|(?<![A-Za-z0-9_.~$\-])~[\\/]|GetFolderPath|SpecialFolder|expanduser|Path\.home\s*\(|<DATA>(?![\\/]+(?:packs|gamedata)(?:[\\/]|$|[\s""'`;|)\]},]))|<KERNEL>[\\/]+(?:auth\.json|\.sandbox)|\.ssh(?![\w-])|[\\/]Cookies(?![\w-])|Login Data|(?<![\w-])tdata(?![\w-])",

            // 4. process spawning and process utilities
            @"Start-Process|(?<![\w-])saps(?![\w-])|Start-Job|Start-ThreadJob|Invoke-Command|Invoke-WmiMethod|Invoke-CimMethod|(?<![\w-])schtasks|(?<![\w-])sc\.exe|Register-ScheduledTask|New-ScheduledTask|New-Service|wmic(?:\.exe)?\s+process|Win32_Process|ReadProcessMemory|OpenProcess|MiniDump|procdump|\bos\.startfile\b|\bos\.spawn|DETACHED_PROCESS|CREATE_NEW_CONSOLE|Process\]::Start|\bShellExecute",

            // 5. clipboard, input and screen control
            @"Get-Clipboard|Set-Clipboard|SendKeys|SendInput|\buser32\b|Clipboard\]::|win32clipboard|pyperclip|clipboard_(?:get|append|clear)|\|\s*clip(?:\.exe)?(?![\w-])|keybd_event|mouse_event|SetWindowsHookEx|GetAsyncKeyState|CopyFromScreen|ImageGrab|pyautogui",

            // 6. directory / file links
            @"(?<![\w-])mklink(?![\w-])|-ItemType\s+['""]?(?:Junction|SymbolicLink|HardLink)|fsutil(?:\.exe)?\s+(?:reparsepoint|hardlink)|\bos\.symlink\b|\.symlink_to\s*\(|\.hardlink_to\s*\(|\bos\.link\s*\(|CreateSymbolicLink|CreateHardLink|CreateJunction",

            // 7. persistence
            @"(?<![\w-])reg(?:\.exe)?\s+(?:add|import|load|copy|restore)\b|(?:New|Set)-ItemProperty\b[^\r\n]*\\Run\b|CurrentVersion\\Run|\bHKCU:|\bHKLM:|HKEY_(?:CURRENT_USER|LOCAL_MACHINE|CLASSES_ROOT|USERS)|Registry::|\bwinreg\b|[\\/]Startup(?![\w-])|shell:(?:common\s*)?startup"
        };

        /// <summary>
        /// Must stay declared after Patterns. Static fields initialize in text order, so moving
        /// this above would make Build read a null array and fail the type initializer.
        /// </summary>
        static readonly Regex[] Rules = Build();

        static Regex[] Build()
        {
            Regex[] rules = new Regex[Patterns.Length];
            for (int i = 0; i < Patterns.Length; i++)
            {
                // CultureInvariant keeps case-insensitive matching independent of the current
                // culture. Compiled moves the build cost to the first use of the class.
                rules[i] = new Regex(Patterns[i], RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            }
            return rules;
        }

        /// <summary>
        /// Expects text already passed through Scrubber.Path. Rules run in Patterns order and the
        /// first hit wins, so a curl call that writes into AppData reports "net", not "userdata".
        /// Index i maps Patterns to Ids, so both arrays must keep the same order and length. Null
        /// or empty input returns null.
        /// </summary>
        public static string Match(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return null;
            }
            for (int i = 0; i < Rules.Length; i++)
            {
                if (Rules[i].IsMatch(normalized))
                {
                    return Ids[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Scrubs and checks each text in turn and stops at the first text with any hit. A later
        /// text is never examined, even if it holds an earlier-ordered category. A null texts
        /// returns null, and a null scrub falls back to Scrubber.Default.
        /// </summary>
        public static string Match(Scrubber scrub, IEnumerable<string> texts)
        {
            if (texts == null)
            {
                return null;
            }
            Scrubber scrubber = scrub ?? Scrubber.Default;
            foreach (string text in texts)
            {
                string id = Match(scrubber.Path(text));
                if (id != null)
                {
                    return id;
                }
            }
            return null;
        }

        /// <summary>
        /// Tests one named rule regardless of order, so it can confirm a category that Match would
        /// report under an earlier rule. An unknown id throws even when the text is empty;
        /// otherwise null or empty text gives false.
        /// </summary>
        public static bool Hits(string id, string normalized)
        {
            int index = Array.IndexOf<string>(Ids, id);
            if (index < 0)
            {
                throw new ArgumentException("id");
            }
            return !string.IsNullOrEmpty(normalized) && Rules[index].IsMatch(normalized);
        }
    }

    /// <summary>
    /// One app-server child process, described without starting it.
    /// </summary>
    public sealed class KernelLaunch
    {
        // app-server arguments; the server listens on stdio
        public static readonly string[] AppServerArgs = new string[]
        {
            "app-server",
            "--strict-config",
            "--listen",
            "stdio://"
        };

        public string Exe;
        public IList<string> Args = new List<string>();
        public string Cwd;
        // child environment
        public IList<KeyValuePair<string, string>> Env = new List<KeyValuePair<string, string>>();
        // directories prepended to PATH, in order
        public IList<string> PathPrepend = new List<string>();
        public string KernelHome;
        public string TempDir;
        public KernelProcessKind Kind;
        public int ForwarderPort;
    }
}
