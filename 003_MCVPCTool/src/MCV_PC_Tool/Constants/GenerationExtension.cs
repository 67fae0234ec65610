/*
 * Attaches per-generation size and label data to Generation members and reads it back through
 * reflection. Each extension method finds the member's field by its name, fetches the attribute,
 * and returns 0 for a size or null for the label if no attribute is found.
 */
using System;
using System.Reflection;

namespace MCV_PC_Tool
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class GenerationInfoAttribute : Attribute
    {
        public int McfSize { get; }
        public int FcfSize { get; }
        public string StringValue { get; }

        public GenerationInfoAttribute(int mcfSize, int fcfSize, string stringValue)
        {
            McfSize = mcfSize;
            FcfSize = fcfSize;
            StringValue = stringValue;
        }
    }

    public static class GenerationExtension
    {
        public static int GetMcfSize(this Generation enumValue) =>
            GetGenerationInfoAttribute(enumValue)?.McfSize ?? 0;

        public static int GetFcfSize(this Generation enumValue) =>
            GetGenerationInfoAttribute(enumValue)?.FcfSize ?? 0;

        public static string GetEnumString(this Generation enumValue) =>
            GetGenerationInfoAttribute(enumValue)?.StringValue;

        /// <summary>
        /// For example, Generation1 resolves to the field of the same name, whose attribute gives
        /// McfSize 102 and FcfSize 36.
        /// </summary>
        private static GenerationInfoAttribute GetGenerationInfoAttribute(Generation enumValue) =>
            typeof(Generation)
                 .GetField(enumValue.ToString())
                 .GetCustomAttribute(typeof(GenerationInfoAttribute)) as GenerationInfoAttribute;
    }
}
