// Stand-in for the application that RM.Update starts after an update (APPID): writes the arguments
// it got, one a line, to RM.args.txt beside itself, then ends.
using System.IO;

namespace RM
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "RM.args.txt"), args);
        }
    }
}
