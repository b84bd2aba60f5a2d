/*
 * Turns a raw User-Agent string into short readable browser and platform labels.
 * Browser.GetVersion looks for marker tokens in a fixed order and hands the first hit to a regex
 * parser that keeps only the major version. Platform.GetVersion uses ordered substring checks, and
 * reads mobile versions by scanning the digits that follow a token. Both return an empty string
 * for null or empty input and for agents that match none of their tokens.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace UiPath.WebApi.Helpers
{
    public static class UserAgentParser
    {
        public static class Browser
        {
            public static string GetVersion(string userAgent)
            {
                if (string.IsNullOrEmpty(userAgent))
                {
                    return string.Empty;
                }

                // Any exception during parsing is swallowed, so the method falls through to an
                // empty string instead of propagating.
                try
                {
                    // The first marker found wins, so an agent containing both Trident and Edge
                    // takes the Trident branch.
                    if (userAgent.Contains(@"Trident"))
                    {
                        return ParseInternetExplorer(userAgent);
                    }
                    if (userAgent.Contains(@"Edge"))
                    {
                        return ParseGeneric(userAgent, @"Edge");
                    }
                    if (userAgent.Contains(@"Opera"))
                    {
                        return ParseGeneric(userAgent, @"Opera");
                    }
                    if (userAgent.Contains(@"OPR"))
                    {
                        // The OPR token is used to find the number, but the label uses the
                        // browserName argument.
                        return ParseGeneric(userAgent, @"Opera", @"OPR");
                    }
                }
                catch (Exception)
                {
                }

                return string.Empty;
            }

            private static string ParseInternetExplorer(string ua)
            {
                string version = null;
                // Group 1 is the major number and the minor group is captured but unused; for
                // example, "rv:11.0" gives 11.
                var match = Regex.Match(ua, @"rv:(\d+)\.(\d+)");

                if (match.Success)
                {
                    version = match.Groups[1].Value;
                }
                else
                {
                    // Fallback used only when no rv: token exists: the Trident major plus 4. For
                    // example, "Trident/6.0" gives 10.
                    match = Regex.Match(ua, @"Trident/(\d+)\.(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int innerVersion))
                    {
                        innerVersion = innerVersion + 4;
                        version = innerVersion.ToString(@"d");
                    }
                }

                if (version == null)
                {
                    // Neither pattern matched, so the bare label is returned without a number.
                    return @"Internet Explorer";
                }

                return $"{@"Internet Explorer"} {version}";
            }

            private static string ParseGeneric(string userAgent, string browserName, string browserIdentifier = null)
            {
                // The token before the slash is browserIdentifier when given, otherwise
                // browserName. For example, "OPR/45.0.2552" yields browserName followed by " 45".
                var match = Regex.Match(userAgent, $@"{browserIdentifier ?? browserName}/(\d+)\.(\d+)");

                if (match.Success)
                {
                    return $"{browserName} {match.Groups[1].Value}";
                }

                return browserName;
            }
        }

        public static class Platform
        {
            public static string GetVersion(string userAgent)
            {
                if (string.IsNullOrEmpty(userAgent))
                {
                    return string.Empty;
                }

                // Checks run top to bottom and the first hit wins, so the mobile tokens are tested
                // before the desktop "Windows NT" versions.
                if (userAgent.Contains(@"Android"))
                {
                    return $"{@"Android"} {GetMobileVersion(userAgent, @"Android")}";
                }

                if (userAgent.Contains(@"iPad"))
                {
                    // The version is read after the first "OS" occurrence; for example, "CPU OS
                    // 12_2 like Mac OS X" gives "12.2".
                    return $"{@"iPad OS"} {GetMobileVersion(userAgent, @"OS")}";
                }

                if (userAgent.Contains(@"iPhone"))
                {
                    return $"{@"iPhone OS"} {GetMobileVersion(userAgent, @"iPhone OS")}";
                }

                if (userAgent.Contains(@"Linux") && userAgent.Contains(@"KFAPWI"))
                {
                    return @"Kindle Fire";
                }

                if (userAgent.Contains(@"RIM Tablet") || (userAgent.Contains(@"BB") && userAgent.Contains(@"Mobile")))
                {
                    return @"Black Berry";
                }

                if (userAgent.Contains(@"Windows Phone"))
                {
                    return $"{@"Windows Phone"} {GetMobileVersion(userAgent, @"Windows Phone")}";
                }

                // Reached only when no mobile token matched, which matters because iPad and iPhone
                // agents also contain "Mac OS".
                if (userAgent.Contains(@"Mac OS"))
                {
                    return @"Mac OS";
                }

                // Both NT 5.1 and NT 5.2 map to the same label.
                if (userAgent.Contains(@"Windows NT 5.1") || userAgent.Contains(@"Windows NT 5.2"))
                {
                    return "Windows XP";
                }

                if (userAgent.Contains(@"Windows NT 6.0"))
                {
                    return "Windows Vista";
                }

                if (userAgent.Contains(@"Windows NT 6.1"))
                {
                    return "Windows 7";
                }

                if (userAgent.Contains(@"Windows NT 6.2"))
                {
                    return "Windows 8";
                }

                if (userAgent.Contains(@"Windows NT 6.3"))
                {
                    return "Windows 8.1";
                }

                // Matches "Windows NT 10.0" and any other token that begins with "Windows NT 10".
                if (userAgent.Contains(@"Windows NT 10"))
                {
                    return "Windows 10";
                }

                return string.Empty;
            }

            private static string GetMobileVersion(string userAgent, string device)
            {
                var version = string.Empty;

                // Starts just after the first occurrence of the device token and drops leading
                // whitespace.
                var temp = userAgent.Substring(userAgent.IndexOf(device, StringComparison.Ordinal) + device.Length).TrimStart();

                // Digits are copied, '.' and '_' both become '.', and the scan stops at the first
                // other character. For example, "10_3_1 like" gives "10.3.1", and text starting
                // with a letter gives an empty version.
                for (var i = 0; i < temp.Length; i++)
                {
                    var ch = temp[i];
                    var ver = false;

                    // Parsing a single character succeeds only for a digit 0 through 9.
                    if (int.TryParse(ch.ToString(), out _))
                    {
                        version += ch.ToString();
                        ver = true;
                    }

                    if (ch == '.' || ch == '_')
                    {
                        version += ".";
                        ver = true;
                    }

                    if (!ver)
                    {
                        break;
                    }
                }

                return version;
            }
        }
    }
}
