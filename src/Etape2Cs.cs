/*
 * Merges two inputs sorted on the RSS number: the ANO-PMSI file, with its key at column 22, and
 * the RSAb file, with its key at column 0. It writes an RSA output file and a chaining file, one
 * line in each for every RSAb record it keeps. Process builds the paths under WksDir, checks that
 * both inputs exist and calls CreateAnoAndRsa. CreateAnoAndRsa reads both files in step through
 * get_new_index1 and get_new_index2 and passes each RSAb record to sortie. Records with a matching
 * key get a key-derived date code and an age in days, while unmatched ones get placeholder fields;
 * mismatches and duplicates go to the error file and the counters, which are summarised in the
 * log.
 */
using System;
using System.Globalization;
using System.IO;

namespace Genrsa
{
    public class Etape2Cs
    {
        /// <summary>
        /// Column where the 20-character RSS number starts in an ANO-PMSI line; RSAb lines carry it
        /// at column 0.
        /// </summary>
        private const int POSRSS_AP = 22;
		/// <summary>
		/// Joined with NUM_FMT_VH_STC into the six-character version field "001004" of each
		/// chaining line.
		/// </summary>
		private const string NUM_FMT_ANO = "001";
		private const string NUM_FMT_VH_STC = "004";
        
        private string wksdir;
        private string ficano, ficrsa, ficanopmsi, ficrsab;
        private string ficerr, ficlog;
        /// <summary>
        /// One-character flag copied into the chaining line. The merge sets it to "1" before
        /// writing a record that has no partner, and sortie resets it to "0" after every line.
        /// </summary>
        private string cret = "0";
        
        /// <summary>
        /// Counters reset by Init: nbenr1/nbenr2 count non-empty lines read, nblv1/nblv2 empty
        /// lines skipped, nbladm1/nbladm2 duplicate keys skipped, nba10/nba20 keys found in only
        /// one file, nblsor lines written and nbok lines written while cret was "0".
        /// </summary>
        private long nberr;
        private long nbenr1;
        private long nbenr2;
        private long nbok;
        private long nba10;
        private long nblv1;
        private long nblv2;
        private long nbladm1;
        private long nbladm2;
        private long nba20;
        private long nbcrc;
        private long nba14;
        private long nblsor;

        /// <summary>
        /// With WksDir left empty, Path.Combine in Process returns the bare file names, so the
        /// inputs are looked up relative to the current directory.
        /// </summary>
        public Etape2Cs()
        {
            wksdir = ficano = ficrsa = ficanopmsi = ficrsab = String.Empty;
        }

        public string WksDir
        {
            get { return wksdir; }
            set { wksdir = value; }
        }

        /// <summary>
        /// AnoFile and RsaFile must be set before Process; both files are created anew, overwriting
        /// any existing content.
        /// </summary>
        public string AnoFile
        {
            get { return ficano; }
            set { ficano = value; }
        }

        public string RsaFile
        {
            get { return ficrsa; }
            set { ficrsa = value; }
        }

