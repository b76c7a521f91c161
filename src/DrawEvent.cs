/*
 * A callback type with no arguments or result, used for draw events.
 */
namespace At
{
    public delegate void DrawEvent();
}
