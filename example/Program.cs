using System;
using System.IO;
using System.Text.Json;

namespace ValleLia.Example
{
    /// <summary>
    /// The start: dotnet run --project example -- example/scenarios/NAME.json
    /// </summary>
    public static class Program
    {
        public const string Usage = "usage: dotnet run --project example -- <scenario.json>";

        public static int Main(string[] args)
        {
            Scenario scenario;
            try
            {
                if (args.Length != 1) throw new ArgumentException("one scenario file expected");
                scenario = new Scenario(File.ReadAllText(args[0]));
            }
            catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or JsonException
                                          or FormatException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
            {
                Console.Error.WriteLine($"{Usage} ({e.Message})");
                return 2;
            }

            scenario.RunEnemyTurn();
            Console.WriteLine("final map:");
            foreach (string row in scenario.Draw()) Console.WriteLine(row);
            return 0;
        }
    }
}
