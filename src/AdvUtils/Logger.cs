/*
 * Writes log messages to the console, optionally prefixed with the level name in brackets.
 */
using System;

namespace AdvUtils;

public static class Logger {
    public enum Level { debug = 0, info, warn, err };

    public static void WriteLine(string msg) {
        Console.WriteLine(msg);
    }

    public static void WriteLine(Level level, string msg) {
        // The level prints as its enum member name, so Level.info gives "[info] msg".
        Console.WriteLine($"[{level}] {msg}");
    }


    public static void WriteLine(Level level, ConsoleColor color, string msg)
    {
        Console.WriteLine($"[{level}] {msg}");
    }
}
