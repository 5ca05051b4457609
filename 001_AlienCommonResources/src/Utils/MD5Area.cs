/*
 * Plain value pair giving the start offset and size of one area.
 */
namespace AlienCommonResources.Utils
{
    public struct MD5Area
    {
        public int Start;
        public int Size;
    }
}
