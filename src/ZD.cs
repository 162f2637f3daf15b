// Placeholder: nothing in the program says what A(int) does and no output depends on it, so it does nothing.
namespace DeltaUpdate
{
    internal static class ZD
    {
        public static void A(int value)
        {
        }
    }
}
