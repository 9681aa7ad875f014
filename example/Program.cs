/*
 * Starts the example host and feeds it the commands of the script named as the argument, or of
 * standard input, one a line.
 */
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host();
            using TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            int number = 0;
            for (string line; (line = input.ReadLine()) != null; ) host.Run(line, ++number);
        }
    }
}
