namespace DeltaUpdate
{
    internal static class HashCodeFinalizer
    {
        //folds a 64-bit content hash into an int hash code
        public static int ToHashCode(ulong hash)
        {
            return (int)(hash ^ (hash >> 32));
        }
    }
}