        /// <summary>
        /// Must run before each merge so that counts and the flag from an earlier run don't carry
        /// into the log.
        /// </summary>
        private void Init()
        {
            try
            {
                nberr = nbenr1 = nbenr2 =
                nbok = nba10 = nblv1 = nblv2 =
                nbladm1 = nbladm2 = nba20 =
                nbcrc = nba14 = nblsor = 0;
                cret = "0";
            }
            catch 
            {
                throw;
            }
        }
        /// <summary>
        /// Reads ANO-PMSI lines until one has a new key or the reader ends, which eof1 reports. An
        /// empty line restores the previous buffer and only bumps nblv1, so later checks still use
        /// the last real record. A line whose 20-character key at column 22 equals the previous
        /// line's key is logged as B10 and dropped, so only the first anonymous number for a
        /// recycled RSS number is merged. At end of file buf1 is null and the caller replaces it.
        /// Always returns 1, which the caller ignores.
        /// </summary>
        private int get_new_index1(StreamReader ent1, StreamWriter ptferr,
                                  string curBuf1, out string buf1, string oldbuf1,
                                  int res, bool eof2, out bool eof1)
        {
            buf1 = curBuf1;
            while (true)
            {
                oldbuf1 = buf1;
                eof1 = (buf1 = ent1.ReadLine()) == null;
                if (eof1)
                {
                    // fichier vide !
                    return 1;
                }
                if (buf1.Length == 0)
                {
                    buf1 = oldbuf1;
                    ++nblv1;
                }
                else
                {
                    nbenr1++;

                    // N° de séquence identique -> Problème de 'recyclage' des
                    //  n° de RSS : 2 clés résultant en 2 n° anonymes différents
                    // On écarte le 2nd n° anonyme
                    if (String.Compare(oldbuf1,
                            POSRSS_AP, buf1, POSRSS_AP, 20) == 0)
                    {
                        ptferr.WriteLine(
                            "B10 - Fichier ANO-PMSI : N° de RSS correspondant à " +
                            "plusieurs N° Anonyme -> Problème de 'recyclage' des " +
                            "n° de RSS : {0}{1}[ligne {2}] [{3}]",
                            Environment.NewLine, '\t', nbenr1, buf1);
                        nbladm1++;
                    }
                    else break;
                } // else 'buf1' has data on it
            } // while (true)

            return 1;
        }

        /// <summary>
        /// Same reading loop for the RSAb file, comparing the first 20 characters of consecutive
        /// lines. A repeated key means the file is not uniquely sorted; the extra line is logged as
        /// B11, counted in nbladm2 and skipped.
        /// </summary>
        private int get_new_index2(StreamReader ent2, StreamWriter ptferr,
                                    string oldbuf1, string curBuf2, out string buf2,
                                    int res, bool eof1, out bool eof2)
        {
            buf2 = curBuf2;
            while (true)
            {
                string oldbuf2 = buf2;
                eof2 = (buf2 = ent2.ReadLine()) == null;
                if (eof2)
                {
                    // fichier vide !
                    return 1;
                }
                if (buf2.Length == 0)
                {
                    buf2 = oldbuf2;
                    ++nblv2;
                }
                else
                {
                    nbenr2++;

                    // 2 lignes consécutifs avec le même N° de RSS -> marche pas !
                    if (String.Compare(oldbuf2, 0, buf2, 0, 20) == 0)
                    {
                        // Substring(0, 40) requires the duplicate line to be at least 40
                        // characters long.
                        ptferr.WriteLine(
                            "B11 - N° de RSS correspondant à " +
                            "plusieurs RSA -> Problème de tri du fichier de RSS : {0}{1}[ligne {2}] [{3} ...]",
                            Environment.NewLine, '\t', nbenr2, buf2.Substring(0, 40));
                        nbladm2++;
                    }
                    else break;
                } // else 'buf2' has data on it
            } // while (true)

            return 1;
        }

