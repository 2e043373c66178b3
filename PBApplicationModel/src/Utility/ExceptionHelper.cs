/*
 * Flattens an exception chain into one string, outermost message first, following InnerException
 * recursively until it is null.
 */
using System;
using System.Text;

namespace Melretro.Pointbackup.Application.ManagementModels.Utility
{
    public static class ExceptionHelper
    {
        public static string GetAllMessages(Exception e)
        {
            if (e == null)
            {
                return string.Empty;
            }
            var result = new StringBuilder();
            result.Append(e.Message);
            // Two breaks follow every message, the last one included: an outer "A" wrapping an
            // inner "B" gives A, a blank line, B, a blank line.
            result.Append(Environment.NewLine);
            result.Append(Environment.NewLine);
            if (e.InnerException != null)
            {
                // recursively get any inner exception messages.
                result.Append(GetAllMessages(e.InnerException));
            }
            return result.ToString();
        }
    }
}
