/*
 * Runs the Linux self-test from one entry point: Run creates a unique temporary directory,
 * executes each check in order and deletes the directory in finally whatever the outcome. Check
 * and Reject are handed to the separate test groups, so every assertion shares one pass counter
 * and one PASS line format. The first failing assertion or unexpected exception aborts the run,
 * prints SELFTEST FAILED with the exception and returns 1; success prints the total and returns 0.
 */
using System;
using System.IO;
using SoldeLin.Client;
using SoldeLin.Compatibility;
namespace SoldeLin.Linux;
public static class SelfTest
{
	/// <summary>
	/// Number of assertions passed so far; it is static, so it accumulates across calls to Run.
	/// </summary>
	private static int count;
	private static void Check(bool result, string label)
	{
		// A false result throws with the label, and Run turns that into a failed exit code.
		if (!result) throw new Exception(label);
		count++;
		Console.WriteLine("PASS " + label);
	}
	/// <summary>
	/// Passes only when the action throws IOException, CryptographicException or ArgumentException,
	/// including their subclasses; any other exception propagates, and returning normally fails
	/// with "Not rejected".
	/// </summary>
	private static void Reject(Action action, string label)
	{
		try
		{
			action();
		}
		catch (Exception exception) when
			(exception is System.IO.IOException or System.Security.Cryptography.CryptographicException or ArgumentException)
		{
			Check(true, label);
			return;
		}
		throw new Exception("Not rejected: " + label);
	}
	public static int Run()
	{
		// A fresh GUID in the name keeps repeated or parallel runs from sharing files.
		string directory = Path.Combine(Path.GetTempPath(), "soldelin-test-" + Guid.NewGuid().ToString("N"));
		try
		{
			Directory.CreateDirectory(directory);
			byte[] seed = Crypto.Random(32);
			byte[] value = System.Text.Encoding.UTF8.GetBytes("Linux self-test");
			byte[] signed = Crypto.Sign(value, seed);
			Check(Convert.ToHexString(Crypto.VerifySigned(signed,Crypto.PublicSigningKey(seed)))==Convert.ToHexString(value), "Ed25519 signing and verification");
			// Flipping one bit in the signed blob must make verification throw.
			signed[70] ^= 1;
			Reject(() => { Crypto.VerifySigned(signed,Crypto.PublicSigningKey(seed));}, "Tampered identity signature rejected");
			var reader = new Wire.Reader(new Wire.Writer().Text(1, "Проверка").Signed(2, -17).Number(3, 123).ToArray());
			Check(reader.Text(1)=="Проверка" && reader.Signed(2)==-17 && reader.Number(3)==123, "Interoperable wire integers and UTF-8");
			// Eight attempts for the same key are allowed, so the ninth must be refused.
			for(int attempt=0;attempt<8;attempt++)HostPasswordBudget.Take("735601139");
			Reject(()=>{HostPasswordBudget.Take("735601139");},"Ninth password attempt throttled across sessions");
			ProxyTests.Run(Check);
			LinuxPackageUpdates.Test(Check);
			// The capabilities message must carry 2 in field 64, which the label ties to the
			// clipboard-file feature being absent.
			Check(new Wire.Reader(new ViewerOptions().Message(Runtime.Capabilities, false).ToArray()).Number(64)==2,"Unsupported clipboard-file feature is not advertised");
			string profile = Path.Combine(directory, "profile");
			string id; byte[] publicKey;
			using (new Profile(profile, false))
			{
				using (DeviceIdentity identity = DeviceIdentity.LoadOrCreate(profile, false)){id=identity.Id;publicKey=identity.PublicKey;}
				// While the first Profile is still held, opening a second one on the same path
				// must fail.
				Reject(() => { new Profile(profile, false); }, "Concurrent profile owner rejected");
				byte[] sealed_ = ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
				// One bit is flipped in the protected output so that Unprotect must detect the
				// change.
				sealed_[15] ^= 1;
				Reject(() => { ProtectedData.Unprotect(sealed_, null, DataProtectionScope.CurrentUser); }, "Tampered profile rejected");
			}
			// Reopening after dispose must load the same ID and public key rather than create new
			// ones.
			using (new Profile(profile, false))
			using (DeviceIdentity loaded = DeviceIdentity.LoadExisting(profile))
			{
				Check(id == loaded.Id && Convert.ToHexString(publicKey) == Convert.ToHexString(loaded.PublicKey), "ID and signing key survive restart");
				// Neither group nor others may have read permission on the key file.
				Check((File.GetUnixFileMode(Path.Combine(profile,"profile.key")) & (UnixFileMode.GroupRead|UnixFileMode.OtherRead))==0,"Profile key is private");
				FeatureTests.Run(profile, Check);
			}
			ConnectionTests.Run(directory, Check);
			ConnectionLifetimeTests.Run(Check);
			MediaTests.Run(directory, Check);
			IdentityPlanTests.Run(Check);
			AccountPaymentTests.Run(directory,Check);
			ReportTests.Run(Check);
			SecurityTests.Run(directory, Check);
			KeyboardTests.Run(Check);
			ViewerGeometryTests.Run(Check);
			ContentTests.Run(directory, Check);
			PresenceTests.Run(Check);
			ClipboardFileTests.Run(directory, Check);
			// Each of these groups gets its own Profile, which is held while its tests run and
			// released afterward.
			using(Profile policyProfile=new Profile(Path.Combine(directory,"console-policy"),false))ConsolePolicyTests.Run(policyProfile.Path,Check);
			using(Profile startupProfile=new Profile(Path.Combine(directory,"owner-startup"),false))HostBridgeStartupTests.Run(startupProfile.Path,Check);
			string share = Path.Combine(directory, "share");
			Directory.CreateDirectory(share);
			var shared = new SharedFiles(share);
			// The path leaves share through "..", so Resolve must refuse it.
			Reject(() => { shared.Resolve(Path.Combine(share, "..", "outside"), true); }, "File traversal rejected");
			// A symlink inside share points back at the test directory, so following it would
			// leave the shared root.
			Directory.CreateSymbolicLink(Path.Combine(share, "redirect"), directory);
			Reject(() => { shared.Resolve(Path.Combine(share, "redirect", "secret"), true); }, "File symlink escape rejected");
			// With "/" as the root, ordinary folders resolve unchanged, but the root itself,
			// device files and entries under /proc and /sys are refused.
			var all=new SharedFiles("/");
			Check(all.Resolve(share,false)==share,"Explicit all-disks scope can reach an ordinary user folder");
			Reject(()=>{all.ProtectRoot("/");},"All-disks root cannot be removed or renamed");
			Reject(()=>{all.Resolve("/dev/null",false);},"Character device excluded from file transfer");
			Reject(()=>{all.Resolve("/proc/self/status",false);},"Process pseudo-file excluded from file transfer");
			Reject(()=>{all.Resolve("/sys/kernel",false);},"Kernel pseudo-filesystem excluded from file transfer");
			string fifo=Path.Combine(share,"qa-fifo");
			// mkfifo runs directly without a shell, so the path is passed as a single argument.
			var fifoInfo=new System.Diagnostics.ProcessStartInfo("mkfifo");fifoInfo.UseShellExecute=false;fifoInfo.ArgumentList.Add(fifo);
			using(System.Diagnostics.Process fifoProcess=System.Diagnostics.Process.Start(fifoInfo)!){fifoProcess.WaitForExit();Check(fifoProcess.ExitCode==0,"Real private FIFO fixture created");}
			// A FIFO must be refused before it is opened, because opening one can block.
			Reject(()=>{all.Resolve(fifo,false);},"FIFO rejected before opening so transfer cannot hang");
			Check(!LinuxFileBoundary.Visible(fifo),"Non-regular entry omitted from remote listing");
			File.Delete(fifo);
			foreach (VideoKind kind in new[] { VideoKind.Vp8, VideoKind.Vp9 })
			{
				// The 640x360 test image is one full-size plane filled with 96, followed by half
				// that size filled with 128.
				byte[] test = new byte[640 * 360 * 3 / 2];
				Array.Fill(test, (byte)96, 0, 640 * 360);
				Array.Fill(test, (byte)128, 640 * 360, 640 * 360 / 2);
				using var encoder = new VideoCodec(true, 640, 360, 20, kind, quality: 65, budgetKbps: 1400);
				using var decoder = new VideoCodec(false, 640, 360, 20, kind);
				bool decoded = false;
				// An encoder may buffer its input, so up to five frames are fed at timestamps 0,
				// 50, 100 and so on until the decoder yields an image.
				for (int pass = 0; pass < 5 && !decoded; pass++)
				{
					encoder.Input(test, pass * 50);
					// Every packet the encoder has ready is drained and handed straight to the
					// decoder.
					byte[]? encoded;while((encoded=encoder.Output(out long outputTime,out bool key))!=null)
					{
						decoder.Input(encoded,outputTime);
						byte[]? output = decoder.Output(out outputTime, out key);
						if (output != null)
						{
							// The decoded image must have the same size, and its first byte must
							// be within 8 of 96, which allows for lossy coding.
							Check(output.Length == test.Length && Math.Abs(output[0] - 96) <= 8, kind + " first-frame encode/decode");
							decoded = true;
						}
					}
				}
				Check(decoded, kind + " produces a first image within five inputs");
			}
			// Screen capture needs a real display, so it runs only when SOLDELIN_LAB is 1.
			if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") == "1")
			{
				using var desktop = new NativeDesktop(null, null);
				// A captured frame must be width×height×3/2 bytes, the same layout the codec test
				// uses.
				Check(desktop.Capture().Length == desktop.Width * desktop.Height * 3 / 2, "Isolated X11 screen capture");
				desktop.ReleaseInput();
			}
			FileProtocolTest.Run(directory);
			count += 5;
			Console.WriteLine("SELFTEST OK " + count);
			return 0;
		}
		catch (Exception exception)
		{
			Console.Error.WriteLine("SELFTEST FAILED " + exception);
			return 1;
		}
		finally
		{
			// The whole temporary tree, including profiles and fixtures, is removed recursively
			// whether the run passed or failed.
			if (Directory.Exists(directory))
				Directory.Delete(directory, true);
		}
	}
}