        /// <summary>
        /// Writes one line to each output for the RSAb record in buf2. A non-zero flag means buf1
        /// holds the ANO-PMSI record with the same key. Zero means the record has no partner; that
        /// branch reads only buf2, so buf1 may then be the end-of-file sentinel.
        /// </summary>
        private void sortie(string buf1, string buf2, int flag,
						StreamWriter ptferr, StreamWriter sorrsa, StreamWriter sorano)
        {
            string age;
            string rss;
            int keySum, d, dateCode, day, month, year;
            string version, filler;
            DateTime dor = DateTime.Now;

            // nblsor is both the count of written lines and the 10-digit sequence number that ties
            // each RSA line to its chaining line.
            nblsor++;
            version = NUM_FMT_ANO + NUM_FMT_VH_STC;
            if (flag != 0)
            {
                // RSA line: 12 characters from column 36, then the sequence number, then
                // everything from column 58 on, so columns 48 to 57 are dropped.
                sorrsa.WriteLine("{0}{1}{2}",
						buf2.Substring(36, 12),
						nblsor.ToString().PadLeft(10, '0'),
						buf2.Substring(58));
                // rss is the first five characters of buf1, then cret, then buf1 characters 5 to 21.
                // So rss[6..22] are exactly buf1[5..21].
                rss = String.Format("{0}{1}{2}",
						buf1.Substring(0, 5),
                       cret,
						buf1.Substring(5, 17));
                dateCode = 0;
                keySum = 0;
                // keySum adds the character codes of the 17 key characters, so it depends only on
                // the ANO-PMSI record.
                for (d = 0; d < 17; d++)
                    keySum += rss[d + 6];

                // The sum of the character codes gives a date that depends only on the key: day 1
                // to 27, month 1 to 11, year 1940 to 1950. Example: keySum = 1000 gives day = 2,
                // month = 11, year = 1950, so the text is "02/11/1950".
                day = (keySum % 27) + 1;
                month = (keySum % 11) + 1;
                year = 1940 + (keySum % 11);
                try
                {
                    // The birth date comes from RSA columns 20-21, 22-23 and 24-27 in
                    // day/month/year order, read in the fr-FR culture whatever the machine settings.
                    dor = DateTime.Parse(String.Format("{0}/{1}/{2}",
                                buf2.Substring(20, 22-21+1),
                                buf2.Substring(22, 24-23+1),
                                buf2.Substring(24, 28-25+1)), CultureInfo.GetCultureInfo("fr-FR"));
                    if (dor.Year < 1940)
                    {
                        dateCode = 2;
                    }
                }
                catch
                {
                    // dateCode is 0 for a valid date, 1 for an unparsable one and 2 for a year before
                    // 1940. The value is written into the rss field, and any value other than 0
                    // gives an age of "XXXXX".
                    dateCode = 1;
                }

				DateTime dconv;
				try
				{
					// dconv is the key-derived reference date; the age below is measured from it,
					// not from today.
					dconv = DateTime.Parse(String.Format("{0}/{1}/{2}",
						day.ToString().PadLeft(2, '0'),
                        month.ToString().PadLeft(2, '0'),
                        year.ToString().PadLeft(4, '0')), CultureInfo.GetCultureInfo("fr-FR"));
				}
				catch
				{
					// Day 1 to 27 and month 1 to 11 always make a valid day/month/year date.
					throw new InvalidOperationException(
						string.Format(@"Problème pour transformer le numéro de RSA 
						(composante 'date de naissance' de la clé RSS):
						Date d'origine :'{0}' et sa traduction '{1}'/'{2}'/'{3}'.", 
						buf1.Substring(0, 5) + cret + buf1.Substring(5, 17),
						month.ToString().PadLeft(2, '0'),
                        day.ToString().PadLeft(2, '0'),
                        year.ToString().PadLeft(4, '0')));
				}
				// Rebuilt with the date code after cret, giving 24 characters: five from buf1,
				// cret, dateCode, then buf1 columns 5 to 21.
				rss = String.Format("{0}{1}{2}{3}",
						buf1.Substring(0, 5),
						cret,
						dateCode,
						buf1.Substring(5, 17));
                if (dateCode == 0)
                {
					TimeSpan ts;

					ts = dor.Subtract(dconv);
                    // Duration makes the gap positive whichever date is earlier. Example: a birth
                    // date of 03/11/1950 against a key date of 02/11/1950 gives 1 day, written
                    // "00001". Both dates are parsed without a time, so TotalDays is whole and
                    // prints without decimals.
                    if (ts.Duration().TotalDays > 99999)
                        age = "99999";
                    else
                        age = ts.Duration().TotalDays.ToString().PadLeft(5, '0');
                }
                else age = "XXXXX";

                // A "0" at column 64 of the ANO-PMSI line gives "9" in this field; anything else
                // gives a space.
                string lp2 = " ";
                if (buf1.Substring(64, 1) == "0")
                {
                    lp2 = "9";
                }

                // In order: 9-character nss, version, 6-character session, the 24-character rss,
                // 5-character age, sequence number, RSA columns 20 to 35, finess, a fixed "0",
                // ANO-PMSI columns 48 to 64, lp2 and ANO-PMSI columns 65 to 117. buf1 must be at
                // least 118 characters long and buf2 at least 103, or Substring throws.
                sorano.WriteLine("{0}{1}{2}{3}{4}{5}{6}{7}{8}{9}{10}{11}{12}",
								buf2.Substring(36, 44-36+1), // nss
                                version, // ano-version-algo-version
                                buf2.Substring(97, 102-97+1), // session
                                rss, // rss
                                age, // age jours
                                nblsor.ToString().PadLeft(10, '0'),
                                buf2.Substring(20, 27-20+1), // ogen
                                buf2.Substring(28, 35-28+1), // sdem
                                buf1.Substring(42, 47-42+1), // finess
                                "0", // Groupage en erreur : NON -> meme si le fichier RSA est en erreur !
                                buf1.Substring(48, 64-48+1), // zone D du PMSI-MCO = rsn finess
                                lp2, // RUM sans diag : NON
                                buf1.Substring(65, 53) // rest
                                );
            }
            else
            {
                // Same RSA line as in the matched branch, so every written record appears in both
                // outputs under the same sequence number.
                sorrsa.WriteLine("{0}{1}{2}",
								buf2.Substring(36, 12),
								nblsor.ToString().PadLeft(10, '0'),
								buf2.Substring(58));
                filler = String.Empty.PadLeft(120, 'X');

                // With no partner, the chaining line keeps the nss, version, session, sequence
                // number and RSA columns 20 to 35. After the session it writes "99999", cret and
                // "9", and it fills the rest with 23 and then 78 'X' characters.
                sorano.WriteLine("{0}{1}{2}99999{3}9{4}{5}{6}{7}{8}",
								buf2.Substring(36, 44-36+1),
                                version,
                                buf2.Substring(97, 102-97+1),
                                cret, filler.Substring(0, 23),
                                nblsor.ToString().PadLeft(10, '0'),
                                buf2.Substring(20, 27-20+1), buf2.Substring(28, 35-28+1), filler.Substring(0, 78));
            }
            // Checked before cret is reset, so nbok leaves out the lines written for unmatched
            // records, which the merge flags with "1".
            if (cret == "0")
                nbok++;
            cret = "0";
            return;
        }

