/*
 * Looks up product definitions in a fixed table. Each row pairs a product number with a hardware
 * type, an optional product id, the software variant letters it accepts and the bootloader ids it
 * answers to. Parse reads a product string as four digits followed by one variant letter and hands
 * both to GetProduct. GetProduct returns the first table row whose number matches and whose
 * variant list contains the letter. CheckIntegretyOfProductMatrix checks the table's uniqueness
 * rules and throws on a breach.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIO.DV.Common
{
	public class Product
	{
		/// <summary>
		/// Row order matters because GetProduct returns the first match. Rows that leave out
		/// ProductId or BootloaderHWId keep the enum's default value or null.
		/// </summary>
		private static readonly Product[] ProductMatrix =
			{
				new Product(){ProductNumber = ProductNumbers.DV, HwType = HWType.All_DV,ProductId= Product_ID.DV_B, ValidSWVariants = new[]{"A","B","F","I"}, BootloaderHWId = new[]{BootloaderProductId.DV}},
				new Product(){ProductNumber = ProductNumbers.DV, HwType = HWType.All_DV,ProductId= Product_ID.DV_E, ValidSWVariants = new[]{"E"}, BootloaderHWId = new[]{BootloaderProductId.DV}},
				new Product(){ProductNumber = ProductNumbers.DV, HwType = HWType.All_DV,ProductId= Product_ID.DV_G, ValidSWVariants = new[]{"G","H"}, BootloaderHWId = new[]{BootloaderProductId.DV}},
				
				new Product(){ProductNumber = ProductNumbers.DV, HwType = HWType.IOM, ValidSWVariants = new[]{"C"}},	
				
				new Product(){ProductNumber = ProductNumbers.DRHX, HwType = HWType.H1, ValidSWVariants = new[]{"A","B"}},	
				new Product(){ProductNumber = ProductNumbers.DRHX, HwType = HWType.All_H0, ValidSWVariants = new[]{"C","D"} },
				
				new Product(){ProductNumber = ProductNumbers.DVI, HwType = HWType.DVI_3_5kW,ProductId= Product_ID.DVI, ValidSWVariants = new[]{"A","B","F","J"}, BootloaderHWId = new[]{BootloaderProductId.DV} },

                new Product(){ProductNumber = ProductNumbers.DV_HMI, HwType = HWType.HMI_3_5, ValidSWVariants = new[]{"P"}, BootloaderHWId = new[]{BootloaderProductId.DV_HMI35, BootloaderProductId.OJ2AIR_HMI35}},
                new Product(){ProductNumber = ProductNumbers.DV_HMI, HwType = HWType.HMI_3_5, ValidSWVariants = new[]{"Q"}, BootloaderHWId = new[]{BootloaderProductId.VCH_HMI35}},

                new Product(){ProductNumber = ProductNumbers.ULH, HwType = HWType.ULH, ValidSWVariants = new[]{"A","B","G"}, BootloaderHWId = new[]{BootloaderProductId.DV}},
				new Product(){ProductNumber = ProductNumbers.VCH1212, HwType = HWType.VCH1212_PE, ValidSWVariants = new[]{"C"}, BootloaderHWId = new[]{BootloaderProductId.VCH_1212}},
				new Product(){ProductNumber = ProductNumbers.MLU, HwType = HWType.All_DV,ProductId= Product_ID.MLU, ValidSWVariants = new[]{"A","B","J"}, BootloaderHWId = new[]{BootloaderProductId.DV}}

			};

		public static void CheckIntegretyOfProductMatrix()
		{
			foreach (Product_ID productId in Enum.GetValues(typeof(Product_ID)))
			{
				if (productId != Product_ID.None)
					if ((ProductMatrix.Where(p => p.ProductId == productId).Count()) > 1)
					{
						throw new Exception("More than one product is defined with same product id:+" + productId.ToString());
					}
			}

			// Collects the variant letters of all rows sharing one product number and looks for
			// repeats. DV and ULH may repeat letters across rows; any other product number with a
			// repeat throws.
			foreach (ProductNumbers productType in Enum.GetValues(typeof(ProductNumbers)))
			{

				if (GetDuplicates(ProductMatrix.Where(p => p.ProductNumber == productType).SelectMany(x => x.ValidSWVariants)).Count() > 0)
				{
                    if (productType != ProductNumbers.DV && productType != ProductNumbers.ULH && productType != ProductNumbers.DV) 
                    {
                        throw new Exception("More than one ProductNumbers is defined with same variant");
                    }
				}
			}

		}

		public static IEnumerable<T> GetDuplicates<T>(IEnumerable<T> source)
		{
			var itemsSeen = new HashSet<T>();
			var itemsYielded = new HashSet<T>();
			foreach (var item in source)
			{
				// An item is yielded only on its second occurrence, when it fails to enter
				// itemsSeen but does enter itemsYielded, so {"A","B","A","A"} yields "A" once.
				if (!itemsSeen.Add(item) && itemsYielded.Add(item))
				{
					yield return item;
				}
			}
		}

		public ProductNumbers ProductNumber { get; set; }
		public HWType HwType { get; set; }
		public BootloaderProductId[] BootloaderHWId { get; set; }
		public Product_ID ProductId { get; set; }
		public String[] ValidSWVariants { get; set; }




		public static bool IsProduct(string s)
		{
			Product product;

			return TryParse(s, out product);
		}

		public static bool TryParse(string s, out Product product)
		{
			try
			{
				product = Parse(s);
				// A string that parses but matches no row makes Parse return null, which counts as
				// failure here just like an exception.
				return product != null;
			}
			catch { }
			product = null;
			return false;

		}

		public static Product Parse(string product)
		{
			if (product == null)
				throw new ArgumentNullException("product");
			if (product.Length == 0)
				throw new ArgumentException("Empty product is not allowed", "product");
			product = product.ToUpper();
			// The string must have at least five characters, so "1234b" becomes number 1234 and
			// variant "B". Shorter input, or a first four characters that Int32.Parse rejects,
			// throws, and characters after the fifth are ignored. The enum cast accepts any int,
			// and a number with no row gives null.
			int productNumber = Int32.Parse(product.Substring(0, 4));
			string productVariant = product[4].ToString();
			return GetProduct((ProductNumbers)productNumber, productVariant);
		}

		public static Product GetProduct(ProductNumbers productNumber, string variant)
		{
			foreach (Product p in ProductMatrix)
			{
				if (p.ProductNumber == productNumber && p.ValidSWVariants.Contains(variant))
				{
					return p;
				}
			}
			return null;
		}
	}
}
