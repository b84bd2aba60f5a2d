// Stands in for Topshelf's host configurator (Topshelf is not served for net48 here): only the custom
// command line switches and definitions, and applying a command line to them.
using System;
using System.Collections.Generic;
using System.Text;

namespace Topshelf
{
    public class HostConfigurationException : Exception
    {
        public HostConfigurationException(string message) : base(message) { }
    }
}

namespace Topshelf.HostConfigurators
{
    public interface HostConfigurator
    {
        void AddCommandLineSwitch(string name, Action<bool> callback);
        void AddCommandLineDefinition(string name, Action<string> callback);
        void ApplyCommandLine();
        void ApplyCommandLine(string commandLine);
    }

    /// <summary>
    /// Switches: --name, -name or /name. Definitions: -name value, -name:value or -name=value.
    /// Anything else is not understood and throws.
    /// </summary>
    public class HostConfiguratorImpl : HostConfigurator
    {
        private readonly Dictionary<string, Action<bool>> _switches = new Dictionary<string, Action<bool>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Action<string>> _definitions = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        public void AddCommandLineSwitch(string name, Action<bool> callback) => _switches[name] = callback;

        public void AddCommandLineDefinition(string name, Action<string> callback) => _definitions[name] = callback;

        public void ApplyCommandLine()
        {
            var args = Environment.GetCommandLineArgs();
            var line = new StringBuilder();
            for (int i = 1; i < args.Length; i++)
                line.Append(" \"").Append(args[i]).Append('"');
            ApplyCommandLine(line.ToString());
        }

        public void ApplyCommandLine(string commandLine)
        {
            var tokens = Tokenize(commandLine ?? string.Empty);
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var name = token.StartsWith("--") ? token.Substring(2) : token.StartsWith("-") || token.StartsWith("/") ? token.Substring(1) : null;
                if (string.IsNullOrEmpty(name))
                    throw new HostConfigurationException("Command line argument not understood: " + token);

                string value = null;
                var separator = name.IndexOfAny(new[] { ':', '=' });
                if (separator > 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }

                if (value == null && _switches.TryGetValue(name, out var onSwitch))
                {
                    onSwitch(true);
                }
                else if (_definitions.TryGetValue(name, out var onDefinition))
                {
                    if (value == null)
                    {
                        if (i + 1 >= tokens.Count)
                            throw new HostConfigurationException("Missing value for " + token);
                        value = tokens[++i];
                    }
                    onDefinition(value);
                }
                else
                {
                    throw new HostConfigurationException("Command line argument not understood: " + token);
                }
            }
        }

        /// <summary>
        /// Splits on white space; double quotes group and are removed, an escaped one (\") is kept.
        /// </summary>
        private static List<string> Tokenize(string commandLine)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in commandLine)
            {
                if (c == '"' && current.Length > 0 && current[current.Length - 1] == '\\') current[current.Length - 1] = c;
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear(); any = false;
                }
                else { current.Append(c); any = true; }
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }
    }
}