        /// <summary>
        /// Merges the two inputs on the RSS number, using old1 and old2 to choose which side to
        /// read next. Equal keys advance both files, and otherwise only the file with the smaller
        /// key advances. Every RSAb record reaches sortie, but ANO-PMSI records without a partner
        /// are only reported. Example: with ANO-PMSI keys A, C and RSAb keys A, B, A=A writes a
        /// matched line; C&gt;B reports B as A10 and writes it unmatched; C is then compared with
        /// the next RSAb record.
        /// </summary>
        private void CreateAnoAndRsa()
        {
            int res = 0;
            bool eof1, eof2;
            eof1 = eof2 = false;
            bool old1, old2;
            old1 = old2 = true;

            string buf1, buf2, oldbuf1;
            StreamReader ent1 = null, ent2 = null;
            StreamWriter sorano = null, sorrsa = null;
            StreamWriter ptferr = null, ptflog = null;

            // Placeholder buffers that give the readers' first duplicate checks a string to
            // compare from column 22 and from column 0.
            buf1 = String.Empty.PadLeft(29, 'X');
            buf2 = String.Empty.PadLeft(29, 'Y');

            try
            {
                ent1 = new StreamReader(ficanopmsi, System.Text.Encoding.Default);
                ent2 = new StreamReader(ficrsab, System.Text.Encoding.Default);
                sorrsa = new StreamWriter(RsaFile, false, System.Text.Encoding.Default);
                sorano = new StreamWriter(AnoFile, false, System.Text.Encoding.Default);
                // The error and log files are opened for append, so each run adds to earlier
                // content.
                ptferr = new StreamWriter(ficerr, true, System.Text.Encoding.Default);
                ptflog = new StreamWriter(ficlog, true, System.Text.Encoding.Default);

                Init();
                old1 = true;
                old2 = true;
                eof1 = eof2 = false;
                oldbuf1 = String.Empty;

                // The loop ends only when both readers have reached end of file, which is checked
                // before any read.
                while (true)
                {
                    if (eof1)
                        if (eof2)
                            break;
                    if (old1)
                    {
                        get_new_index1(ent1, ptferr, buf1, out buf1, oldbuf1, res, eof2, out eof1);
                    }
                    // After end of file a fixed 29-character sentinel stands in for the record, so
                    // the comparison below still has a string to work on.
                    if (eof1)
                        buf1 = String.Empty.PadLeft(29, 'X');

                    if (old2)
                    {
                        get_new_index2(ent2, ptferr, oldbuf1, buf2, out buf2, res, eof1, out eof2);
                    }
                    if (eof2)
                        buf2 = String.Empty.PadLeft(29, 'Y');

                    // Compares the 20-character ANO-PMSI key at column 22 with the RSAb key at
                    // column 0, using the culture-sensitive String.Compare; both files must be
                    // sorted in that same order.
                    res = String.Compare(buf1, POSRSS_AP, buf2, 0, 20);
                    if (res < 0)
                    {
                        // Once ANO-PMSI has ended, each remaining RSAb record is reported as A10B
                        // and written unmatched, and the res > 0 branch does the same, so the
                        // sentinel's sort position doesn't matter.
                        if (eof1)
                        {
                            if (!eof2)
                            {
                                ptferr.WriteLine(
                                    "A10B  - N° de RSS dans fichier RSA modifié mais pas " +
                                    "dans le fichier ANO-PMSI (fini):{0}{1}[ligne {2}] [{3} ...]",
                                    Environment.NewLine, '\t', nbenr2, buf2.Substring(0, 40));

                                cret = "1";
                                sortie(buf1, buf2, 0, ptferr, sorrsa, sorano);
                                nba10++;
                            }
                        }
                        else
                        {
                            // A smaller ANO-PMSI key has no RSAb partner, so it is only reported
                            // and counted; nothing is written for it.
                            if (!eof2)
                            {
                                ptferr.WriteLine(
                                    "A20 - N° de RSS dans fichier ANO-PMSI mais pas " +
                                    "dans le fichier de RSA modifié:{0}{1}[ligne {2}] [{3}]",
                                    Environment.NewLine, '\t', nbenr1, buf1);
                            }
                            else
                            {
                                ptferr.WriteLine(
                                    "A20B - N° de RSS dans fichier ANO-PMSI mais pas dans " +
                                    "le fichier de RSA modifié (fini) : {0}{1}[ligne {2}] [{3}]",
                                    Environment.NewLine, '\t', nbenr1, buf1);
                            }
                            nba20++;
                        }
                        old1 = true;
                        old2 = false;
                    }
                    if (res > 0)
                    {
                        // Once RSAb has ended, each remaining ANO-PMSI record is reported as A20B
                        // for either sign of res, and nothing is written.
                        if (eof2)
                        {
                            if (!eof1)
                            {
                                ptferr.WriteLine(
                                    "A20B - N° de RSS dans fichier ANO-PMSI mais pas dans le " +
                                    "fichier de RSA modifié (fini) : {0}{1}[ligne {2}] [{3}]",
                                    Environment.NewLine, '\t', nbenr1, buf1);
                                nba20++;
                            }
                        }
                        else
                        {
                            if (!eof1)
                            {
                                ptferr.WriteLine(
                                    "A10  - N° de RSS dans fichier RSA modifié mais pas " +
                                    "dans le fichier ANO-PMSI :{0}{1}[ligne {2}] [{3} ...]",
                                    Environment.NewLine, '\t', nbenr2, buf2.Substring(0, 40));
                            }
                            else
                            {
                                ptferr.WriteLine(
                                    "A10B - N° de RSS dans fichier RSA modifié mais pas dans " +
                                    "le fichier ANO-PMSI (fini): {0}{1}[ligne {2}] [{3} ...]",
                                    Environment.NewLine, '\t', nbenr2, buf2.Substring(0, 40));
                            }
                            nba10++;
                        }
                        cret = "1";
                        if (!eof2)
                            sortie(buf1, buf2, 0, ptferr, sorrsa, sorano);
                        old1 = false;
                        old2 = true;
                    }
                    // Equal keys write the matched line unless RSAb has ended, in which case buf2
                    // holds only the sentinel.
                    if (res == 0)
                    {
                        if (!eof2)
                        {
                            sortie(buf1, buf2, 1, ptferr, sorrsa, sorano);
                        }
                        old1 = true;
                        old2 = true;
                    }
                    // At the end of one file these override the choice made above, so only the
                    // other file is read until it ends too.
                    if (eof1)
                    {
                        old1 = false;
                        old2 = true;
                    }
                    if (eof2)
                    {
                        old1 = true;
                        old2 = false;
                    }
                } // while (true)

                // The final RSA file and the chaining file both receive nblsor lines, so both
                // messages report the same count.
                ptflog.WriteLine("Nombre d'enregistrements lus " +
                                        "fichier de RSA modifié: {0}", nbenr2);
                ptflog.WriteLine("Nombre d'enregistrements lus " +
                                        "fichier ANO-PMSI: {0}{1}", nbenr1, Environment.NewLine);
                ptflog.WriteLine("Nombre d'enregistrements écrit " +
                        "dans le fichier RSA final : {0}", nblsor);
                ptflog.WriteLine("     dont nombre d'enregistrements " +
                                        "sans erreur: {0}{1}", nbok, Environment.NewLine);
                ptflog.WriteLine("Nombre d'enregistrements écrit " +
                                        "dans le fichier de chainage : {0}", nblsor);
                ptflog.WriteLine(" Nombre d'enreg. dont N° RSS " +
                        "présent dans RSA modifié mais pas dans ANO-PMSI : {0}", nba10);
                ptflog.WriteLine(" Nombre d'enreg. dont N° RSS présent dans ANO-PMSI " +
                                        "mais pas dans RSA modifié : {0}", nba20);
                if (nbladm1 != 0)
                    ptflog.WriteLine(" Nombre d'enreg de correspondant à des N° de " +
                        "RSS correspondant à plusieurs N° Anonyme -> " +
                        "Problème de 'recyclage' des n° de RSS: {0}", nbladm1);
                if (nbladm2 != 0)
                    ptflog.WriteLine(" Nombre d'enreg de correspondant à des N° de RSS " +
                            "correspondant à plusieurs RSA -> " +
                            "Problème de tri du fichier de RSS : {0}", nbladm2);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing in finally flushes the writers and releases all six files even when a
                // Substring or parse error aborts the merge.
                if (ent1 != null)
                    ent1.Close();
                if (ent2 != null)
                    ent2.Close();
                if (sorrsa != null)
                    sorrsa.Close();
                if (sorano != null)
                    sorano.Close();
                if (ptferr != null)
                    ptferr.Close();
                if (ptflog != null)
                    ptflog.Close();
            }
        }

		/// <summary>
		/// Uses fixed names inside WksDir for the sorted inputs and the error and log files. A
		/// missing input stops the run with FileNotFoundException before any output is created.
		/// </summary>
		public void Process()
		{
			try
			{
                ficanopmsi = Path.Combine(WksDir, "ANO-PMSI.$$$.srt");
                ficrsab = Path.Combine(WksDir, "RSAb.$$$.srt");
				ficerr = Path.Combine(WksDir, "etape1.err");
				ficlog = Path.Combine(WksDir, "etape1.log");


				if (! File.Exists(ficanopmsi))
					throw new FileNotFoundException("ANO-PMSI non trouvé !", ficanopmsi);
				if (! File.Exists(ficrsab))
					throw new FileNotFoundException("RSAb non trouvé !", ficrsab);

                CreateAnoAndRsa();
			}
			catch
			{
				throw;
			}
		}
    }
}
