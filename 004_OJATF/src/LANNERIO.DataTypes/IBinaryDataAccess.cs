/*
 * Contract for reading and writing a typed value at a byte offset.
 */
using System;



namespace LANNERIO.DataTypes {
    internal interface IBinaryDataAccess<T> {
        T Read(Byte[] data, int offset);
        void Write(T data, int offset);
        int LengthByte { get; }
    }
}
