/*
 * The phone as a console program: it starts the app, prints the screen, and then takes one
 * command a line from standard input (tap N, type N TEXT, back, menu, pull, sleep, resume,
 * screen, quit), printing the screen after each.
 */
using System;

namespace Device
{
    public static class Program
    {
        const string Help = "commands: tap N | type N TEXT | back | menu | pull | sleep | resume | scan FILE | push JSON | notifications | notification N | link URL | network on|off | player METHOD ARGS | screen | quit";

        public static int Main(string[] args)
        {
            using var phone = Phone.Start();
            Console.WriteLine(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line == "quit")
                {
                    break;
                }
                try
                {
                    if (!phone.Command(line))
                    {
                        Console.WriteLine(Help);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.GetType().Name + ": " + e.Message);
                }
                Console.WriteLine(phone.Screen());
            }
            return 0;
        }
    }
}
