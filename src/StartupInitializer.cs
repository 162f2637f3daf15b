// Placeholder: nothing in the program says what Initialize() does and no output depends on it, so it does nothing.
namespace DeltaUpdate
{
    internal static class StartupInitializer
    {
        public static void Initialize()
        {
        }
    }
}
