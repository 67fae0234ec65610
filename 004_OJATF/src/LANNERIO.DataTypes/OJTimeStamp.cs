using System;

namespace LANNERIO.DataTypes
{
  [Serializable]
  public struct OJTimeStamp
  {
    public uint timestamp; // It is assumed that this is never displayed to, nor entered by a human directly.
    public DateTime humanTime;
    public bool isRelativeTime;
    /// <summary>
    /// Seconds from 1970 to 2000: 946684800.
    /// </summary>
    static readonly long OJUnixOffset = (new DateTime(2000, 1, 1, 0, 0, 0) - new DateTime(1970, 1, 1, 0, 0, 0)).Ticks / 10000000;


    /// <summary>
    /// Index 0 is the low word and 1 the high; bit 15 of the high word is cleared in the caller's
    /// array.
    /// </summary>
    public OJTimeStamp(ushort[] lowAndHigh)
    {
      //High order bit of high word indicates relative time
      var relative = false;
      if ((lowAndHigh[1] & 0x8000) == 0x8000)
      {
        relative = true;
        lowAndHigh[1] = (ushort)(lowAndHigh[1] & 0x7fff); // far-left bit set to zero
      }

      isRelativeTime = relative;

      timestamp = ((uint)(lowAndHigh[1]) << 16 | lowAndHigh[0]);
      var ojRelativeDate = new DateTime(2000, 1, 1, 0, 0, 0, 0);
      humanTime = ojRelativeDate.AddSeconds(timestamp);
    }

    public OJTimeStamp(uint seconds, bool isRelativeTime)
    {
      timestamp = seconds;
      this.isRelativeTime = isRelativeTime;
      // Adding the 1970-2000 offset makes this count from 2000 too, like the other constructor.
      humanTime = new DateTime(new DateTime(1970, 1, 1).Ticks + ((OJUnixOffset + seconds) * 10000000));
    }
  }
}
