// Stand-in for the SkyCiv API server: the command line that starts it, not SkyCiv's service.
using System;
using System.Threading;

namespace SkyCivApi
{
    public static class Program
    {
        /// <summary>SkyCivApi.exe &lt;port&gt; &lt;username&gt; &lt;key&gt; &lt;folder&gt;: serves until killed.</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: SkyCivApi.exe <port> <username> <key> <folder>");
                return 2;
            }
            using (var server = new SkyCivApiServer(port, args[1], args[2], args[3]))
            {
                server.Start();
                Console.WriteLine(server.Url);
                Console.WriteLine("saving models to " + server.Folder);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
