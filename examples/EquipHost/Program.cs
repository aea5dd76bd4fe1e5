/*
 * Parses the command line, builds one of four equipment providers by name and points it at the
 * given IP. It then opens the provider, writes the given words, reads the same count back from the
 * same block and start, prints each result and closes it. Exit code 2 marks a usage or
 * provider-name error. Exit code 0 marks a finished run, whatever the calls returned.
 */
using System;
using System.Linq;
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.Net;

namespace EquipHost
{
    /// <summary>
    /// Does the host's part: creates a provider, gives it its IP, then opens, writes, reads and closes.
    /// Usage: EquipHost provider ip file start word...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Four arguments must come before any word, but zero words is accepted, and the write
            // and read then cover no words.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: EquipHost AB500.Default|AB500.Net|AB5000.Default|AB5000.Net ip file start word...");
                return 2;
            }

            BaseEquip equip;
            switch (args[0])
            {
                case "AB500.Default": equip = new Zenrolor.Equip.AllenBradley.AB500.Default.Equip(); break;
                case "AB500.Net": equip = new Zenrolor.Equip.AllenBradley.AB500.Net.Equip(); break;
                case "AB5000.Default": equip = new Zenrolor.Equip.AllenBradley.AB5000.Default.Equip(); break;
                case "AB5000.Net": equip = new Zenrolor.Equip.AllenBradley.AB5000.Net.Equip(); break;
                default:
                    Console.Error.WriteLine("unknown provider: " + args[0]);
                    return 2;
            }
            equip.Main.ConnType = new ConnType { IP = args[1] };
            string file = args[2];
            // Write takes the block as an int and Read takes it as a string, so file is parsed for
            // Write and passed unparsed to Read; a non-numeric file or start throws from
            // int.Parse.
            int start = int.Parse(args[3]);
            object[] words = args.Skip(4).ToArray<object>();

            Console.WriteLine("Open " + equip.Open());
            Console.WriteLine("Write " + equip.Write(int.Parse(file), start, words));
            object[] read;
            Console.WriteLine("Read " + equip.Read(file, start, words.Length, out read));
            // This is printed even when Read returned false, showing whatever the provider left in
            // the buffer.
            Console.WriteLine(string.Join(" ", read));
            equip.Close();
            Console.WriteLine("Close");
            return 0;
        }
    }
}
