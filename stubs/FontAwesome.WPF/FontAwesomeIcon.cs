// Stand-in for the FontAwesome.WPF package's FontAwesomeIcon enum (the package is not served here).
// Only the values the viewer (001) names; each value is the icon's Font Awesome 4 code point.
namespace FontAwesome.WPF;

public enum FontAwesomeIcon
{
    Heart = 0xF004,
    Refresh = 0xF021,
    PlusCircle = 0xF055,
    Globe = 0xF0AC,
    Cloud = 0xF0C2,
    FileTextO = 0xF0F6,
    Desktop = 0xF108,
    Laptop = 0xF109,
    Terminal = 0xF120,
    Server = 0xF233,
    Tv = 0xF26C,
}
