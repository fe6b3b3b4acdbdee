using System.Globalization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


class DecodeLogs
{
	/// <summary>
	/// the decode config read from json file
	/// </summary>
	public static Dictionary<string, string> Config;
	public static Dictionary<string, uint[]> Keys = new Dictionary<string, uint[]>();


	private static void Main(string[] args)
	{
		// startfolder to copy in default decode config and decode keys files
		string startFolder = AppContext.BaseDirectory ?? Environment.CurrentDirectory;

		//fallback folder to generate decodeConfig
		string UserFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		
		string workingDir = "";

		// An argument that is neither a file nor a folder, or a bare file name, leaves workingDir
		// empty, which then stands for the current directory.
		if (args.Length != 0)
		{
			if(File.Exists(args[0])){
				// A file argument selects its folder, so every log in that folder is processed,
				// not just the named file.
				workingDir = Path.GetDirectoryName(args[0]);
			} else if(Directory.Exists(args[0])) {
				workingDir = args[0];
			}
		}
		else
		{
			workingDir = Environment.CurrentDirectory;
		}
		if (string.IsNullOrEmpty(workingDir)) workingDir = Environment.CurrentDirectory;

		// generate additional folders to the system user path
		UserFolder = Path.Combine(UserFolder, "TelvaVio"); // directory name => Assembly name
		Directory.CreateDirectory(UserFolder);

		string decodedDir;
		string nondecodedDir;
		string processedDir;
		string configPath;

		// working dir
		if(File.Exists(Path.Combine(workingDir, "decode_config.json")))
		{
			// Try to look for config in the current working directory;
			configPath = Path.Combine(workingDir, "decode_config.json");
		}
		else
		{
			// Fallback to user path
			configPath = Path.Combine(UserFolder, "decode_config.json");
		}

		if (!File.Exists(configPath))
		{
			// Seeds a missing config with the default copy stored next to the executable.
			copyFilefromDir(startFolder, configPath);
		}

		// read in CONFIG
		Config = ReadJson<Dictionary<string, string>>(configPath);

		// Indexing throws KeyNotFoundException when the config lacks this entry, as for the
		// entries below.
		if (!string.IsNullOrEmpty(Config["input_dir"])) {
			// if config file specified a input path
			workingDir = Path.Combine(workingDir, Config["input_dir"]);
		}
		
		decodedDir = Path.Combine(workingDir, Config["decoded_dir"]);
		nondecodedDir = Path.Combine(workingDir, Config["nondecoded_dir"]);
		processedDir = Path.Combine(workingDir, Config["processed_dir"]);

		// ensure the output folders exist
		Directory.CreateDirectory(decodedDir);
		Directory.CreateDirectory(nondecodedDir);
		Directory.CreateDirectory(processedDir);

		// read Keys
		string keysPath;
		// A key file in the working folder takes precedence over the one in the user folder.
		if(File.Exists(Path.Combine(workingDir, Config["keys"]))){
			keysPath = Path.Combine(workingDir, Config["keys"]);
		} else {
			keysPath = Path.Combine(UserFolder, Config["keys"]);
		}

		if (!File.Exists(keysPath))
			copyFilefromDir(startFolder, keysPath);

		// read keyStore
		ReadKeys(keysPath);

		// read folder keyStore
		foreach (string filePath in Directory.EnumerateFiles(workingDir))
		{
			// Key files are read before any log so that keys from them are available for the logs
			// in the same run.
			if (!filePath.EndsWith(".keys"))
				continue;
			Console.WriteLine($"reading {Path.GetFileName(filePath)}");
			// Passing keysPath appends each valid line to the shared store, then the key file is
			// moved to processed.
			ReadKeys(filePath, keysPath);
			moveFile(filePath, processedDir);
			Console.WriteLine("...done");
		}

		// Directory with the  xlog files
		foreach (string filePath in Directory.EnumerateFiles(workingDir))
		{
			if (!filePath.EndsWith(".ulg") && !filePath.EndsWith(".xlg"))
				continue;
			// ReadLog closes the log before returning, so it can then be copied and moved.
			var decodeResult = ReadLog(filePath, decodedDir);
			switch (decodeResult)
			{
				case "Ok":
					// File.Copy throws if the processed folder already holds a file of that name.
					File.Copy(filePath, Path.Combine(processedDir, Path.GetFileName(filePath)));
					File.Delete(filePath);
					break;
				case "ULog":
					File.Copy(filePath, Path.Combine(processedDir, Path.GetFileName(filePath)));
					moveFile(filePath, decodedDir);
					break;
				case "unknown":
					File.Copy(filePath, Path.Combine(processedDir, Path.GetFileName(filePath)));
					moveFile(filePath, nondecodedDir);
					break;
				// ReadLog returns only the three values handled above.
				default:
					continue;
			}
		}

		Console.WriteLine("Press any key to continue...");
		// Keeps the console window open until a key is pressed.
		Console.ReadKey();
	} // end Main

	
	/// <summary>
	/// Moves a file from its current location to new directory 
	/// and eventually extension (only file allowed)
	/// </summary>
	/// <param name="file">Put full path (Path.Combine start folder and filename) or relative</param>
	/// <param name="toDir">path to target directory</param>
	/// <param name="extension">new extension</param>
	public static void moveFile(string file, string toDir, string extension = "")
	{
		string newFilePath;

		if (!string.IsNullOrEmpty(extension))
		{
			newFilePath = Path.Combine(toDir,
				Path.GetFileNameWithoutExtension(file) + "." + extension);
		}
		else
		{
			newFilePath = Path.Combine(toDir, Path.GetFileName(file));
		}

		File.Move(file, newFilePath);
	}

