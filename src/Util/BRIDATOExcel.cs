/*
 * Starts a COM Excel instance with alerts off and uses it to tell whether a workbook file has a
 * VBA project. Create it once, call PossedeMacro as needed, then call Quit to close and release
 * Excel.
 */
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.IO;
namespace BRIDATO.Util
{
    public class BRIDATOExcel
    {
        private Microsoft.Office.Interop.Excel.Application _excelApp = null;
        public BRIDATOExcel()
        {
            _excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
            _excelApp.DisplayAlerts = false;
        }
        public bool PossedeMacro(FileInfo file)
        {
            var workbooks = _excelApp.Workbooks;
            var workBook = workbooks.Open(file.FullName);
            var hasVba = workBook.HasVBProject;
            // Closes every workbook open in this Excel instance, not only the one just opened.
            workbooks.Close();
            Marshal.ReleaseComObject(workBook);
            Marshal.ReleaseComObject(workbooks);
            return hasVba;
        }
        public bool Quit()
        {
            _excelApp.Quit();
            Marshal.ReleaseComObject(_excelApp);
            return true;
        }
    }
}
