/*
 * Describes a configuration file by decoding its file name: config type from the extension, then
 * product number, variant, version and any extra text from fixed character positions. The file's
 * bytes are loaded lazily on first access. They can then be checked against the name-derived
 * variant and version and against a trailing CRC. Instances sort by type, then variant, then
 * version, and ToString rebuilds a name without the extension.
 */
using LANNERIO.CRC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LANNERIO.DV.Common
{
	public class ConfigStruct : IComparable
	{
		public ProductNumbers ProductNumber { get; set; }
		public ushort VariantRAW { get; set; }
		public Version_t Version { get; set; }
		public string AdditionalConfigFileExtention { get; set; }
		public ConfigType_t ConfigType { get; set; }
		public bool OJFormatFile { get; set; }
		private byte[] _Data;
		public byte[] Data
		{
			get
			{
				// Loaded on first read from FileName and cached afterwards. The load reads the
				// file from disk, or else an embedded resource of that name. A value set through
				// the setter is never replaced by a load.
				if (_Data == null)
				{
					_Data = CommonFunction.LoadFile(FileName);
				}
				return _Data;
			}
			set
			{
				_Data = value;
			}
		}
		public string FileName { get; set; }
		public static readonly Dictionary<ConfigType_t, string> ConfigTypeFileExtention = new Dictionary<ConfigType_t, string>
		{
			{ConfigType_t.ControllerConfig,".ccf"},
			{ConfigType_t.FanConfig,".fcf"},
			{ConfigType_t.MotorConfig,".mcf"},
			{ConfigType_t.RotorConfig,".rcf"},
			{ConfigType_t.UserConfig,".udf"},
			{ConfigType_t.GridConfig,".gcf"},
			{ConfigType_t.KeyPadSWUpdateConfig,".kcf"}
		};
		#region Static functions

		public static bool IsConfig(string fileName)
		{
			ConfigStruct config;

			return TryParse(fileName, out config);
		}

		/// <returns>Return a bool if the filename contain a valid type of config</returns>
		public static bool TryParse(string fileName, out ConfigStruct config)
		{
			// Any exception from Parse, including NotImplementedException for a ".kcf" name,
			// becomes a false result with config set to null.
			try
			{
				config = Parse(fileName);
				return true;
			}
			catch { }
			config = null;
			return false;

		}
		
		public static ConfigStruct Parse(string fileName)
		{
			ConfigStruct csc = new ConfigStruct();
			csc.FileName = fileName;
			if (fileName == null)
				throw new ArgumentNullException("fileName");
			if (fileName.Length == 0)
				throw new ArgumentException("Empty fileName is not allowed", "fileName");

			// The layout is four product digits, two variant characters, three version digits,
			// optional extra text, then the four-character extension. That is 9 + 4 = 13
			// characters minimum. For "0123vv001_A.CCF" (15 characters), Substring(9, 15 - 13)
			// gives the extra text "_A".
			fileName = CommonFunction.GetNormalizedFileName(fileName);
			csc.ConfigType = GetConfigTypeFromFileName(fileName);
			if(csc.ConfigType == ConfigType_t.Unknown)
			{
				throw new Exception("Unknown config type:");
			}


			if (csc.ConfigType == ConfigType_t.ControllerConfig)
			{
				csc.ProductNumber = (ProductNumbers)int.Parse(fileName.Substring(0, 4));
				csc.VariantRAW = ControllerConfigVariant.Parse(fileName.Substring(4, 2)).RAW;
				csc.Version = (Version_t)ushort.Parse(fileName.Substring(6, 3));

				if (fileName.Length > (13))// ‘.ccf’ My fileformat in length 13
				{
					csc.AdditionalConfigFileExtention = fileName.Substring(9, fileName.Length - 13);
				}
				csc.OJFormatFile = true;
			}
			else if (csc.ConfigType == ConfigType_t.UserConfig)
			{

				try
				{
					csc.VariantRAW = UserConfigVariant.Parse(fileName.Substring(4, 2)).RAW;
					csc.Version = (Version_t)ushort.Parse(fileName.Substring(6, 3));
					csc.ProductNumber = (ProductNumbers)int.Parse(fileName.Substring(0, 4));
					if (fileName.Length > (13))// ‘.udf’ My fileformat in length 13
					{
						csc.AdditionalConfigFileExtention = fileName.Substring(9, fileName.Length - 13);
					}
					csc.OJFormatFile = true;
				}
				catch
				{
					// If any field fails to parse, the whole original base name (not upper-cased)
					// is kept as extra text and OJFormatFile stays false. Fields parsed before the
					// failure keep their values.
					csc.AdditionalConfigFileExtention = Path.GetFileNameWithoutExtension(csc.FileName);
				}

			}
			else if (csc.ConfigType == ConfigType_t.FanConfig ||
					csc.ConfigType == ConfigType_t.MotorConfig ||
					csc.ConfigType == ConfigType_t.CompressorConfig ||
					csc.ConfigType == ConfigType_t.RotorConfig)
			{
				// Here the variant fills the first five characters, character 5 is skipped, and
				// the version is at 6–8. ProductNumber is left at its default.
				csc.VariantRAW = MotorFanConfigVariant.Parse(fileName.Substring(0, 5)).RAW;
				csc.Version = (Version_t)ushort.Parse(fileName.Substring(6, 3));

				if (fileName.Length > (13))// ‘.ccf’ My fileformat in length 13
				{
					csc.AdditionalConfigFileExtention = fileName.Substring(9, fileName.Length - 13);
				}
				csc.OJFormatFile = true;
			}
			else if (csc.ConfigType == ConfigType_t.GridConfig)			
			{
				csc.ProductNumber = (ProductNumbers)int.Parse(fileName.Substring(0, 4));
				csc.VariantRAW = GridConfigVariant.Parse(fileName.Substring(4, 2)).RAW;
				csc.Version = (Version_t)ushort.Parse(fileName.Substring(6, 3));

				if (fileName.Length > (13))// ‘.gcf’ My fileformat in length 13
				{
					csc.AdditionalConfigFileExtention = fileName.Substring(9, fileName.Length - 13);
				}
				csc.OJFormatFile = true;
			}
			else
			{
				// Types with an extension in the table but no branch here, such as
				// KeyPadSWUpdateConfig, end up at this throw.
				throw new NotImplementedException();
			}



			return csc;
		}

		private static ConfigType_t GetConfigTypeFromFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				throw new ArgumentException();
			}
			// The extension test ignores case. When no extension matches, FirstOrDefault yields a
			// default pair, so the default value of ConfigType_t is returned.
			var foundExtention = ConfigTypeFileExtention.FirstOrDefault(x => fileName.EndsWith(x.Value, StringComparison.CurrentCultureIgnoreCase));
			return foundExtention.Key;

		}
		
		#endregion





		#region public functions

		public string ToStringVariantVersion()
		{
			return ToStringVariantVersion(VariantRAW, Version, ConfigType);
		}

		public static string ToStringVariantVersion(ushort varRAW,Version_t ver,ConfigType_t configType)
		{
			return  ToStringVariant(varRAW, configType ) + " " + ver.ToString();
		}

		public string ToStringVariant()
		{
			
			return ToStringVariant(VariantRAW, ConfigType);
		}

		public static string ToStringVariant(ushort varRAW, ConfigType_t configType)
		{
			// Every type other than controller, grid and user config is formatted as a motor/fan
			// variant.
			if (configType == ConfigType_t.ControllerConfig)
			{
				return new ControllerConfigVariant(varRAW).ToStringFilename();
			}
			else if(configType == ConfigType_t.GridConfig)
			{
				return new GridConfigVariant(varRAW).ToStringFilename();
			}
			else if(configType== ConfigType_t.UserConfig)
			{
				return new UserConfigVariant(varRAW).ToStringFilename();
			}
			else
			{
				return new MotorFanConfigVariant(varRAW).ToStringFilename();
			}
		}
		public override string ToString()
		{
			string conStr = "";

			// Only names that parsed in the fixed layout are rebuilt here. For a user config whose
			// parse failed, the result is just the original base name held in the extra text.
			// Example: with no product number, VariantRAW 42 gives "00042_" followed by the
			// version.
			if (this.OJFormatFile)
			{
				if (this.ConfigType == ConfigType_t.ControllerConfig)
				{
					conStr += string.Format("{0:0000}{1}{2}", (int)ProductNumber, new ControllerConfigVariant(VariantRAW).ToStringFilename(), this.Version.ToStringFilename());
				}
				else if (this.ConfigType == ConfigType_t.UserConfig)
				{
					conStr += string.Format("{0:0000}{1}{2}", (int)ProductNumber, new UserConfigVariant(VariantRAW).ToStringFilename(), this.Version.ToStringFilename());
				}
				else
				{
					if (this.ProductNumber != ProductNumbers.NON)
					{
						conStr += string.Format("{0:0000}_{1}_{2}", (int)ProductNumber, new MotorFanConfigVariant(VariantRAW).ToStringFilename(), this.Version.ToStringFilename());
					}
					else
					{
						conStr += string.Format("{0:00000}_{1}", VariantRAW, this.Version.ToStringFilename());
					}
				}
			}
			if (!string.IsNullOrEmpty(this.AdditionalConfigFileExtention))
			{
				conStr += this.AdditionalConfigFileExtention;
			}

			return conStr;

		}

		#endregion

		#region IComparable


		/// <summary>
		/// A null argument returns 1, so an instance sorts after null. All three comparisons are
		/// computed up front, but only the first non-zero one, in the order type, variant, version,
		/// is returned.
		/// </summary>
		public int CompareTo(object obj)
		{
			// missing item should be on top
			if (obj == null)
			{
				return 1;
			}

			ConfigStruct temp = obj as ConfigStruct;
			if (temp != null)
			{
				// Sort using the config type as primary key, the variant as secondary and the version last
				int versionCmp = Version_t.CompareThreadingDebugVersionHigher(this.Version, temp.Version);
				int variantCmp = this.VariantRAW.CompareTo(temp.VariantRAW);
				int typecComp = this.ConfigType.CompareTo(temp.ConfigType);
				if(typecComp != 0)
				{
					return typecComp;
				}
				if (variantCmp != 0)
				{
					return variantCmp;
				}
				else
				{
					return versionCmp;
				}
			}
			else
			{
				throw new ArgumentException("Object is not a SoftwareStruct");
			}
		}

		#endregion


		#region read data

		/// <summary>
		/// Reads the variant stored in the first 2 bytes of the data
		/// </summary>
		public ushort GetVariant()
		{
			// Uses machine byte order and touches Data, which can trigger the lazy load.
			return BitConverter.ToUInt16(Data, 0);
		}



		/// <summary>
		/// Reads the version stored in byte 2 and 3 of the data
		/// </summary>
		public ushort GetVersion()
		{
			return BitConverter.ToUInt16(Data, 2);
		}
		public ushort GetCRC()
		{
			// The CRC is taken from the last two bytes of the data.
			return BitConverter.ToUInt16(Data, Data.Length - 2);
		}


		public bool VariantMatchesData()
		{
			return (Data != null && Data.Length >= 2 && GetVariant() == VariantRAW);
		}

		public bool VersionMatchesData()
		{
			return (Data != null && Data.Length >= 4 && GetVersion() == Version.RAW);
		}


		public bool CRCIsOK()
		{
			// The CRC is computed over the whole buffer, trailing CRC included. The check expects
			// a zero result.
			return Modbus.CalculateCrc<ushort>(Data) == 0;
		}

		#endregion

	}
}
