using System;
using System.Linq;

namespace Example
{
    /// <summary>
    /// example [--rhapsody model.rpy] [solution.sln]: starts Visual Studio with the extension
    /// (after a Rhapsody with the model, if one is given), opens the solution, then carries out one
    /// user action per line of standard input (see Host.Execute) until quit or the end of the input.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            int model = Array.IndexOf(args, "--rhapsody");
            string solution = args.Where((x, i) => i != model && i != model + 1 || model < 0).FirstOrDefault();
            using (var host = new Host(Console.Out, solution, null, model >= 0 ? args[model + 1] : null))
            {
                string line;
                while (!host.Quit && (line = Console.ReadLine()) != null)
                    host.Execute(line);
            }
            return 0;
        }
    }
}
