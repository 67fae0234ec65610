/*
 * Formats a Product_ID as its number, adding its enum name in brackets with underscores turned
 * into spaces when defined; 5 named Ab_Cd gives "5 (Ab Cd)".
 */
using System;

namespace LANNERIO.DV.Common
{
	public static class Product_ID_extention
	{

		public static string ToStringLong(this Product_ID id)
		{
			string str = ((UInt16)id).ToString();
			if (Enum.IsDefined(typeof(Product_ID), id))
			{
				str += " (" + id.ToString().Replace("_", " ") + ")";
			}

			return str;
		}
	}
}
