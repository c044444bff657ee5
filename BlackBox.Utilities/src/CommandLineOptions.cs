using System;
using System.Collections.Generic;
using System.Text;

namespace BlackBox.Utilities
{
    /// <summary>
    /// Maps "key" or "key=value" arguments to callbacks; options are matched in the order they were
    /// registered and the first match wins.
    /// </summary>
    internal sealed class CommandLineOptions
    {
        private readonly List<Option> m_Options = new List<Option>();

        public CommandLineOptions(params Option[] options)
        {
            m_Options.AddRange(options);
        }

        /// <summary>
        /// Produces one "parameter:&lt;tab&gt;description" line per option, in registration order;
        /// with no options the result is empty.
        /// </summary>
        public string WriteDescriptions()
        {
            var output = new StringBuilder();
            foreach (var option in m_Options)
            {
                var content = string.Format("{0}:\t{1}", option.Parameter, option.Description);
                output.AppendLine(content);
            }

            return output.ToString();
        }

        /// <summary>
        /// Every argument must match an option, otherwise processing stops with
        /// UnknownCommandLineOptionException and later arguments are not handled.
        /// </summary>
        public void Process(string[] arguments)
        {
            foreach (string argument in arguments)
            {
                // If they've set a value for an argument then the format is: option=value.
                string[] fields = argument.Split(new[] { '=' }, 2);
                // An argument such as "a=b=c" splits at the first '=' only, so its value is "b=c".
                string key = fields[0];
                string value = fields.Length == 2 ? fields[1] : string.Empty;

                // Find the option corresponding to the argument.
                Option option = null;
                foreach (var each in m_Options)
                {
                    string candidateOption = each.Parameter;
                    // A parameter may list aliases separated by '|', as in "h|help"; the key
                    // matches only when it equals one whole alias.
                    if (candidateOption.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                        Array.Exists(candidateOption.Split('|'), alias => alias.Equals(key, StringComparison.OrdinalIgnoreCase)))
                    {
                        option = each;
                        break;
                    }
                }

                if (option == null)
                {
                    throw new UnknownCommandLineOptionException(string.Format("Unknown command line option found: {0}",
                                                                               key));
                }
                
                // Call back to the delegate.
                option.Action(value);
            }
        }

        public sealed class Option
        {
            public string Parameter { get; set; }
            public string Description { get; set; }
            public Action<string> Action { get; set; }
        }
    }
}
