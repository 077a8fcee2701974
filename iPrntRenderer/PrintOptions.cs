/*
 * Holds the print settings for one job, with defaults set in the constructor, and maps the duplex,
 * landscape and color flags to the numeric Duplex, Orientation and Color enum codes for use inside
 * this assembly.
 */
using System;

namespace iPrntRenderer
{
    public class PrintOptions
    {
        public bool color { get; set; }
        public MediaType mediaType { get; set; }
        public bool duplex { get; set; }
        public int copies { get; set; }
        public String pageRange { get; set; }
        public bool printMailBody { get; set; }
        public bool landscapeMode { get; set; }
        /// <summary>
        /// The constructor sets rendererPrinter to an empty string but never sets rendererPort, so
        /// rendererPort stays null until assigned.
        /// </summary>
        public String rendererPrinter { get; set; }
        public String rendererPort { get; set; }
        public bool convet2Pdf;
        public PrintOptions()
        {
            // Default options.
            color = true;
            mediaType = MediaType.LETTER;
            duplex = false;
            copies = 1;
            pageRange = Global.OptionsConsts.PAGERANGE_ALL;
            printMailBody = true;
            landscapeMode = false;
            convet2Pdf = false;
            rendererPrinter = "";
        }
        /// <summary>
        /// When duplex is on, the result is always vertical duplexing; this method offers no other
        /// two-sided mode.
        /// </summary>
        internal int getDuplex()
        {
            if (duplex)
                return (int)Duplex.DMDUP_VERTICAL;
            else
                return (int)Duplex.DMDUP_SIMPLEX;
        }
        internal short getOrientation()
        {
            if (landscapeMode)
                return (short)Orientation.DMORIENT_LANDSCAPE;
            else
                return (short)Orientation.DMORIENT_PORTRAIT;
        }
        internal short getColor()
        {
            if (color)
                return (short)Color.DMCOLOR_COLOR;
            else
                return (short)Color.DMCOLOR_MONOCHROME;
        }
    }
}
