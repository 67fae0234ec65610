/*
 * Reads and writes a typed value at a byte offset and bit position.
 */
using System;



namespace LANNERIO.DataTypes {
    internal interface IBinaryDataAccessBit<T> {
        T Read(Byte[] data, int offset, int bit);
        void Write(T data, int offset, int bit);
        int LengthBit { get; }
    }
}
