/*
 * Assigns each product a fixed ushort identifier, with None as zero for an unknown or unassigned
 * product.
 */
namespace LANNERIO.DV.Common
{
    public enum Product_ID : ushort
    {
        None  = 0,   //None/Unknown/Invalid/Not-Assigned
        MLU   = 65,  //'A'
        DV_B  = 66,   //'B'
        DV_E  = 69,  //'E'
        DV_F  = 70,   //'F'
        DV_G  = 71,
        DV_N  = 78,
        DV_R  = 82,
        DV_S  = 83,
        DRHX_H0 = 100,
        DVI = 200,
        DRHX_H1 = 300,
    }
}
