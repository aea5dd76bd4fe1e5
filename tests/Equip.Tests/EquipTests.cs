/*
 * Runs all four providers through BaseEquip with xUnit. A write and a read of the same block and
 * start must return equal words, and Open must fail while DTL32_NO_DRIVER is set or after the
 * saved driver file is overwritten. Non-numeric and too-long addresses must fail, and the two
 * network providers must keep separate words for each IP.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using Zenrolor.Equips;
using Zenrolor.Equips.Connection.Net;

// the DTL32 stand-in keeps one driver and one memory for the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Equip.Tests
{
    public class EquipTests
    {
        // the stand-in reads DTL32_NO_DRIVER from the native environment
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
        /// <summary>
        /// unsetenv is paired with setenv and called in a finally block, so a failing assertion
        /// does not leave the variable set for the tests that run after it.
        /// </summary>
        [DllImport("libc")]
        private static extern int unsetenv(string name);

        /// <summary>
        /// Any name other than the first three yields AB5000.Net. The default IP is loopback for
        /// the tests that use a single IP.
        /// </summary>
        private static BaseEquip Create(string provider, string ip = "127.0.0.1")
        {
            BaseEquip equip;
            switch (provider)
            {
                case "AB500.Default": equip = new Zenrolor.Equip.AllenBradley.AB500.Default.Equip(); break;
                case "AB500.Net": equip = new Zenrolor.Equip.AllenBradley.AB500.Net.Equip(); break;
                case "AB5000.Default": equip = new Zenrolor.Equip.AllenBradley.AB5000.Default.Equip(); break;
                default: equip = new Zenrolor.Equip.AllenBradley.AB5000.Net.Equip(); break;
            }
            equip.Main.ConnType = new ConnType { IP = ip };
            return equip;
        }

        private static object[] Words(int count, int first)
        {
            // These are consecutive ints from first, so Words(150, -75) gives -75 through 74,
            // boxed to match the object[] buffers.
            return Enumerable.Range(first, count).Cast<object>().ToArray();
        }

        [Theory]
        [InlineData("AB500.Default")]
        [InlineData("AB500.Net")]
        [InlineData("AB5000.Default")]
        [InlineData("AB5000.Net")]
        public void WritesReadBackAndReopens(string provider)
        {
            // 150 words cross the 100-word chunks of AB500.Default and AB5000.Net; the first 75 are negative
            BaseEquip equip = Create(provider);
            object[] words = Words(150, -75);
            Assert.True(equip.Open());
            Assert.True(equip.Write(7, 10, words));
            object[] read;
            Assert.True(equip.Read("7", 10, words.Length, out read));
            // Assert.Equal compares element by element, so the read words must come back as boxed
            // ints of equal value, not as strings or other number types.
            Assert.Equal(words, read);
            equip.Close();
            // The second Open checks that Close leaves the provider ready to be opened again.
            Assert.True(equip.Open());
        }

        [Theory]
        [InlineData("AB500.Default", "AB500.DriverName.bin")]
        [InlineData("AB500.Net", "AB500.DriverName.bin")]
        [InlineData("AB5000.Default", "AB5000.DriverName.bin")]
        [InlineData("AB5000.Net", "AB5000.DriverName.bin")]
        public void OpenSavesTheListedDriverAndRefusesAnUnlistedOne(string provider, string file)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", file);
            // The file is deleted first so that the text checked below comes from this run's Open.
            File.Delete(path);
            BaseEquip equip = Create(provider);
            // a failed driver list saves nothing, so the next Open lists again
            setenv("DTL32_NO_DRIVER", "1", 1);
            try
            {
                Assert.False(equip.Open());
            }
            finally
            {
                unsetenv("DTL32_NO_DRIVER");
            }
            Assert.True(equip.Open());
            Assert.StartsWith("AB_ETH-1", File.ReadAllText(path));

            // Overwriting the file with another driver name must make the Open after Close fail.
            File.WriteAllText(path, "OTHER");
            equip.Close();
            try
            {
                Assert.False(equip.Open());
            }
            finally
            {
                // The file is deleted in finally, so later runs start without the altered name.
                File.Delete(path);
            }
        }

        [Fact]
        public void AB500DefaultRefusesMoreThan256Words()
        {
            BaseEquip equip = Create("AB500.Default");
            object[] read;
            // The read must fail, yet it must still return a non-null buffer whose entries are all
            // 0, since Assert.All throws on null.
            Assert.False(equip.Read("7", 0, 300, out read));
            Assert.All(read, w => Assert.Equal(0, w));
            Assert.False(equip.Write(7, 0, Words(300, 1)));
        }

        [Theory]
        [InlineData("AB500.Default")]
        [InlineData("AB500.Net")]
        [InlineData("AB5000.Default")]
        [InlineData("AB5000.Net")]
        public void RefusedAddressesFailAndNoWordsSucceed(string provider)
        {
            BaseEquip equip = Create(provider);
            object[] read;
            Assert.False(equip.Read("X", 0, 3, out read));
            // Here 995 + 10 = 1005 runs too far and must fail, just as block "X" fails because it
            // is not a number.
            Assert.False(equip.Read("7", 995, 10, out read));
            Assert.False(equip.Write(7, 995, Words(10, 1)));
            // Writing zero words must report success.
            Assert.True(equip.Write(7, 0, new object[0]));
        }

        [Theory]
        [InlineData("AB500.Net")]
        [InlineData("AB5000.Net")]
        public void EachIPIsItsOwnPLC(string provider)
        {
            object[] words = Words(3, 40);
            Assert.True(Create(provider, "127.0.0.1").Write(9, 0, words));
            object[] read;
            Assert.True(Create(provider, "127.0.0.2").Read("9", 0, 3, out read));
            Assert.NotEqual(words, read);
        }
    }
}