	public static void copyFilefromDir(string fromDir, string file)
	{
		File.Copy( Path.Combine(fromDir, Path.GetFileName(file)), file);
	}

	/// <summary>
	/// try decoding a log file to the output directory and 
	/// returns a value to signal the success or failure.
	/// This takes filepath as input for processing.
	/// </summary>
	/// <param name="logPath">path to file</param>
	/// <param name="decodedDir">path to decode directory</param>
	/// <returns>
	///         "Ok" for successfully decoded file, 
	///         "unknown" means the password could not be found 
	///         and "ULog" means the log is not encoded
	/// </returns>
	public static string ReadLog(string logPath, string decodedDir)
	{
		Console.WriteLine("reading " + Path.GetFileName(logPath));
		using (FileStream lf = File.Open(logPath, FileMode.Open))
		using (var reader = new BinaryReader(lf))
		{
			// Read xcryptme or ULog
			string xcm = new string(reader.ReadChars(8));
			if (!xcm.Equals("xcryptme"))
			{
				// A plain ULog file is reported as not encoded; Main copies it to processed and
				// moves the original into the decoded folder.
				if (xcm.StartsWith("ULog"))
				{
					Console.WriteLine("...was not encoded");
					return "ULog";
				}

				Console.WriteLine("...is unknown");
				return "unknown";
			}

			// Read hash
			uint hash = reader.ReadUInt32();
			// Formatted as eight upper-case hex digits, matching the upper-cased key file entries;
			// 0x1A2B gives "00001A2B".
			string hashStr = hash.ToString("X8");
			if (!Keys.ContainsKey(hashStr))
			{
				Console.WriteLine("...Unknow hash: " + hashStr);
				return "unknown";
			}

			uint[] key = Keys[hashStr];
			string outPath = Path.GetFileNameWithoutExtension(logPath);
			outPath = Path.Combine(decodedDir, outPath +".ulg");
			// decode the file
			using (FileStream df = File.Open(outPath, FileMode.Create))
			using (var writer = new BinaryWriter(df))
			{
				// Decryption XORs each 16-byte block with the same four key words; a 20-byte body,
				// for example, gives one XORed block plus 4 raw bytes.
				while (reader.BaseStream.Position < reader.BaseStream.Length)
				{
					var buffer = new uint[4];
					// Checked before each block so that only full 16-byte blocks are XORed; a
					// shorter tail goes to the else branch, which ends the loop.
					long bytesLeft = reader.BaseStream.Length - reader.BaseStream.Position;
					if (bytesLeft >= 16)
					{
						for (int i = 0; i < 4; i++)
						{
							// read 32 bit as uint32_t (4 * 8b = 32 bit)
							buffer[i] = reader.ReadUInt32();
							// decode with XOR
							buffer[i] ^= key[i];
							// write to decoded file
							writer.Write(buffer[i]);
						}
					}
					else
					{
						// Possibly incomplete 128 bit block due to shutdown while logging was active.
						// The remaining bytes are written as they are.
						var bytes = reader.ReadBytes((int)bytesLeft);

						writer.Write(bytes);

						Console.WriteLine("...done");
						return "Ok";
					}
				}
			}
		}

		Console.WriteLine("...done");
		return "Ok";
	} //End ReadLog

	/// <summary>
	/// Reads key file into the static Keys dictionary
	/// </summary>
	/// <param name="keysPath">key file</param>
	/// <param name="keyStore">if empty will read keys in RAM, else also copy to file</param>
	public static void ReadKeys(string keysPath, string keyStore = "")
	{
		foreach (string line in File.ReadLines(keysPath))
		{
			if(string.IsNullOrEmpty(line)) continue;
			// Upper-casing lets hashes match Keys regardless of case; a valid line is "HASH
			// K0:K1:K2:K3", one space, eight-character hash, four hex words.
			string[] splitStr = line.ToUpper().Split( ' ');
			if (splitStr.Length != 2 || splitStr[0].Length != 8)
			{
				Console.WriteLine($"  keys file {keysPath}: wrong line '{line}'");
				continue;
			}

			string hashStr = splitStr[0]; // "file hash"
			string[] keyStr = splitStr[1].Split(':'); // 4 x uint32_t
			if (keyStr.Length != 4)
			{
				Console.WriteLine($"  keys file {keysPath}: wrong key '{splitStr[1]}'");
				continue;
			}

			uint[] key = new uint[4];
			for (int i = 0; i < 4; i++)
			{
				// Throws on a word that is not hex or exceeds 32 bits, which stops the whole key
				// file read.
				key[i] = uint.Parse(keyStr[i], NumberStyles.HexNumber);
			}

			// A repeated hash overwrites the earlier key, so the last entry read wins.
			Keys[hashStr] = key;
			// Lines from folder key files are appended to the shared key store; lines read from
			// the store itself are not appended again.
			if(!string.IsNullOrEmpty(keyStore))
				AppendKey(keyStore, line+'\n');
		}
	}

	/// <summary>
	/// Appends a line to the key store; a write error reaches the caller.
	/// </summary>
	private static void AppendKey(string keyPath, string line)
	{
		using var writer = new StreamWriter(keyPath, true);
		writer.Write(line);
	}

	/// <summary>
	/// Load the desired type named by a filename
	/// </summary>
	/// <param name="file">json file path</param>
	/// <typeparam name="T">Desired Json Type</typeparam>
	/// <returns></returns>
	public static T? ReadJson<T>(string file) where T : class
	{
		using (StreamReader r = File.OpenText(file))
		{
			JsonSerializer serializer = new JsonSerializer();
			serializer.Converters.Add(new StringEnumConverter());
			return serializer.Deserialize(r, typeof(T)) as T;
		}
	}
}
