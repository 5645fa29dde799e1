/*
 * Three states a button can be in: disabled, confirm or busy.
 */
namespace Windows_Receiver_Test.Model
{
    public enum ButtonStatus
    {
        Disable,
        Confirm,
        Busy
    }
}
