// Stand-in for the Broniboy courier service: starts CourierServer on 127.0.0.1.
// Usage: CourierService [port (5080)] [token (local-token)]
using System;
using System.Threading;

namespace CourierService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string token = args.Length > 1 ? args[1] : "local-token";
            using var server = new CourierServer(port, token);
            server.Start();
            Console.WriteLine($"Courier service on http://127.0.0.1:{port}{CourierServer.ApiBase}, geocoder at {CourierServer.GeocoderPath}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
