using System;

// The host example: `dotnet run --project player -- <app> [options]`.
public static class Program
{
    public static int Main(string[] args)
    {
        string app = args.Length > 0 ? args[0] : "";
        string[] rest = args.Length > 0 ? args[1..] : args;
        switch (app)
        {
            case "desktop":
                return Desktop.Run(rest);
            case "mobile":
                return Mobile.Run(rest);
            case "render":
                return Render.Run(rest);
            default:
                Console.Error.WriteLine("usage: dotnet run --project player -- desktop [--frames N] [--servers] [--script FILE | COMMAND…] | mobile [--script FILE | COMMAND…] | render OPTIONS");
                return 1;
        }
    }

    // The value after `name` (e.g. --frames 100), or the default.
    public static int IntOption(string[] args, string name, int defaultValue)
    {
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int value) ? value : defaultValue;
    }
}
