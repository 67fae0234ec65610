/*
 * Lists the generations, each tagged with two sizes and a display label that GenerationExtension
 * reads back.
 */
namespace MCV_PC_Tool
{
    public enum Generation
    {
        [GenerationInfo(0, 0, "None")]
        GenerationNone,
        [GenerationInfo(102, 36, "GEN I")]
        Generation1,
        [GenerationInfo(128, 64, "GEN II")]
        Generation2
    }
}
