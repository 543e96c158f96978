// Stand-in for the Ethernet access-card reader: the console that starts CardReader and presents
// the cards typed on it.
using System;
using System.Threading;

namespace Reader
{
    /// <summary>
    /// Takes an optional port and password, returns 1 on bad arguments or a failed start, presents
    /// each non-blank console line as a card, printing format errors, and serves on after input
    /// ends.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Reader.exe [port] [password]
        /// </summary>

        static int Main(string[] args)
        {
            int port = CardReader.DefaultPort;
            string password = (args.Length > 1) ? args[1] : null;
            if (args.Length > 2 || (args.Length > 0 && !int.TryParse(args[0], out port)))
            {
                Console.Error.WriteLine("Reader.exe [port] [password of 16 characters]");
                return 1;
            }

            CardReader reader;
            try
            {
                reader = new CardReader(port, password);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            using (reader)
            {
                Console.WriteLine("Reader stand-in on 127.0.0.1:{0}, {1}", reader.Port,
                    reader.Encrypted ? "encrypted" : "not encrypted");
                Console.WriteLine("Present a card by typing bits:hexnumber, e.g. 26:1ABCDEF");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    try
                    {
                        reader.PresentCard(line);
                        Console.WriteLine("Card {0} presented", line.Trim());
                    }
                    catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
                // With no console input left the reader serves on until it is stopped.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
