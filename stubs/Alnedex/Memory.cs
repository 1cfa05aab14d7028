// Stand-in for the maker's framework: byte buffer helper.
using System.Collections;

namespace Alnedex.Memory
{
    public static class Memory
    {
        /// <summary>Appends count bytes of data, from offset, to list.</summary>
        public static void MemCat(ref ArrayList list, ref byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) list.Add(data[i]);
        }
    }
}
