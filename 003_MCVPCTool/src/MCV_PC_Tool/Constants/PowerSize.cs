/*
 * Holds a power size's name and the filenames of its motor and fan configuration.
 */
namespace MCV_PC_Tool
{
    public class PowerSize
    {
        public string Name { get; set; }
        public string MotorConfigFilename { get; set; }
        public string FanConfigFilename { get; set; }

        public PowerSize()
        {
        }
    }
}
