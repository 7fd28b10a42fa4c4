/*
 * Tests two guards on a release download. ReleaseManifest.Verify is checked against manifests
 * signed here with a throwaway RSA key, and SignedDelivery.ReadExternalAttributes against a zip
 * built in memory. Signed and Payload build the manifest JSON, and the fixed Now is passed in as
 * the clock. The assembly attribute turns off test parallelism for the whole test assembly, so the
 * UI-thread and stub-based tests in the other classes run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SELSABEX.Launcher;
using Shared;
using Xunit;
using Json = _i.Backend.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELSABEX.Launcher.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// Payload marks each manifest as issued 30 before this value, with its expiry given by the
        /// caller.
        /// </summary>
        const long Now = 1800000000;

        /// <summary>
        /// Signs the UTF-8 bytes of the payload's JSON with SHA-256 and PKCS#1 v1.5 padding, and
        /// returns JSON holding both byte arrays as Base64. Verify therefore has to check the
        /// signature over exactly the decoded payload bytes.
        /// </summary>
        static string Signed(RSA key, object payload)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Encode(payload));
            byte[] signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Json.Encode(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
        }

        /// <summary>
        /// Only url and expires vary between manifests; the other fields are fixed.
        /// </summary>
        static object Payload(string url, long expires)
        {
            return new { sequence = 4, version = "1.2.0", url, size = 2048, sha256 = new string('a', 64), issued_at = Now - 30, expires_at = expires };
        }

        [Fact]
        public void VerifyAcceptsOnlyAnUntouchedCurrentHttpsManifestUnderThePinnedKey()
        {
            using (RSA key = RSA.Create())
            using (RSA other = RSA.Create())
            {
                key.KeySize = 2048;
                other.KeySize = 2048;
                // Exports only the public part of the key, which is what Verify receives as the
                // pinned key.
                string pinned = key.ToXmlString(false);
                string good = Signed(key, Payload("https://downloads.test/client.zip", Now + 600));

                ReleaseManifest manifest = ReleaseManifest.Verify(good, pinned, Now);
                Assert.Equal(4, manifest.Sequence);
                Assert.Equal("1.2.0", manifest.Version);
                Assert.Equal(2048, manifest.Size);
                Assert.Equal("https://downloads.test/client.zip", manifest.Url);

                var body = Json.Read(good);
                byte[] payload = Convert.FromBase64String(Json.Text(body, "payload"));
                // Flipping the lowest bit of the middle payload byte leaves the JSON wrapper valid
                // but breaks the signature.
                payload[payload.Length / 2] ^= 1;
                string tampered = Json.Encode(new { payload = Convert.ToBase64String(payload), signature = Json.Text(body, "signature") });
                Assert.Throws<InvalidDataException>(() => ReleaseManifest.Verify(tampered, pinned, Now));
                // A valid signature checked against a different key's public XML must also fail.
                Assert.Throws<InvalidDataException>(() => ReleaseManifest.Verify(good, other.ToXmlString(false), Now));
                // The good manifest expires at Now + 600, and verifying at exactly that time
                // throws, so a manifest is refused once the clock reaches its expiry.
                Assert.Throws<InvalidDataException>(() => ReleaseManifest.Verify(good, pinned, Now + 600));
                Assert.Throws<InvalidDataException>(() => ReleaseManifest.Verify(Signed(key, Payload("http://downloads.test/client.zip", Now + 600)), pinned, Now));
                Assert.Equal("http://127.0.0.1:8080/r.zip", ReleaseManifest.Verify(Signed(key, Payload("http://127.0.0.1:8080/r.zip", Now + 600)), pinned, Now).Url);
            }
        }

        [Fact]
        public void ReadExternalAttributesReadsTheCentralDirectoryAndRefusesATruncatedZip()
        {
            byte[] zip;
            using (MemoryStream memory = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (string name in new[] { "SELSABEX.Module.pkg.enc", "selsabex.dll", "module-metadata.json" })
                    {
                        ZipArchiveEntry entry = archive.CreateEntry(name);
                        // Only selsabex.dll gets a nonzero external attribute. The unchecked cast
                        // is needed because 0xA1FF0000 is larger than int.MaxValue.
                        entry.ExternalAttributes = name == "selsabex.dll" ? unchecked((int)0xA1FF0000) : 0;
                        using (Stream s = entry.Open()) s.WriteByte(1);
                    }
                }
                // Opening the archive with leaveOpen set kept memory usable after the archive was
                // disposed and had written its central directory, so ToArray gets the finished
                // zip.
                zip = memory.ToArray();
            }

            var attributes = SignedDelivery.ReadExternalAttributes(new MemoryStream(zip));
            Assert.Equal(3, attributes.Count);
            Assert.Equal(unchecked((int)0xA1FF0000), attributes["selsabex.dll"]);
            Assert.Equal(0, attributes["module-metadata.json"]);

            // Dropping the last 8 bytes cuts into the end-of-central-directory record at the tail
            // of the zip, which must be refused rather than read.
            Assert.Throws<InvalidDataException>(() => SignedDelivery.ReadExternalAttributes(new MemoryStream(zip, 0, zip.Length - 8)));
        }
    }
}
