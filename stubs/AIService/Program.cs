// Runs the stand-in for the Sitecore AI services and Kinesis as a program: AIService.exe [port] [data file].
// What it recorded is served at GET /records.
using System;
using System.IO;
using System.Threading;

namespace AIService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 0;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json");
            var server = new AIServiceServer(dataFile, port);
            Console.WriteLine("AI service stand-in for tenant " + server.TenantId + " listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
