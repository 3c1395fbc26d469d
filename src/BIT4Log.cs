/*
 * Prints a coloured console line prefixed by the type name in brackets, then resets the colours.
 */
using System;

namespace ElvaTro
{
    public static class BIT4Log
    {
        public static void Log<T>(string message, ConsoleColor color)
        {
            Console.ForegroundColor = color;
            Console.WriteLine($"[{typeof(T).Name}] {message}");
            Console.ResetColor();
        }
    }
}
