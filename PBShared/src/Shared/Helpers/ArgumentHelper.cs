using System;
using System.Collections.Generic;

namespace Melretro.Pointbackup.Shared.Helpers
{
    /// <summary>
    /// Reads command line arguments. Names match case-insensitively, and every argument read is
    /// removed from the list.
    /// </summary>
    public static class ArgumentHelper
    {
        /// <summary>
        /// True when the flag is present.
        /// </summary>
        public static bool ProcessFlag(List<string> args, string flag)
        {
            int index = IndexOf(args, flag);
            if (index < 0)
                return false;

            args.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// The value that follows the argument's name; null when the name is absent or last.
        /// </summary>
        public static string ProcessSingleArgument(List<string> args, string name)
        {
            int index = IndexOf(args, name);
            if (index < 0)
                return null;

            string value = null;
            if (index + 1 < args.Count)
            {
                value = args[index + 1];
                args.RemoveAt(index + 1);
            }
            args.RemoveAt(index);
            return value;
        }

        private static int IndexOf(List<string> args, string name)
        {
            return args.FindIndex(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
