/*
 * Stand-in for the game's console: commands registered by name, run on a line of input with its
 * words (the command first), answering through the context's AddString.
 */
using System;
using System.Collections.Generic;

public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    public readonly List<string> m_output = new();

    public class ConsoleEventArgs(string[] args, Terminal context)
    {
        public string[] Args = args;
        public Terminal Context = context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public virtual void AddString(string text)
    {
        m_output.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs one console line; false when no command of that name is registered.</summary>
    public bool TryRunCommand(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0], out var command)) return false;
        command.RunAction(new ConsoleEventArgs(words, this));
        return true;
    }
}
