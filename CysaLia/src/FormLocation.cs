/*
 * Defines four corner positions, LEFTTOP through RIGHTDOWN, with fixed integer values 0 to 3.
 */
namespace CysaLia
{
    public enum FormLocation
    {

        LEFTTOP = 0,

        LEFTDOWN = 1,

        RIGHTTOP = 2,

        RIGHTDOWN = 3,

    }
}
