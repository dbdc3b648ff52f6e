/*
 * Archives index files and their data files into zip files. Main walks every .ind file under the
 * folder in args[0] and reads an archive date from it. If the year is after 2012 and the file name
 * is not yet in inddone.xml, it zips the .ind file and its .out file into args[1]. It writes one
 * semicolon-separated log line per outcome and saves the updated name list when the walk ends.
 */
using Syncfusion.Compression.Zip;
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;

namespace DalmeBex
{
    class Program
    {
        
        static void Main(string[] args)
        {
            // Holds the names of .ind files already archived, as rows of a single column, loaded
            // from and saved back to inddone.xml in args[1].
            DataSet inddone = new DataSet();
            string logfile = ""; string Datum = ""; string eingabe = "";  string dateiname = ""; int jahr = 0;
            if (args.Count() < 2)
            {
                return;
            }
            // args[1] is joined to file names without a separator, so it must end with a path
            // separator.
            logfile = args[1] + DateTime.Now.ToString("yyyyMMddHHmmss") + "_protokoll.log";
            if (File.Exists(args[1] + "inddone.xml"))
            {
                inddone.ReadXml(args[1] + "inddone.xml");
            }
            // A list saved with no row holds no table, so it gets the table a new list gets.
            if (inddone.Tables.Count == 0)
            {
                DataTable mytable = new DataTable();
                mytable.Columns.Add("indfile");
                inddone.Tables.Add(mytable);
            }
            // The log gets a new name on each run from the timestamp, so earlier logs are not
            // overwritten.
            StreamWriter writelog = new StreamWriter(logfile);
            writelog.WriteLine("DatumZeit;Dateiname;Datum;Jahr;ZIP Index;ZIP Daten;Resultat");

            
            foreach (var file in Directory.EnumerateFiles(args[0], "*.ind", SearchOption.AllDirectories))
            {
               
                Console.WriteLine(file);
                // Date and year are reset for each file, so a file without the date field is not
                // given the previous file's date.
                Datum = ""; jahr = 0;
                bool stop = false;
                using (StreamReader sr = new StreamReader(file))
                {
                    while ((eingabe = sr.ReadLine()) != null && !stop)
                    {
                        // Only a whole line equal to the marker, in any letter case, counts; the
                        // date is read from the line after it.
                        if (eingabe.ToUpper() == "GROUP_FIELD_NAME:ARCHIVDATE")
                        {
                            eingabe = sr.ReadLine();
                            // The dots in the pattern match any character, so 01-02-2013 matches
                            // as well, and the Replace below leaves it unchanged.
                            Regex datformat = new Regex(@"\d{2}.\d{2}.\d{4}");
                            // ReadLine gives null when the marker is the last line, and the empty
                            // string then yields no match and year 0.
                            Match datmatch = datformat.Match(eingabe ?? "");
                            Datum = datmatch.ToString();
                            // The year is taken from the last four characters of the match.
                            // For example, 01.02.2013 gives 2013; no match leaves year 0.
                            jahr = datmatch.Success ? Convert.ToInt32(Datum.Substring(Datum.Length - 4)) : 0;
                            Datum = Datum.Replace(".", "_");
                            stop = true;
                        }
                    }
                    sr.Close();
                }
                bool gefunden = false;
                // Files are matched by name alone, so two .ind files with the same name in
                // different folders share one record.
                foreach (DataRow dtr in inddone.Tables[0].Rows)
                {
                    if (dtr[0].ToString() == Path.GetFileName(file))
                    {
                        gefunden = true;
                    }
                }
                dateiname = "";
                dateiname =  Path.GetFileName(file);
                if ((jahr > 2012) && (gefunden == false))
                {
                    
                    string indfile = file;

                    // With Datum 01_02_2013 and a.ind this gives args[1] + "01_02_2013_a.ind.zip".
                    string zip1file = args[1] + Datum + "_" + Path.GetFileName(indfile) + ".zip";
                    // The data file must sit beside the .ind file with the same name and the
                    // extension .out.
                    string outfile = Path.ChangeExtension(indfile, ".out");
                    string zip2file = args[1] + Datum + "_" + Path.GetFileName(outfile) + ".zip";
                    bool zipped = false;
                    if ((File.Exists(indfile)) && (File.Exists(outfile)))
                    {
                        // An existing zip is never overwritten; a numbered name is chosen instead.
                        if (File.Exists(zip1file))
                        {
                            zip1file = newfilename(args[1], Datum, Path.GetFileName(indfile));
                        }
                        if (File.Exists(zip2file))
                        {
                            zip2file = newfilename(args[1], Datum, Path.GetFileName(outfile));
                        }
                        string resultzip = "";
                        resultzip = CompressFile(indfile, zip1file);
                        zipped = (resultzip == "");
                        if (resultzip != "")
                        {
                            writelog.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ";" + dateiname + ";" + Datum + ";" + jahr.ToString() + ";" + Path.GetFileName(zip1file) + ";" + Path.GetFileName(zip2file) + ";Error ZIP");
                        }
                        // The data file is zipped even when the index zip failed, and each failure
                        // writes its own error line.
                        resultzip = CompressFile(outfile, zip2file);
                        zipped = zipped && (resultzip == "");
                        if (resultzip != "")
                        {
                            writelog.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ";" + dateiname + ";" + Datum + ";" + jahr.ToString() + ";" + Path.GetFileName(zip1file) + ";" + Path.GetFileName(zip2file) + ";Error ZIP");
                        }
                    }                    
                    else
                    {
                        // Either file is missing, so nothing is zipped and the log shows the zip
                        // names that were planned.
                        writelog.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ";" + dateiname + ";" + Datum + ";" + jahr.ToString() + ";" + Path.GetFileName(zip1file) + ";" + Path.GetFileName(zip2file) + ";Error ZIP");
                    }
                    // The "done" line and the XML record are written only when both zips were
                    // made, so a file whose zip failed or whose data file is missing is tried again.
                    if (zipped)
                    {
                        writelog.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ";" + dateiname + ";" + Datum + ";" + jahr.ToString() + ";" + Path.GetFileName(zip1file) + ";" + Path.GetFileName(zip2file) + ";done");
                        DataRow row = inddone.Tables[0].NewRow();
                        row[0] = dateiname;
                        
                        
                        inddone.Tables[0].Rows.Add(row);
                    }
                }
                else
                {
                    // Files already in the list write nothing, so only new files with a year of
                    // 2012 or earlier, or with no date, are logged as out of range.
                    if (gefunden == false)
                    {
                        writelog.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ";" + dateiname + ";" + Datum + ";" + jahr.ToString() + ";;;out of range");
                    }
                }
            }
            writelog.Close();
            // The list is saved only here, after every file has been handled.
            inddone.WriteXml(args[1] + "inddone.xml");
        }
        /// <summary>
        /// Returns the first zip name that does not exist, trying the plain name first and then 0,
        /// 1, 2 and so on. For example, if 01_02_2013_a.ind.zip exists, it returns
        /// 01_02_2013_0_a.ind.zip.
        /// </summary>
        static string newfilename(string path, string datum, string filename)
        {
            string zipfile = "";
            int i = 0;
            zipfile = path + datum + "_" + filename + ".zip";
            while (File.Exists(zipfile))
            {
                zipfile = path + datum + "_" + i.ToString() + "_" + filename + ".zip";
                i++;
            }
            return zipfile;

        }
        /// <summary>
        /// Returns an empty string on success, or "Error: " plus the exception message. Callers
        /// test only for emptiness, so the message is not logged.
        /// </summary>
        static string CompressFile(String sourceFileName, String destfilename)
        {
            try
            {
                ZipArchive zipArchive = new ZipArchive();
                zipArchive.DefaultCompressionLevel = Syncfusion.Compression.CompressionLevel.Best;               
                zipArchive.AddFile(sourceFileName);
                zipArchive.Save(destfilename);

                return ("");
            }
            catch (Exception ex)
            {
                return("Error: " + ex.Message);
            }
        }
    }
}
