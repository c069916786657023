// The device stand-in: plays the Android phone that hosts the app. Not working yet (see the start issue).
using System;

namespace Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("teltaRia device stand-in: not working yet.");
            return 0;
        }
    }
}
