/*
 * Contract for turning a string into a value of the generic type.
 */
namespace LANNERIO.DataTypes {
    internal interface IDataParsable<T> {
        T Parse(string s);
    }
}
