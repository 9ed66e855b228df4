// The start: `dotnet run --project stubs/Host`, then one command a line on standard input.
using System;
using System.Collections.Generic;
using Host;

using (var session = new GameSession())
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
        {
            continue;
        }
        try
        {
            session.Run(line);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException
            || e is InvalidOperationException || e is KeyNotFoundException)
        {
            Console.Error.WriteLine($"cannot read '{line.Trim()}': {e.Message}");
        }
    }
}
