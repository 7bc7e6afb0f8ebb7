// The start of the game outside Unity: see Host.
namespace FarmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Host.Run(args, System.Console.In);
        }
    }
}
