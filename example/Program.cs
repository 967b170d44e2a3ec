using System;

namespace Example
{
    /// <summary>
    /// Reads host actions from standard input, one a line, and plays them (see the README).
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Host host = Host.Start(System.Console.Out);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                try
                {
                    host.Do(line);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("! " + e.Message);
                }
            }
        }
    }
}
