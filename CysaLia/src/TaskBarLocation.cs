/*
 * Defines four edge positions, TOP through RIGHT, with fixed integer values 0 to 3.
 */
namespace CysaLia
{
    public enum TaskBarLocation
    {

        TOP = 0,

        BOTTOM = 1,

        LEFT = 2,

        RIGHT = 3,

    }
}
