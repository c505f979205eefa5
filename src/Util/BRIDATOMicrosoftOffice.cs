/*
 * Maps a file extension, given without its dot and in any letter case, to the Office URI scheme of
 * the application that opens it, or to an empty string when the extension is not listed.
 */
using Microsoft.Office.Interop.Excel;
using System;
namespace BRIDATO.Util
{
    public static class BRIDATOMicrosoftOffice
    {
        public static string RecupererProtocolOffice(string extension)
        {
            // A null extension throws here, and an extension passed with its leading dot matches
            // no case.
            switch (extension.ToLower())
            {
                case "doc":
                case "dot":
                case "docm":
                case "docx":
                case "dotm":
                case "dotx":
                    return "ms-word";
                case "csv":
                case "xls":
                case "xlsb":
                case "xlsm":
                case "xlsx":
                    return "ms-excel";
                case "pot":
                case "pps":
                case "ppt":
                case "potm":
                case "potx":
                case "ppsm":
                case "pptm":
                case "pptx":
                    return "ms-powerpoint";
                case "vsd":
                case "vsdx":
                    return "ms-visio";
                default:
                    return string.Empty;
            }
        }
    }
}
