// The device stand-in: plays the Android phone that hosts the app. Reads one command a line on standard input,
// prints the screen after each (see README). `chat` opens the chat module as a calling app would.
using System;
using System.IO;

namespace Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = Environment.GetEnvironmentVariable("TELTARIA_DATA");
            using (Session session = new Session(string.IsNullOrEmpty(data) ? "device-data" : data))
            {
                Console.Write(session.Start());
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    Console.WriteLine("> " + line);
                    Console.Write(session.Run(line));
                }
            }
            return 0;
        }
    }
}
