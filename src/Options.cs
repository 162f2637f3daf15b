/*
 * Constructs Options by storing the single integer argument in Modus.
 */
namespace DeltaUpdate
{
    internal sealed partial class Options
    {
        public Options(int modus)
        {
            Modus = modus;
        }
    }
}
