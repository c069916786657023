/*
 * Keypad input kinds: amount, price, quantity, rate or integer.
 */
namespace teltaRia.Pages.Popups
{
    public enum enumKeypadType
    {
        Amount = 0,
        Price = 1,
        Quantity = 2,
        Rate = 3,
        Int = 4
    }
}
