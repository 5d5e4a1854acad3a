/*
 * Numbers the mouse buttons from 0 for None up to 5 for XButton2.
 */
namespace SelmeNex.Domain.Interfaces
{
    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 3,
        XButton1 = 4,
        XButton2 = 5
    }
}
