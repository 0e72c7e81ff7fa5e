using System;

namespace Example
{
    /// <summary>
    /// example [solution.sln]: starts Visual Studio with the extension, opens the solution, then
    /// carries out one user action per line of standard input (see Host.Execute) until quit or the
    /// end of the input.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            using (var host = new Host(Console.Out, args.Length > 0 ? args[0] : null))
            {
                string line;
                while (!host.Quit && (line = Console.ReadLine()) != null)
                    host.Execute(line);
            }
            return 0;
        }
    }
}
