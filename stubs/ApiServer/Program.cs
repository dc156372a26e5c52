// Stands in for the product's cloud API and asset CDN: starts ApiServer on 127.0.0.1.
// Usage: ApiServer.exe <port> <folder>
using System;
using System.Threading;

namespace ApiServer
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length != 2 || !int.TryParse(args[0], out int port))
      {
        Console.Error.WriteLine("usage: ApiServer.exe <port> <folder>");
        return 2;
      }
      using (var server = new ApiServer(port, args[1]))
      {
        server.Start();
        Console.WriteLine($"ApiServer serving {args[1]} at {server.BaseUrl}/");
        Thread.Sleep(Timeout.Infinite);
      }
      return 0;
    }
  }
}
