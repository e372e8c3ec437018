/*
 * Runs SpringCoreSE one command at a time and checks the certificates, keys, signatures and
 * requests it writes by opening them with the openssl command-line tool in the same folder. Within
 * a test, commands share one runner, so what the device keeps carries from one run to the next: a
 * stored certificate, a key in a slot, a blanked chip. Files are compared after openssl re-encodes
 * them or against files openssl made. The -d option gets the same data on standard output instead
 * of in a file.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SpringCoreSE run as a user runs it; what it writes is opened with openssl.
	/// </summary>
	public class SpringCoreSETests
	{
		/// <summary>
		/// Starts openssl with the runner's folder as working directory, so relative file names
		/// resolve there. Any non-zero exit fails the test, with the arguments and output as the
		/// message; the other test classes call it too.
		/// </summary>
		internal static string OpenSsl(ProgramRunner runner, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.WorkingDirectory = runner.Folder;
			using (Process p = Process.Start(info))
			{
				string error = p.StandardError.ReadToEndAsync().Result;
				// The returned text is standard output followed by standard error, so assertions
				// can search what openssl writes to either stream.
				string output = p.StandardOutput.ReadToEnd() + error;
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, "openssl " + arguments + ":\n" + output);
				return output;
			}
		}

		private static RunningProgram Run(ProgramRunner runner, string arguments)
		{
			return runner.Run("SpringCoreSE", arguments);
		}

		private static string Text(ProgramRunner runner, string file)
		{
			return File.ReadAllText(Path.Combine(runner.Folder, file));
		}

		[Fact]
		public void X509CertificateIsWrittenAndReadBack()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// Makes a self-signed P-256 certificate with an unencrypted key (-nodes) and one
				// day of validity, to be stored in the device.
				OpenSsl(runner, "req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout key.pem -out crt.pem -subj /CN=test -days 1");

				// Before any setcrt, index 3 holds nothing, so getcrt prints the message and exits
				// non-zero.
				RunningProgram empty = Run(runner, "x509 getcrt 3 out.pem");
				Assert.Contains("The device does not have a certificate at index 3", empty.Output);
				Assert.NotEqual(0, empty.ExitCode);

				Assert.Equal(0, Run(runner, "x509 setcrt 3 crt.pem").ExitCode);
				Assert.Equal(0, Run(runner, "x509 getcrt 3 out.pem").ExitCode);
				// Both files go through openssl x509, which prints the certificate again as PEM,
				// so the comparison is of the certificate, not of each file's layout.
				Assert.Equal(OpenSsl(runner, "x509 -in crt.pem"), OpenSsl(runner, "x509 -in out.pem"));

				// With -d, getcrt prints the certificate instead of writing a file; the output
				// must equal out.pem exactly.
				RunningProgram dump = Run(runner, "x509 getcrt 3 -d");
				Assert.Equal(Text(runner, "out.pem"), dump.Output);

				// The text between the PEM markers is not valid base64, so setcrt finds no
				// certificate and names the file.
				File.WriteAllText(Path.Combine(runner.Folder, "damaged.pem"), "-----BEGIN CERTIFICATE-----\nMIIB*damaged\n-----END CERTIFICATE-----\n");
				Assert.Contains("No certificate in file damaged.pem", Run(runner, "x509 setcrt 4 damaged.pem").Output);
			}
		}

		[Fact]
		public void X509SubjectFollowsTheMode()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The OU follows the number given: 33 gives Messaging, 17 gives Direct and 3 gives
				// no subject. In a file the subject is written without spaces; with -d it appears
				// in openssl's spaced form.
				Assert.Equal(0, Run(runner, "x509 subject 33 subject.txt").ExitCode);
				Assert.Equal("OU=SpringCore Messaging,CN=5C000001", Text(runner, "subject.txt"));

				Assert.Contains("subject=OU = SpringCore Direct, CN = 5C000001", Run(runner, "x509 subject 17 -d").Output);
				Assert.Contains("Failed to get subject", Run(runner, "x509 subject 3 -d").Output);
			}
		}

		[Fact]
		public void SamAvBlankDisablesThePkiUntilInit()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// Generating RSA key 0 first shows the PKI works before blank.
				Assert.Equal(0, Run(runner, "samav-rsa 0 genkey").ExitCode);

				RunningProgram blank = Run(runner, "samav blank");
				Assert.Contains("Resetting SAM AV", blank.Output);
				Assert.Equal(0, blank.ExitCode);
				// After blank, both reading the public key and generating a key fail until samav
				// init is run; after that genkey succeeds again.
				Assert.Contains("Failed to read the RSA public key from the device", Run(runner, "samav-rsa 0 getpub -d").Output);
				Assert.Contains("RSA key generation failed", Run(runner, "samav-rsa 0 genkey").Output);

				Assert.Equal(0, Run(runner, "samav init").ExitCode);
				Assert.Equal(0, Run(runner, "samav-rsa 0 genkey").ExitCode);
			}
		}

		[Fact]
		public void SamAvRsaGeneratesAKeyPair()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The key is generated with the rsa form and read back with the samav-rsa form, so
				// the test relies on both forms reaching slot 1.
				RunningProgram genkey = Run(runner, "rsa 1 genkey");
				Assert.Contains("Generating RSA key", genkey.Output);
				Assert.Equal(0, genkey.ExitCode);

				Assert.Equal(0, Run(runner, "samav-rsa 1 getpub pub.pem").ExitCode);
				Assert.Contains("Public-Key: (2048 bit)", OpenSsl(runner, "pkey -pubin -in pub.pem -noout -text"));
			}
		}

		[Fact]
		public void SamAvRsaKeyRoundTripSignsAndVerifies()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// -traditional writes the private key in PKCS#1 form, the form it is loaded from
				// and later compared in.
				OpenSsl(runner, "genrsa -traditional -out rsa.pem 2048");
				OpenSsl(runner, "pkey -in rsa.pem -pubout -out expected.pem");
				File.WriteAllText(Path.Combine(runner.Folder, "message.txt"), "hello");
				// hash.bin is the binary SHA-256 of message.txt and is what sign takes; other.bin
				// is the hash of another file, used later as the wrong digest.
				OpenSsl(runner, "dgst -sha256 -binary -out hash.bin message.txt");
				OpenSsl(runner, "dgst -sha256 -binary -out other.bin rsa.pem");

				Assert.Equal(0, Run(runner, "samav-rsa 0 setkey rsa.pem").ExitCode);
				Assert.Equal(0, Run(runner, "samav-rsa 0 getpub pub.pem").ExitCode);
				Assert.Equal(Text(runner, "expected.pem"), Text(runner, "pub.pem"));
				// The private key is read back through the samav rsa form; both files are passed
				// through openssl rsa so that only the keys are compared.
				Assert.Equal(0, Run(runner, "samav rsa 0 getpri pri.pem").ExitCode);
				Assert.Equal(OpenSsl(runner, "rsa -in rsa.pem -traditional"), OpenSsl(runner, "rsa -in pri.pem -traditional"));

				Assert.Equal(0, Run(runner, "samav-rsa 0 sign hash.bin sig.bin").ExitCode);
				// openssl hashes message.txt itself and checks sig.bin against that hash with
				// pub.pem; if the signature does not verify, OpenSsl fails the test.
				OpenSsl(runner, "dgst -sha256 -verify pub.pem -signature sig.bin message.txt");
				RunningProgram dump = Run(runner, "samav-rsa 0 sign hash.bin -d");
				Assert.Equal(0, dump.ExitCode);
				// With -d the signature is printed as uppercase hex with one trailing newline; the
				// dashes BitConverter puts between bytes are removed to build the same text from
				// sig.bin. This holds only if signing the same hash again gives the same bytes.
				Assert.Equal(System.BitConverter.ToString(File.ReadAllBytes(Path.Combine(runner.Folder, "sig.bin"))).Replace("-", "") + "\n", dump.Output);

				RunningProgram verify = Run(runner, "samav-rsa 0 verify hash.bin sig.bin");
				Assert.Contains("Verification OK", verify.Output);
				Assert.Equal(0, verify.ExitCode);

				// other.bin does not match the signature, so verify prints the failure and exits
				// non-zero.
				RunningProgram wrong = Run(runner, "samav-rsa 0 verify other.bin sig.bin");
				Assert.Contains("Failed to verify RSA signature", wrong.Output);
				Assert.NotEqual(0, wrong.ExitCode);
			}
		}

		[Fact]
		public void AtChipsBlankAndInit()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// The ECC chip follows the SAM pattern: blank stops key reading and generation
				// until init. The AES chip is only checked for exit codes.
				Assert.Equal(0, Run(runner, "atecc 2 genkey").ExitCode);
				Assert.Equal(0, Run(runner, "atecc blank").ExitCode);
				Assert.Contains("Failed to read the ECC public key from the device", Run(runner, "atecc 2 getpub -d").Output);
				Assert.Contains("Failed to generate ECC private key at index 2", Run(runner, "atecc 2 genkey").Output);
				Assert.Equal(0, Run(runner, "atecc init").ExitCode);
				Assert.Equal(0, Run(runner, "atecc 2 genkey").ExitCode);

				Assert.Equal(0, Run(runner, "ataes blank").ExitCode);
				Assert.Equal(0, Run(runner, "ataes init").ExitCode);
			}
		}

		[Fact]
		public void AtEccSetKeyFromPemOrRawGivesItsPublicKey()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// One P-256 key is kept in three encodings: SEC1 PEM in ec.pem, unencrypted PKCS#8
				// in ec8.pem and SEC1 DER in ec.der, from which the scalar is cut.
				OpenSsl(runner, "ecparam -name prime256v1 -genkey -noout -out ec.pem");
				OpenSsl(runner, "pkcs8 -topk8 -nocrypt -in ec.pem -out ec8.pem");
				OpenSsl(runner, "pkey -in ec.pem -pubout -out expected.pem");
				OpenSsl(runner, "ec -in ec.pem -outform DER -out ec.der");
				// SEC1 DER: 30 77 02 01 01 04 20 <the 32-byte scalar> ...
				string scalar = System.BitConverter.ToString(File.ReadAllBytes(Path.Combine(runner.Folder, "ec.der")), 7, 32).Replace("-", "");

				// The same key goes in three ways: as SEC1 PEM into slot 3, as PKCS#8 into slot 4
				// and as the 32-byte scalar in 64 hex digits into slot 5.
				Assert.Equal(0, Run(runner, "atecc 3 setkey ec.pem").ExitCode);
				Assert.Equal(0, Run(runner, "atecc 3 getpub pub3.pem").ExitCode);
				// The public key read from slot 3 must equal the one openssl derived from ec.pem.
				Assert.Equal(Text(runner, "expected.pem"), Text(runner, "pub3.pem"));

				Assert.Equal(0, Run(runner, "atecc 4 setkey ec8.pem").ExitCode);
				Assert.Equal(0, Run(runner, "atecc 5 setkey --raw=" + scalar).ExitCode);
				// With --raw the public key is printed as X and Y, each 64 uppercase hex digits
				// (32 bytes) on its own line; equal output for slots 3, 4 and 5 shows all three
				// inputs gave one key.
				string raw = Run(runner, "atecc 4 getpub --raw").Output;
				Assert.Matches("X=[0-9A-F]{64}\nY=[0-9A-F]{64}\n", raw);
				Assert.Equal(raw, Run(runner, "atecc 5 getpub --raw").Output);
				Assert.Equal(raw, Run(runner, "atecc 3 getpub --raw").Output);
			}
		}

		[Fact]
		public void AtEccGeneratedKeyGivesSignedRequests()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// Slot 10 holds a generated key, whose public key must be on prime256v1.
				Assert.Equal(0, Run(runner, "atecc 10 genkey").ExitCode);
				Assert.Equal(0, Run(runner, "atecc 10 getpub pub.pem").ExitCode);
				Assert.Contains("ASN1 OID: prime256v1", OpenSsl(runner, "pkey -pubin -in pub.pem -noout -text"));

				Assert.Equal(0, Run(runner, "atecc 10 getcsr-direct direct.csr").ExitCode);
				// req -verify checks the request's self-signature. The output must also carry the
				// Direct subject and the same public key PEM that getpub wrote.
				string direct = OpenSsl(runner, "req -verify -in direct.csr -noout -subject -pubkey");
				Assert.Contains("verify OK", direct);
				Assert.Contains("subject=OU = SpringCore Direct, CN = 5C000001", direct);
				Assert.Contains(Text(runner, "pub.pem"), direct);

				// Each pair is a getcsr form and the OU word its request must carry; getcsr 81
				// gives the same Clients subject as getcsr-client. The files are request0.csr to
				// request3.csr.
				string[][] forms = { new[] { "getcsr-messaging", "Messaging" }, new[] { "getcsr-server", "Servers" }, new[] { "getcsr-client", "Clients" }, new[] { "getcsr 81", "Clients" } };
				for (int i = 0; i < forms.Length; i++)
				{
					string[] form = forms[i];
					string file = "request" + i + ".csr";
					Assert.Equal(0, Run(runner, "atecc 10 " + form[0] + " " + file).ExitCode);
					Assert.Contains("subject=OU = SpringCore " + form[1] + ", CN = 5C000001", OpenSsl(runner, "req -verify -in " + file + " -noout -subject"));
				}

				// getcsr 65 -d prints the PEM request on standard output. Slot 11 had no key put
				// in it in this test, and its request fails.
				Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----\n", Run(runner, "atecc 10 getcsr 65 -d").Output);
				Assert.Contains("Failed to get the certificate request from the device", Run(runner, "atecc 11 getcsr 17 -d").Output);
			}
		}

		[Fact]
		public void ExistingOutputFileNeedsForce()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// An existing subject.txt is refused with the --force hint and left holding "old";
				// a leading -y lets the same command overwrite it.
				File.WriteAllText(Path.Combine(runner.Folder, "subject.txt"), "old");

				RunningProgram refused = Run(runner, "x509 subject 17 subject.txt");
				Assert.Contains("File subject.txt already exists", refused.Output);
				Assert.Contains("Use flag --force if you want to overwrite it.", refused.Output);
				Assert.Equal("old", Text(runner, "subject.txt"));

				Assert.Equal(0, Run(runner, "-y x509 subject 17 subject.txt").ExitCode);
				Assert.Equal("OU=SpringCore Direct,CN=5C000001", Text(runner, "subject.txt"));
			}
		}

		[Fact]
		public void AtEccRefusesKeysThatAreNotP256Scalars()
		{
			using (ProgramRunner runner = new ProgramRunner())
			{
				// A P-384 key has a 48-byte scalar, so setkey refuses it; --raw=XY is refused
				// because XY is not hex.
				OpenSsl(runner, "ecparam -name secp384r1 -genkey -noout -out p384.pem");

				Assert.Contains("The private key shall be a 256-bit (e.g. 32-byte) value", Run(runner, "atecc 3 setkey p384.pem").Output);
				Assert.Contains("The argument to --raw (or -r) shall be a valid hex buffer", Run(runner, "atecc 3 setkey --raw=XY").Output);
			}
		}
	}
}
