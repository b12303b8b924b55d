/*
 * Exercises Etape2Cs end to end: each test writes the sorted inputs ANO-PMSI.$$$.srt and
 * RSAb.$$$.srt into its own temporary directory and runs Process. It then reads back out.ano,
 * out.rsa, the error codes in etape1.err and the counts in etape1.log. Ano and Rsa build
 * fixed-width lines whose shared Key is what the step matches on.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Genrsa.Tests
{
    public class Etape2CsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh directory, which
        /// Dispose deletes with its contents.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string Key(int n)
        {
            return n.ToString().PadLeft(20, '0');
        }

        // ANO-PMSI line: anonymous key (5 + 17), RSS number at 22, finess at 42, zone D at 48 to 64, rest.
        // The 17 'A' sum to 1105, so the derived date is 26/06/1945.
        private static string Ano(int n, string prefix = "ABCDE", char col64 = '1')
        {
            return prefix + new string('A', 17) + Key(n) + "750100" + "ZONED00000000000" + col64 + new string('R', 53);
        }

        // RSA line: RSS number, birth date at 20, sdem at 28, nss at 36, session at 97.
        private static string Rsa(int n, string birth = "06071945")
        {
            // The last three digits of the key follow NSSNUMBER, e.g. 001 for n = 1, and head each
            // out.rsa line.
            return Key(n) + birth + "15012024" + "NSSNUMBER" + Key(n).Substring(17) + new string('-', 49) + "202401";
        }

        private void Run(string[] ano, string[] rsa)
        {
            File.WriteAllLines(Path.Combine(dir, "ANO-PMSI.$$$.srt"), ano);
            File.WriteAllLines(Path.Combine(dir, "RSAb.$$$.srt"), rsa);
            // A culture that reads dates month first: the step must still read them day first.
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Etape2Cs etape = new Etape2Cs();
            etape.WksDir = dir;
            etape.AnoFile = Path.Combine(dir, "out.ano");
            etape.RsaFile = Path.Combine(dir, "out.rsa");
            etape.Process();
        }

        private string[] Output(string name)
        {
            return File.ReadAllLines(Path.Combine(dir, name));
        }

        private string[] ErrorCodes()
        {
            // Tab-indented lines are skipped; the code is the first space-separated word of each
            // other line.
            return Output("etape1.err").Where(l => !l.StartsWith("\t")).Select(l => l.Split(' ')[0]).ToArray();
        }

        [Fact]
        public void Process_MergesBothFiles()
        {
            // Key 1 is in both inputs, key 2 only in ANO-PMSI and key 3 only in RSA: one match and
            // one unmatched record on each side.
            Run(new[] { Ano(1), Ano(2) }, new[] { Rsa(1), Rsa(3) });

            // The unmatched ANO key 2 still yields an out.ano line, with 99999 in place of the
            // anonymous prefix and X fill.
            Assert.Equal(new[]
            {
                "NSSNUMBER001004202401" + "ABCDE00" + new string('A', 17) + "00010" + "0000000001" +
                    "06071945" + "15012024" + "750100" + "0" + "ZONED000000000001" + " " + new string('R', 53),
                "NSSNUMBER001004202401" + "99999" + "1" + "9" + new string('X', 23) + "0000000002" +
                    "06071945" + "15012024" + new string('X', 78),
            }, Output("out.ano"));
            // Both RSA lines are kept, numbered 1 and 2 in order, whether matched or not.
            Assert.Equal(new[]
            {
                "NSSNUMBER001" + "0000000001" + new string('-', 39) + "202401",
                "NSSNUMBER003" + "0000000002" + new string('-', 39) + "202401",
            }, Output("out.rsa"));
            Assert.Equal(new[] { "A20", "A10B" }, ErrorCodes());
            string log = File.ReadAllText(Path.Combine(dir, "etape1.log"));
            Assert.Contains("fichier de RSA modifié: 2", log);
            Assert.Contains("fichier ANO-PMSI: 2", log);
            Assert.Contains("fichier RSA final : 2", log);
            Assert.Contains("sans erreur: 1", log);
            Assert.Contains("mais pas dans ANO-PMSI : 1", log);
            Assert.Contains("mais pas dans RSA modifié : 1", log);
        }

        [Fact]
        public void Process_MissingInputCreatesNoOutput()
        {
            File.WriteAllLines(Path.Combine(dir, "ANO-PMSI.$$$.srt"), new[] { Ano(1) });
            Etape2Cs etape = new Etape2Cs();
            etape.WksDir = dir;
            etape.AnoFile = Path.Combine(dir, "out.ano");
            etape.RsaFile = Path.Combine(dir, "out.rsa");

            // Only the ANO input exists, so Process must throw naming the RSA input and leave that
            // single file as the directory's only content: no output, log or error file.
            FileNotFoundException ex = Assert.Throws<FileNotFoundException>(() => etape.Process());
            Assert.Equal(Path.Combine(dir, "RSAb.$$$.srt"), ex.FileName);
            Assert.Single(Directory.GetFiles(dir));
        }

        [Fact]
        public void Process_SkipsBlankLinesAndDuplicateKeys()
        {
            Run(new[] { Ano(1), "", Ano(1, "VWXYZ"), Ano(2) }, new[] { Rsa(1), "", Rsa(1), Rsa(2) });

            string[] ano = Output("out.ano");
            // The first line of a duplicated key wins, so VWXYZ never appears.
            Assert.Equal(new[] { "ABCDE", "ABCDE" }, ano.Select(l => l.Substring(21, 5)));
            Assert.Equal(new[] { "0000000001", "0000000002" }, ano.Select(l => l.Substring(50, 10)));
            Assert.Equal(new[] { "B10", "B11" }, ErrorCodes());
            string log = File.ReadAllText(Path.Combine(dir, "etape1.log"));
            // The duplicate counts toward the 3; the blank line does not.
            Assert.Contains("fichier ANO-PMSI: 3", log);
            Assert.Contains("plusieurs N° Anonyme -> Problème de 'recyclage' des n° de RSS: 1", log);
            Assert.Contains("plusieurs RSA -> Problème de tri du fichier de RSS : 1", log);
        }

        [Fact]
        public void Process_BirthDateAndColumn64Rules()
        {
            Run(new[] { Ano(1, col64: '0'), Ano(2), Ano(3) },
                new[] { Rsa(1), Rsa(2, "01011935"), Rsa(3, "99999999") });

            string[] ano = Output("out.ano");
            Assert.Equal(new[] { "00", "02", "01" }, ano.Select(l => l.Substring(26, 2)));
            // 00010 at 45 comes with the 1945 birth date; the 1935 and unparsable dates both give
            // XXXXX.
            Assert.Equal(new[] { "00010", "XXXXX", "XXXXX" }, ano.Select(l => l.Substring(45, 5)));
            // Column 64 set to '0' gives '9' at 100; with '1', as in the merge test, that position
            // stays a space.
            Assert.Equal(new[] { '9', ' ', ' ' }, ano.Select(l => l[100]));
        }
    }
}
