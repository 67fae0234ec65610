/*
 * Contract exposing a type's default, smallest and largest values.
 */
namespace LANNERIO.DataTypes {
    internal interface IDataTypeInfo<T> {
        T Default { get; }
        T MinimumValue { get; }
        T MaximumValue { get; }
    }
}
