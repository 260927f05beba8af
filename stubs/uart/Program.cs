// Starts one UART console stand-in: UartStub.exe soc|emc <link> [NAND ID], e.g. "emc /tmp/ttyEmc".
using System;

namespace UartStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (UartConsole console = args[0] == "soc" ? new SocConsole(args[1], args.Length > 2 ? args[2] : "98DE98927250") : new EmcConsole(args[1]))
            {
                Console.WriteLine($"{args[0]} console stand-in at {args[1]}. Enter ends it.");
                Console.ReadLine();
            }
        }
    }
}
