/*
 * Command-line entry point that copies its three arguments (working directory, chaining file,
 * final RSA file) into an Etape2Cs and runs it, returning 1 on a wrong argument count or a missing
 * file and 0 otherwise.
 */
using System;
using System.IO;

namespace Genrsa
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage : Example <dossier de travail> <fichier de chainage> <fichier RSA final>");
                return 1;
            }

            Etape2Cs etape = new Etape2Cs();
            etape.WksDir = args[0];
            etape.AnoFile = args[1];
            etape.RsaFile = args[2];
            try
            {
                etape.Process();
            }
            catch (FileNotFoundException ex)
            {
                // Only a missing file is caught; any other exception leaves Main unhandled.
                Console.WriteLine("{0} {1}", ex.Message, ex.FileName);
                return 1;
            }
            return 0;
        }
    }
}
