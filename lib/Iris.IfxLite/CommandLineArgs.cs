using System;
using System.Collections.Generic;

namespace Iris.IfxLite
{
    /// <summary>
    /// NAME=VALUE command-line arguments; names ignore case, and a name that was not given reads as null.
    /// </summary>
    public class CommandLineArgs : Dictionary<string, string>
    {
        public CommandLineArgs(string[] args) : base(StringComparer.OrdinalIgnoreCase)
        {
            foreach (var arg in args)
            {
                var split = arg.IndexOf('=');
                if (split > 0)
                    base[arg.Substring(0, split)] = arg.Substring(split + 1);
            }
        }

        public new string this[string name]
        {
            get
            {
                string value;
                return TryGetValue(name, out value) ? value : null;
            }
            set { base[name] = value; }
        }
    }
}
