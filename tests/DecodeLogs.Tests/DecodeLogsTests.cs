/*
 * Tests run the DecodeLogs program against a temporary log folder and a fake HOME, then check
 * where each file ends up. Most tests write plain, encoded or key files, run Main by reflection
 * and compare the results byte for byte with the input. Encode builds encoded logs with the fixed
 * Key, so decoded output can be checked against Plain. The constructor redirects HOME and clears
 * the shared Keys table, and Dispose restores HOME and deletes the temporary tree. The last two
 * tests call ReadKeys and ReadLog directly.
 */
using System.Reflection;
using System.Text;
using Xunit;

// Keys, Config and HOME are process-wide, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DecodeLogsTests : IDisposable
{
	static readonly uint[] Key = { 0x11223344, 0xDEADBEEF, 0x0BADF00D, 0xCAFEBABE };
	/// <summary>
	/// The same four words as Key in mixed-case hex, filed under the hash 0xC0FFEE that the tests
	/// pass to Encode.
	/// </summary>
	const string KeyLine = "00C0FFEE 11223344:deadbeef:0BADF00D:CAFEBABE";
	readonly string root = Directory.CreateTempSubdirectory("decodelogs").FullName;
	readonly string dir;
	readonly string userFolder;
	/// <summary>
	/// Saved before the constructor changes HOME, so Dispose can put it back.
	/// </summary>
	readonly string? home = Environment.GetEnvironmentVariable("HOME");

	public DecodeLogsTests()
	{
		// The program's user folder lies in HOME's Documents folder.
		Directory.CreateDirectory(Path.Combine(root, "home", "Documents"));
		Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
		userFolder = Path.Combine(root, "home", "Documents", "TelvaVio");
		dir = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
		// Keys is static, so keys loaded by an earlier test would otherwise let a later test
		// decode logs that should stay undecoded, such as nokey.xlg.
		DecodeLogs.Keys.Clear();
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("HOME", home);
		Directory.Delete(root, true);
	}

	// Runs Main as the program does; its closing ReadKey throws once the work is done.
	static void RunMain(string arg)
	{
		var main = typeof(DecodeLogs).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
		// DoNotWrapExceptions lets the InvalidOperationException come through as itself rather
		// than inside a TargetInvocationException, so Assert.Throws sees the expected type.
		Assert.Throws<InvalidOperationException>(() =>
			main.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { new[] { arg } }, null));
	}

	// An xcryptme log: header, little-endian hash, each full 16-byte block XORed with the key.
	static byte[] Encode(uint hash, byte[] plain)
	{
		byte[] body = (byte[])plain.Clone();
		// Only full blocks are XORed: Plain is 45 bytes, so the blocks at 0 and 16 are encoded and
		// the last 13 bytes stay as they are.
		for (int i = 0; i + 16 <= body.Length; i += 16)
			for (int w = 0; w < 4; w++)
				BitConverter.GetBytes(BitConverter.ToUInt32(body, i + 4 * w) ^ Key[w]).CopyTo(body, i + 4 * w);
		// An 8-byte ASCII header, then the 4-byte hash in BitConverter order, then the body.
		return Encoding.ASCII.GetBytes("xcryptme").Concat(BitConverter.GetBytes(hash)).Concat(body).ToArray();
	}

	static readonly byte[] Plain = Encoding.ASCII.GetBytes("ULog plain flight data: two blocks and a tail");

	/// <summary>
	/// For example, In("decoded", "flight.ulg") gives dir/decoded/flight.ulg.
	/// </summary>
	string In(params string[] parts) => Path.Combine(new[] { dir }.Concat(parts).ToArray());

	[Fact]
	public void DecodesLogWithKnownHash()
	{
		File.WriteAllText(In("decode_keys.txt"), KeyLine + "\n");
		File.WriteAllBytes(In("flight.xlg"), Encode(0xC0FFEE, Plain));
		RunMain(dir);
		Assert.Equal(Plain, File.ReadAllBytes(In("decoded", "flight.ulg")));
		// The processed folder holds the untouched encoded input, and the original is moved out of
		// the input folder.
		Assert.Equal(Encode(0xC0FFEE, Plain), File.ReadAllBytes(In("processed", "flight.xlg")));
		Assert.False(File.Exists(In("flight.xlg")));
	}

	[Fact]
	public void ImportsKeysFileBeforeLogs()
	{
		File.WriteAllText(In("new.keys"), "not a key line\n" + KeyLine + "\n");
		// The .ulg name with an xcryptme body still gets decoded, so the header decides and not
		// the extension. The user key file ends up holding only the valid line.
		File.WriteAllBytes(In("flight.ulg"), Encode(0xC0FFEE, Plain));
		RunMain(dir);
		Assert.Equal(Plain, File.ReadAllBytes(In("decoded", "flight.ulg")));
		Assert.Equal(KeyLine + "\n", File.ReadAllText(Path.Combine(userFolder, "decode_keys.txt")));
		Assert.True(File.Exists(In("processed", "new.keys")));
		Assert.False(File.Exists(In("new.keys")));
	}

	[Fact]
	public void SortsPlainAndUnknownLogs()
	{
		File.WriteAllBytes(In("plain.ulg"), Plain);
		// This text has neither header, while nokey.xlg has a header but no known key. Both go to
		// nondecoded, and the plain log is copied unchanged to decoded.
		File.WriteAllText(In("other.xlg"), "neither header");
		File.WriteAllBytes(In("nokey.xlg"), Encode(0xC0FFEE, Plain));
		RunMain(dir);
		Assert.Equal(Plain, File.ReadAllBytes(In("decoded", "plain.ulg")));
		Assert.True(File.Exists(In("nondecoded", "other.xlg")));
		Assert.True(File.Exists(In("nondecoded", "nokey.xlg")));
		foreach (string name in new[] { "plain.ulg", "other.xlg", "nokey.xlg" })
			Assert.True(File.Exists(In("processed", name)) && !File.Exists(In(name)));
	}

	[Fact]
	public void SeedsSettingsAndPrefersWorkingFolderConfig()
	{
		RunMain(dir);
		foreach (string name in new[] { "decode_config.json", "decode_keys.txt" })
			Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)),
				File.ReadAllText(Path.Combine(userFolder, name)));

		// A config in the working folder wins, and its folder names resolve under input_dir, so
		// dec and done appear inside sub.
		File.WriteAllText(In("decode_config.json"), """
			{ "input_dir": "sub", "decoded_dir": "dec", "nondecoded_dir": "non",
			  "processed_dir": "done", "keys": "decode_keys.txt" }
			""");
		Directory.CreateDirectory(In("sub"));
		File.WriteAllBytes(In("sub", "plain.ulg"), Plain);
		RunMain(dir);
		Assert.True(File.Exists(In("sub", "dec", "plain.ulg")));
		Assert.True(File.Exists(In("sub", "done", "plain.ulg")));
	}

	[Fact]
	public void BareLogNameProcessesCurrentFolder()
	{
		File.WriteAllBytes(In("plain.ulg"), Plain);
		string cwd = Environment.CurrentDirectory;
		// The current directory is process-wide, so the finally block restores it for later tests.
		Environment.CurrentDirectory = dir;
		try { RunMain("plain.ulg"); }
		finally { Environment.CurrentDirectory = cwd; }
		Assert.Equal(Plain, File.ReadAllBytes(In("decoded", "plain.ulg")));
		Assert.True(File.Exists(In("processed", "plain.ulg")));
	}

	[Fact]
	public void ReadKeysSkipsBadLinesAndLastKeyWins()
	{
		// Later lines for the same hash replace earlier ones. A lower-case hash is stored in upper
		// case. A 7-digit hash, a double space, three words or a bare hash are each skipped.
		File.WriteAllText(In("k.keys"), string.Join("\n",
			"00000001 1:2:3:4",
			"00000001 5:6:7:8",
			"0000abcd 11223344:DEADBEEF:0BADF00D:CAFEBABE",
			"0000002 1:2:3:4",
			"00000003  1:2:3:4",
			"00000004 1:2:3",
			"00000005"));
		DecodeLogs.ReadKeys(In("k.keys"));
		Assert.Equal(new[] { "00000001", "0000ABCD" }, DecodeLogs.Keys.Keys.Order());
		Assert.Equal(new uint[] { 5, 6, 7, 8 }, DecodeLogs.Keys["00000001"]);

		// The lower-case hash in the key file matches the log's hash.
		File.WriteAllBytes(In("lower.xlg"), Encode(0xABCD, Plain));
		Directory.CreateDirectory(In("out"));
		Assert.Equal("Ok", DecodeLogs.ReadLog(In("lower.xlg"), In("out")));
		Assert.Equal(Plain, File.ReadAllBytes(In("out", "lower.ulg")));
	}

	[Fact]
	public void ReadKeysThrowsOnNonHexWord()
	{
		File.WriteAllText(In("k.keys"), "00000001 1:2:3:XYZ\n");
		// A well-formed line with a word that is not hex throws, unlike the malformed lines above,
		// which are skipped.
		Assert.Throws<FormatException>(() => DecodeLogs.ReadKeys(In("k.keys")));
	}
}
