namespace FileIO.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// An array of count new instances, so readers can deserialize into each element.
        /// </summary>
        public static T[] GetFilledArray<T>(uint count) where T : new()
        {
            var array = new T[count];
            for (uint i = 0; i < count; i++)
                array[i] = new T();
            return array;
        }
    }
}
