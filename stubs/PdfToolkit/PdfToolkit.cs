/*
 * Stand-in for the commercial PDF toolkit the renderer uses (PDFRenderApp.cs): converts a PDF
 * to PostScript with Ghostscript's ps2write device, applying the print options Ghostscript can.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PdfToolkit
{
    public sealed class PdfPrintOptions
    {
        public PdfPrintOptions()
        {
            PageRange = "all";
            Copies = 1;
            Color = true;
        }

        // "all" or empty = all pages, else a page list such as "1-3" or "1,3,5-7".
        public string PageRange { get; set; }
        public int Copies { get; set; }
        // A Ghostscript paper name ("letter", "a4", ...); null = keep the document's page size.
        public string PaperSize { get; set; }
        public bool Landscape { get; set; }
        public bool Color { get; set; }
        // ps2write (Ghostscript 10.00) keeps neither -dDuplex nor a "<</Duplex true>> setpagedevice"
        // prefix in its output, so Duplex is accepted but not applied.
        public bool Duplex { get; set; }
    }

    public sealed class PdfToPsConverter
    {
        // Ghostscript's console executable; on Windows it is gswin64c.
        private const string GhostscriptExe = "gs";

        // Portrait width and height in points of the paper names whose landscape size is given
        // to Ghostscript explicitly.
        private static readonly Dictionary<string, int[]> PaperPoints = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "letter", new[] { 612, 792 } },
            { "legal", new[] { 612, 1008 } },
            { "11x17", new[] { 792, 1224 } },
            { "a3", new[] { 842, 1191 } },
            { "a4", new[] { 595, 842 } },
            { "a5", new[] { 420, 595 } },
            { "b4", new[] { 709, 1001 } },
            { "b5", new[] { 499, 709 } }
        };

        private PdfToPsConverter()
        {
        }

        public static PdfToPsConverter Create()
        {
            return new PdfToPsConverter();
        }

        public void Convert(string pdfPath, string destinationPath, PdfPrintOptions options)
        {
            if (!File.Exists(pdfPath))
            {
                throw new FileNotFoundException("PDF file not found: " + pdfPath, pdfPath);
            }
            if (options == null)
            {
                options = new PdfPrintOptions();
            }

            List<string> args = new List<string> { "-q", "-dBATCH", "-dNOPAUSE", "-dSAFER", "-sDEVICE=ps2write", "-sOutputFile=" + destinationPath };
            string pageRange = (options.PageRange ?? "").Replace(" ", "");
            if (pageRange.Length > 0 && !pageRange.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                args.Add("-sPageList=" + pageRange);
            }
            if (!string.IsNullOrEmpty(options.PaperSize))
            {
                int[] points;
                if (options.Landscape && PaperPoints.TryGetValue(options.PaperSize, out points))
                {
                    args.Add("-dDEVICEWIDTHPOINTS=" + points[1]);
                    args.Add("-dDEVICEHEIGHTPOINTS=" + points[0]);
                }
                else
                {
                    // Landscape of a paper name not in PaperPoints stays portrait.
                    args.Add("-sPAPERSIZE=" + options.PaperSize);
                }
                args.Add("-dFIXEDMEDIA");
                args.Add("-dPDFFitPage");
            }
            // Without a paper size the document's own page size and orientation are kept.
            if (!options.Color)
            {
                args.Add("-sColorConversionStrategy=Gray");
                args.Add("-dProcessColorModel=/DeviceGray");
            }
            // ps2write does not keep -dNumCopies, so copies are made by reading the PDF once per copy
            // (collated).
            args.Add("-f");
            for (int i = 0; i < Math.Max(options.Copies, 1); i++)
            {
                args.Add(pdfPath);
            }

            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            StringBuilder commandLine = new StringBuilder();
            foreach (string arg in args)
            {
                commandLine.Append(commandLine.Length > 0 ? " " : "").Append(Quote(arg));
            }
            ProcessStartInfo psi = new ProcessStartInfo(GhostscriptExe, commandLine.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            string stdErr;
            int exitCode;
            using (Process gs = Process.Start(psi))
            {
                gs.OutputDataReceived += (sender, e) => { };
                gs.BeginOutputReadLine();
                stdErr = gs.StandardError.ReadToEnd();
                gs.WaitForExit();
                exitCode = gs.ExitCode;
            }

            if (exitCode != 0)
            {
                throw new InvalidOperationException("Ghostscript failed with exit code " + exitCode + ": " + stdErr.Trim());
            }
            if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length == 0)
            {
                throw new InvalidOperationException("Ghostscript did not write " + destinationPath + ": " + stdErr.Trim());
            }
        }

        // Quotes one argument by the Windows command-line rules (which Mono follows as well).
        private static string Quote(string arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }
    }
}
