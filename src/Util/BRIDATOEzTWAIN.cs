/*
 * Converts every page of a source image file into a multipage TIFF, PDF or DCX file through the
 * native Eztwain3 library, called by P/Invoke. The constructor finds the library in an
 * architecture-specific subfolder of the current directory, or else in the current directory
 * itself. When the subfolder is used, it preloads the library and its companion DLLs, then sets
 * the application title and key. The finalizer releases the preloaded modules. Convert sets
 * format, quality and page size, opens the destination, lets ajoutePage copy each source page into
 * it, then closes it and maps the close code to ConversionResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace BRIDATO.Util
{
    public class BRIDATOEzTWAIN
    {
        /// <summary>
        /// Bare file name used by every EZTwain import; it resolves to whichever module of that
        /// name is already loaded or found on the search path.
        /// </summary>
        private const string EZ_DLL = "Eztwain3.dll";
        private const string APP = "AZUR SCAN";
        /// <summary>
        /// Passed to SetApplicationKey on each construction.
        /// </summary>
        private const int Licence = 0;

        #region DLL - Session
        #region DLL Kernel32
        /// <summary>
        /// Returns IntPtr.Zero on failure, which the constructor checks for each DLL it preloads.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]string lpFileName);

        [DllImport("Kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
        private static extern int FreeLibrary(IntPtr handle);
        #endregion

        #region Method DLL EZTwain
        [DllImport(EZ_DLL, EntryPoint = "TWAIN_SetAppTitle", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern void SetAppTitle(string sAppTitle);

        [DllImport(EZ_DLL, EntryPoint = "TWAIN_SetApplicationKey", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern void SetApplicationKey(int nKey);

        [DllImport(EZ_DLL, EntryPoint = "TWAIN_SetMultipageFormat", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int SetMultipageFormat(int nFF);

        [DllImport(EZ_DLL, EntryPoint = "TWAIN_SetJpegQuality", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern void SetJpegQuality(int nQ);

        [DllImport(EZ_DLL, EntryPoint = "TWAIN_BeginMultipageFile", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int BeginMultipageFile(string sFileName);

        [DllImport(EZ_DLL, EntryPoint = "DIB_GetFilePageCount", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int DIB_FilePageCount(string sFileName);

        /// <summary>
        /// Sets which zero-based page the next DIB_LoadFromFilename call reads, as ajoutePage uses
        /// it.
        /// </summary>
        [DllImport(EZ_DLL, EntryPoint = "DIB_SelectPageToLoad", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern void DIB_SelectPageToLoad(int nPage);

        [DllImport(EZ_DLL, EntryPoint = "DIB_LoadFromFilename", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr DIB_LoadFromFilename(string sFileName);

        [DllImport(EZ_DLL, EntryPoint = "TWAIN_DibWritePage", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int DibWritePage(IntPtr hdib);

        [DllImport(EZ_DLL, EntryPoint = "TWAIN_EndMultipageFile", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern int EndMultipageFile();

        [DllImport(EZ_DLL, EntryPoint = "DIB_Free", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern void DIB_Free(IntPtr hdib);

        /// <summary>
        /// The returned bool is not checked by Convert.
        /// </summary>
        [DllImport(EZ_DLL, EntryPoint = "PDF_SelectPageSize", ExactSpelling = true, CharSet = CharSet.Ansi)]
        public static extern bool SelectPageSize(int nPaper);
        #endregion

        #region public enum
        /// <summary>
        /// Same names and values as ConversionResult; Convert returns only ConversionResult.
        /// </summary>
        public enum Conversion
        {
            [Description("Success")]
            Success = 0,

            [Description("The required EZTiff.dll, EZDcx.dll or EZPdf.dll failed to load.")]
            FailedToLoad = -3,

            [Description("Write error: Output device is full?")]
            WriteError = -4,

            [Description("Internal error")]
            InternalError = -5,

            [Description("Multipage file not open")]
            MultipageError = -6,
        }

        /// <summary>
        /// Cast to int and passed unchanged to SetMultipageFormat, so the values must match the
        /// library's format codes.
        /// </summary>
        public enum ConversionType
        {
            MULTIPAGE_TIFF = 0,
            MULTIPAGE_PDF = 1,
            MULTIPAGE_DCX = 2,
        }

        /// <summary>
        /// Several names share a value (PAPER_A4LETTER and PAPER_A4 are both 1), so converting a
        /// value back to a name may give either alias. Value 8 has no name.
        /// </summary>
        public enum PaperSize
        {
            PAPER_NONE = 0,
            PAPER_A4LETTER = 1,
            PAPER_A4 = 1,
            PAPER_B5LETTER = 2,
            PAPER_JISB5 = 2,
            PAPER_USLETTER = 3,
            PAPER_USLEGAL = 4,
            PAPER_A5 = 5,
            PAPER_B4 = 6,
            PAPER_ISOB4 = 6,
            PAPER_B6 = 7,
            PAPER_ISOB6 = 7,
            PAPER_USLEDGER = 9,
            PAPER_USEXECUTIVE = 10,
            PAPER_A3 = 11,
            PAPER_B3 = 12,
            PAPER_ISOB3 = 12,
            PAPER_A6 = 13,
            PAPER_C4 = 14,
            PAPER_C5 = 15,
            PAPER_C6 = 16,
            PAPER_4A0 = 17,
            PAPER_2A0 = 18,
            PAPER_A0 = 19,
            PAPER_A1 = 20,
            PAPER_A2 = 21,
            PAPER_A7 = 22,
            PAPER_A8 = 23,
            PAPER_A9 = 24,
            PAPER_A10 = 25,
            PAPER_ISOB0 = 26,
            PAPER_ISOB1 = 27,
            PAPER_ISOB2 = 28,
            PAPER_ISOB5 = 29,
            PAPER_ISOB7 = 30,
            PAPER_ISOB8 = 31,
            PAPER_ISOB9 = 32,
            PAPER_ISOB10 = 33,
            PAPER_JISB0 = 34,
            PAPER_JISB1 = 35,
            PAPER_JISB2 = 36,
            PAPER_JISB3 = 37,
            PAPER_JISB4 = 38,
            PAPER_JISB6 = 39,
            PAPER_JISB7 = 40,
            PAPER_JISB8 = 41,
            PAPER_JISB9 = 42,
            PAPER_JISB10 = 43,
            PAPER_C0 = 44,
            PAPER_C1 = 45,
            PAPER_C2 = 46,
            PAPER_C3 = 47,
            PAPER_C7 = 48,
            PAPER_C8 = 49,
            PAPER_C9 = 50,
            PAPER_C10 = 51,
            PAPER_USSTATEMENT = 52,
            PAPER_BUSINESSCARD = 53,
        }

        /// <summary>
        /// Convert casts EndMultipageFile's int straight to this type, so a code not listed here is
        /// returned as an unnamed enum value rather than rejected.
        /// </summary>
        public enum ConversionResult
        {
            [Description("Success")]
            Success = 0,

            [Description("The required EZTiff.dll, EZDcx.dll or EZPdf.dll failed to load.")]
            FailedToLoad = -3,

            [Description("Write error: Output device is full?")]
            WriteError = -4,

            [Description("Internal error")]
            InternalError = -5,

            [Description("Multipage file not open")]
            MultipageError = -6,
        }
        #endregion

        /// <summary>
        /// Module handles from the constructor's preload, in load order. It stays empty when the
        /// DLL was found only in the current directory.
        /// </summary>
        private List<IntPtr> _handles = new List<IntPtr>();
        #endregion

        #region Constructor/Desctructor
        public BRIDATOEzTWAIN()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the folder matches
            // the process bitness, e.g. <current dir>\win-x64\Eztwain3.dll.
            String sDir = Path.Combine(Environment.CurrentDirectory, IntPtr.Size == 8 ? "win-x64" : "win-x86");
            String sFile = Path.Combine(sDir, EZ_DLL);
            Boolean isDllDansSousDossier = true;

            if (!File.Exists(sFile))
            {
                isDllDansSousDossier = false;
                // A relative path, so File.Exists checks it against the current directory, the
                // same directory the subfolder path starts from.
                if (!File.Exists(EZ_DLL))
                {
                    throw new BRIDATOException("La ressource '" + EZ_DLL + "' est inexistante dans le dossier '" + Environment.CurrentDirectory + "' et son sous-dossier '" + sDir + "'");
                }
            }

            // The flag is true whenever the arch subfolder holds the main DLL,
            // for either bitness; only then are the companion DLLs preloaded by full path, so
            // later calls by plain name resolve to these already-loaded modules.
            if (isDllDansSousDossier)
            {
                foreach (String dll in new String[] { EZ_DLL, "EZCurl.dll", "EZDcx.dll", "EZGif.dll", "EZJpeg.dll", "EZOcr.dll", "EZPdf.dll", "EZPng.dll", "EZSymbol.dll", "EZTiff.dll" })
                {
                    // Any failure throws at once; handles already added stay in _handles.
                    IntPtr handle = LoadLibrary(Path.Combine(sDir, dll));
                    if (handle == IntPtr.Zero)
                    {
                        throw new BRIDATOException("Echec du chargement de la dll '" + Path.Combine(sDir, dll) + "'");
                    }
                    _handles.Add(handle);
                }
            }
            // Runs on every construction, with or without the preload, so the library's title and
            // key are set before Convert uses it.
            BRIDATOEzTWAIN.SetAppTitle(APP);
            BRIDATOEzTWAIN.SetApplicationKey(BRIDATOEzTWAIN.Licence);
        }

        /// <summary>
        /// Runs only at garbage collection, so the modules stay loaded until then. FreeLibrary
        /// results are ignored.
        /// </summary>
        ~BRIDATOEzTWAIN()
        {
            foreach (IntPtr handle in _handles)
            {
                FreeLibrary(handle);
            }
        }
        #endregion

        /// <summary>
        ///  Ajout d'une page au PDF
        /// </summary>
        /// <param name="src">Fichier à ajouté</param>
        /// <param name="dest">Fichier de destination</param>
        /// <param name="iQuality">Qualité de l'image à ajouté</param>
        /// <param name="type">Type de fichier de destination (exple PDF)</param>
        /// <returns>Resultat de l'ajout</returns>
        public ConversionResult Convert(FileInfo src, FileInfo dest, int iQuality, ConversionType type)
        {
            try
            {
                // Clamps only below -1 and above 100: -5 becomes 1, -1 and 0 pass through
                // unchanged, and 150 becomes 100.
                if (iQuality < -1) iQuality = 1;
                if (iQuality > 100) iQuality = 100;
                // This exception is caught by the outer catch below and replaced by the generic
                // conversion error, so callers never see this message.
                if (!src.Exists)
                {
                    throw new BRIDATOException("Le fichier " + src.Name + " est inexistant ou inaccessible.");
                }

                // Format, quality and A4 page size are handed to the library before the
                // destination is opened. The page size is fixed here whatever the format.
                SetMultipageFormat((int)type);
                SetJpegQuality(iQuality);
                SelectPageSize((int)PaperSize.PAPER_A4);

                // A nonzero result throws before any page is written. The outer catch rethrows it
                // without calling EndMultipageFile.
                if (BeginMultipageFile(dest.FullName) != 0)
                {
                    throw new BRIDATOException("Erreur lors de la conversion du fichier " + dest.Name + " en PDF.");
                }
                // Any failure while adding pages is rethrown as a single exception, after the
                // multipage file has been closed.
                try
                {
                    ajoutePage(src);
                }
                catch
                {
                    EndMultipageFile();
                    throw new BRIDATOException("Erreur lors de la conversion du fichier " + dest.Name + " en PDF.");
                }
                // Reached only when every page was added. Its code becomes the return value, e.g.
                // -4 maps to ConversionResult.WriteError.
                Int32 iResult = EndMultipageFile();
                // FileInfo caches file state, so Refresh is needed for dest.Exists and dest.Length
                // to reflect the newly written file.
                dest.Refresh();
                return (ConversionResult)iResult;
            }
            catch
            {
                throw new BRIDATOException("Erreur lors de la conversion du fichier " + dest.Name + " en PDF.");
            }
        }

        /// <summary>
        /// Copies all pages of one file into the currently open multipage file. Convert must call
        /// BeginMultipageFile first and EndMultipageFile afterwards.
        /// </summary>
        private void ajoutePage(FileInfo page)
        {
            // Pages are indexed from 0 to iNbPages - 1. A count of 0 or less skips the loop, and
            // Convert still closes the file with no pages added.
            Int32 iNbPages = DIB_FilePageCount(page.FullName);

            for (Int32 i = 0; i < iNbPages; i++)
            {
                DIB_SelectPageToLoad(i);
                IntPtr iDIB = DIB_LoadFromFilename(page.FullName);
                // A failed load stops the loop by throwing; pages written before it stay in the
                // output, and no handle exists to free.
                if (iDIB == IntPtr.Zero)
                {
                    throw new BRIDATOException("Erreur lors de l'ajout du fichier.");
                }
                DibWritePage(iDIB);
                // Each loaded image is released right after being written, so only one page image
                // is held at a time. DibWritePage's result is not checked.
                DIB_Free(iDIB);
            }

        }
    }
}
