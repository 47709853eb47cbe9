// The start: `dotnet run --project example` plays singleplayer, and `-- --fusion` a Fusion lobby.
// Commands come one a line on standard input until `quit` or the end of input; when the input is
// not a terminal, each is echoed as "> command" before what it prints.
using System;
using System.Linq;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(args.Contains("--fusion"));
            bool echo = Console.IsInputRedirected;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (echo) Console.WriteLine("> " + line);
                string output = host.Execute(line);
                if (output == null) break;
                Console.Write(output);
            }
        }
    }
}
