/*
 * Diagnostic log of the app: each call writes one line to the debug output, tagged with what
 * happened and where.
 */
using System;
using System.Diagnostics;

namespace CaptivatePrime
{
    public static class Logger
    {
        public static void WriteLine(string tag, string category, string message, string detail)
        {
            Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + tag + " [" + category + "] " + message + " " + detail);
        }

        public static void Info(string message)
        {
            WriteLine("INFO", "APP", message, "");
        }

        public static void Info(string message, Exception e)
        {
            WriteLine("INFO", "APP", message, e?.ToString());
        }

        public static void PageChanged(string page)
        {
            WriteLine("PAGE_CHANGED", "NAVIGATION", page, "");
        }
    }
}
