/*
 * Three focus colours: blue, green or orange.
 */
namespace Windows_Receiver_Test.Model
{
    public enum FocusColor
    {
        Blue,
        Green,
        Orange
    }
}
