/*
 * Enums that give fixed numeric codes to colours, display modes, file-format and program versions,
 * record type tags and waypoint symbols. They hold no logic: casting a member to int yields its
 * listed number, and casting a number back yields the matching member.
 */
namespace Mps
{
    /// <summary>
    /// Codes run without gaps from 0x00 to 0x10, so Unknown is the default value of an unset Colors
    /// field.
    /// </summary>
    public enum Colors
    {
        Unknown = 0x00,
        Black = 0x01,
        DarkRed = 0x02,
        DarkGreen = 0x03,
        DarkYellow = 0x04,
        DarkBlue = 0x05,
        DarkMagenta = 0x06,
        DarkCyan = 0x07,
        LightGray = 0x08,
        DarkGray = 0x09,
        Red = 0x0A,
        Green = 0x0B,
        Yellow = 0x0C,
        Blue = 0x0D,
        Magenta = 0x0E,
        Cyan = 0x0F,
        White = 0x10,
    }

    /// <summary>
    /// Symbol, at zero, is the default of an unset field.
    /// </summary>
    public enum DisplayModes
    {
        Symbol = 0x00,
        SymbolAndName = 0x01,
        SymbolAndDescription = 0x02,
    }

    public enum FileFormatVersions
    {
        NoVersion           = 0,
        VTo3_02From         = 100,
        VFrom4_xxTo4_09     = 103,
        VFrom4_10To4_13     = 104,
        VFrom5_0To6_0From   = 105,
    }

    /// <summary>
    /// Each value is the digits of its name: for example, V4_12 carries 412.
    /// </summary>
    public enum ProgramVersions
    {
        NoVersion   = 0,
        V3_02       = 302,
        V4_09       = 409,
        V4_10       = 410,
        V4_11       = 411,
        V4_12       = 412,
        V4_13       = 413,
        V5_00       = 500,
        V5_40       = 504,
        V6_00       = 600,
    }

    /// <summary>
    /// Each tag is the character code of one letter, so WayPoint is 'W', which is 87. NoType, at 0,
    /// matches no letter.
    /// </summary>
    public enum RecordTypes
    {
        NoType = 0,
        FileFormatVersion = (int)'D',
        MapSourceVersion = (int)'A',
        EndMarker = (int)'V',
        WayPoint = (int)'W',
        Track = (int)'T',
        Route = (int)'R',
        MapReference = (int)'M',
        MapReference2 = (int)'L',
    }

    /// <summary>
    /// The codes are sparse, and casting an unlisted number gives an unnamed value rather than an
    /// error.
    /// </summary>
    public enum WaypointTypes
    {
        Marina = 0x00,
        Residence = 0x0A,
        SkullAndCrossbones = 0x0E,
        Waypoint = 0x12,
        NavAidAmber = 0x15,
        BoatRamp = 0x25,
        CampGround = 0x26,
        ParkingArea = 0x2D,
        Park = 0x2E,
        SwimmingArea = 0x32,
        Car = 0x38,
        TruckStop = 0x3E,
        CarRepair = 0x4C,
        Museum = 0x50,
        Building = 0x5E,
        Bridge = 0x5D,
        Forest = 0x69,
        Summit = 0x6A,
        Airport = 0x6B,
        Heliport = 0x6C
    }
}
