// The start: loads the mod folder, starts a game and runs commands from stdin or a file.
using System;
using System.IO;

namespace Belritec.Ben10.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = Host.Start();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                {
                    break;
                }

                host.Run(line);
            }

            return 0;
        }
    }
}
