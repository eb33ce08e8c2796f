// Stand-in for bcupdate.exe, the bar client's updater that the egg starts: it only says that it was started.
using System;

namespace bcupdate
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("bcupdate started");
        }
    }
}
