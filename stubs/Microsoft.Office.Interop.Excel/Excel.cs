// Stand-in for the Office PIA Microsoft.Office.Interop.Excel: only the members BRIDATOExcel calls, without COM or Excel;
// a workbook is read as its package (zip), HasVBProject telling whether it holds a VBA project.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool DisplayAlerts { get; set; }
        Workbooks Workbooks { get; }
        void Quit();
    }

    public class ApplicationClass : Application
    {
        public bool DisplayAlerts { get; set; } = true;
        public Workbooks Workbooks { get; } = new Classeurs();
        public void Quit() => Workbooks.Close();
    }

    public interface Workbooks
    {
        Workbook Open(string Filename);
        void Close();
    }

    public interface Workbook
    {
        bool HasVBProject { get; }
    }

    internal class Classeurs : Workbooks
    {
        private readonly List<Workbook> _ouverts = new List<Workbook>();

        public Workbook Open(string Filename)
        {
            var classeur = new Classeur(Filename);
            _ouverts.Add(classeur);
            return classeur;
        }

        public void Close() => _ouverts.Clear();
    }

    internal class Classeur : Workbook
    {
        public bool HasVBProject { get; }

        public Classeur(string sFichier)
        {
            // Un classeur avec macros (xlsm, xlsb...) porte son projet VBA dans la partie vbaProject.bin
            using (var zip = new ZipArchive(File.OpenRead(sFichier), ZipArchiveMode.Read))
                HasVBProject = zip.Entries.Any(e => e.Name.Equals("vbaProject.bin", StringComparison.OrdinalIgnoreCase));
        }
    }
}
