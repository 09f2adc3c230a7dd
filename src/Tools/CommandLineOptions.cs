/*
 * Parses switches in the order they are given. Add records each option with its names, an optional
 * value name and an action. Parse looks each argument up among these and runs the matching action
 * at once with its value, and UsageText prints the options in the order they were added. Actions
 * therefore run in command-line order, so a repeated switch runs its action twice and the later
 * call comes last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Citrix.Agent.Tools
{
    /// <summary>
    /// Command-line switches written as /Name or -Name. A prototype is "Name|Alias|...", matched
    /// ignoring case. A value switch takes the next argument as its value, or with
    /// AllowCombinedArguments also the text after ':' or '=' in the same argument.
    /// </summary>
    public sealed class CommandLineOptions
    {
        private readonly List<Option> _options = new List<Option>();

        public bool AllowCombinedArguments { get; set; }

        public CommandLineOptions Add(string prototype, Action action, string description)
        {
            // A null value name marks a flag, and the action ignores the value it is handed.
            return AddOption(prototype, null, value => action(), description);
        }

        public CommandLineOptions Add(string prototype, Action action)
        {
            return Add(prototype, action, null);
        }

        public CommandLineOptions Add<T>(string prototype, string valueName, Action<T> action, string description)
        {
            // Text is turned into T with the invariant culture, for example "8080" becomes 8080
            // for int. "eighty" throws FormatException, which Parse reports as a bad value.
            return AddOption(prototype, valueName, value => action((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)), description);
        }

        private CommandLineOptions AddOption(string prototype, string valueName, Action<string> action, string description)
        {
            _options.Add(new Option { Names = prototype.Split('|'), ValueName = valueName, Action = action, Description = description });
            return this;
        }

        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string argument = args[i];
                // Rejects a bare "/" and any argument that does not start with / or -, including a
                // value whose switch was not given.
                if (argument.Length < 2 || (argument[0] != '/' && argument[0] != '-'))
                {
                    throw new InvalidParamUsageException(argument, $"{argument} is not a switch.");
                }

                string name = argument.Substring(1);
                string value = null;
                // Only the first ':' or '=' splits, so /PROXY_CONFIG:proxy:3128 keeps proxy:3128
                // whole. Without AllowCombinedArguments, /portnumber:8080 is looked up as one name
                // and fails.
                int separator = AllowCombinedArguments ? name.IndexOfAny(new[] { ':', '=' }) : -1;
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }

                // When two options share a name, the one added first wins.
                Option option = _options.FirstOrDefault(o => o.Names.Contains(name, StringComparer.OrdinalIgnoreCase));
                // A flag given a combined value counts as unknown rather than as a bad value.
                if (option == null || (option.ValueName == null && value != null))
                {
                    throw new InvalidParamUsageException(argument, $"{argument} is not a known switch.");
                }

                if (option.ValueName != null && value == null)
                {
                    if (i + 1 == args.Length)
                    {
                        throw new InvalidParamUsageException(argument, $"{argument} needs a value.");
                    }
                    // The next argument is taken as it stands, even if it looks like a switch.
                    value = args[++i];
                }

                try
                {
                    option.Action(value);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    throw new InvalidParamUsageException(argument, $"{value} is not a valid value for {argument}.");
                }
            }
        }

        public string UsageText()
        {
            var text = new StringBuilder();
            foreach (Option option in _options)
            {
                string names = string.Join(" | ", option.Names.Select(n => "/" + n));
                if (option.ValueName != null)
                {
                    names += $" <{option.ValueName}>";
                }
                // Names are padded to 40 columns, and TrimEnd drops the padding when there is no
                // description.
                text.AppendLine($"{names,-40} {option.Description}".TrimEnd());
            }
            return text.ToString();
        }

        private sealed class Option
        {
            public string[] Names { get; set; }
            public string ValueName { get; set; }
            public Action<string> Action { get; set; }
            public string Description { get; set; }
        }
    }
}
