// Stand-in for the maker's Rendario.Applications.Perseus.ServiceLogger.RecursiveExceptionMessage:
// the messages of an exception and of its inner exceptions, down to a given depth.
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.ServiceLogger
{
    public static class RecursiveExceptionMessage
    {
        public static string BuildMessage(Exception exception, int depth)
        {
            var messages = new List<string>();
            for (Exception e = exception; e != null && messages.Count < depth; e = e.InnerException)
            {
                messages.Add(e.Message);
            }
            return string.Join(" ", messages);
        }
    }
}
