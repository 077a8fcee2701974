namespace iPrntRenderer
{
    public static class PrintOptionsExt
    {
        /// <summary>
        /// The job's print options in the form the PDF toolkit takes; the media type becomes a
        /// Ghostscript paper name, and NONE keeps the document's own page size.
        /// </summary>
        public static PdfToolkit.PdfPrintOptions ToPdfPrintOptions(this PrintOptions po)
        {
            return new PdfToolkit.PdfPrintOptions
            {
                PageRange = po.pageRange,
                Copies = po.copies,
                PaperSize = getPaperName(po.mediaType),
                Landscape = po.landscapeMode,
                Color = po.color,
                Duplex = po.duplex
            };
        }

        private static string getPaperName(MediaType mediaType)
        {
            switch (mediaType)
            {
                case MediaType.LETTER: return "letter";
                case MediaType.A3: return "a3";
                case MediaType.A4: return "a4";
                case MediaType.A5: return "a5";
                case MediaType.B4: return "b4";
                case MediaType.B5: return "b5";
                case MediaType.LEGAL: return "legal";
                case MediaType.TABLOID: return "11x17";
                default: return null;
            }
        }
    }
}
