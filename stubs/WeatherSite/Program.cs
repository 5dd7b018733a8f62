// Stand-in of the weather site the weather provider plug-in asks: starts Site on
// 127.0.0.1 at the port given as first argument (default 8085) and serves until killed.
using System;
using System.Threading;

namespace WeatherSite
{
    class Program
    {
        static void Main(string[] args)
        {
            Site site = new Site(args.Length > 0 ? int.Parse(args[0]) : 8085);
            site.Start();
            Console.WriteLine("Weather site stand-in at " + site.BaseUrl + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
