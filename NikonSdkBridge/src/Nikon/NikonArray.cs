/*
 * Holds an NkMAIDArray descriptor together with a managed byte buffer, zeroing the stored
 * descriptor's pData pointer on construction and exposing both read-only.
 */
using System;
using Nikon;

namespace Nikon
{
    public class NikonArray
    {
        private NkMAIDArray _array;
        private byte[] _buffer;

        internal NikonArray(NkMAIDArray array, byte[] buffer)
        {
            _array = array;
            _array.pData = IntPtr.Zero;
            _buffer = buffer;
        }

        public NkMAIDArray Array { get { return _array; } }
        public byte[] Buffer { get { return _buffer; } }
    }
}
