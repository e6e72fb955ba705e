/*
 * Resolves working folders as subfolders of the user's Documents folder under Csv2Crm and creates
 * them on demand. If creating the folder throws, the Documents folder itself is returned instead,
 * so callers still get a path.
 */
using System;
using System.IO;

namespace CsvToCrmWpf
{
    public class Folders
    {
        public static string GetWorkingFolder(string folder)
        {
            // For example, "Log" gives the Csv2Crm\Log path under Documents.
            var returnFolder = ApplicationDataDirectory + "\\Csv2Crm\\" + folder;

            try
            {
                CreateFolder(returnFolder);
            }
            catch (Exception)
            {
                returnFolder = ApplicationDataDirectory;
            }

            return returnFolder;
        }


        public static string ApplicationDataDirectory
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                
            }
        }

        public static void CreateFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
    }
}
