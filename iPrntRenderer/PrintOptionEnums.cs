/*
 * Enums for a job's paper, duplex, orientation and color; the DEVMODE ones carry the numeric
 * values Windows defines for those fields.
 */
namespace iPrntRenderer
{
    public enum MediaType { NONE, LETTER, A3, A4, A5, B4, B5, LEGAL, TABLOID };

    // DEVMODE values
    public enum Duplex { DMDUP_SIMPLEX = 1, DMDUP_VERTICAL = 2 };

    public enum Orientation { DMORIENT_PORTRAIT = 1, DMORIENT_LANDSCAPE = 2 };

    public enum Color { DMCOLOR_MONOCHROME = 1, DMCOLOR_COLOR = 2 };

    public enum DrawingOrientation { Portrait = 1, Landscape = 2 };
}
