/*
 * Unit tests for the shared helpers: big-endian byte packing, deletion of old files, hashing,
 * equality by id, license code formatting, reading an ini section into a config object, and number
 * checks plus a failed port open in the CTI class.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Ixririo.Lib;
using Ixririo.Lib.Cti;
using Ixririo.Lib.License;
using Xunit;

namespace Tests
{
	public class LibTest
	{
		[Fact]
		public void BytesUtilIsBigEndian()
		{
			var buf = new byte[8];
			// 0x89ABCDEF does not fit in an int, so unchecked reinterprets it as a negative value,
			// and its high byte 0x89 lands first in the buffer.
			BytesUtil.Int32ToBytes(unchecked((int)0x89ABCDEF), buf, 0);
			Assert.Equal(new byte[] { 0x89, 0xAB, 0xCD, 0xEF, 0, 0, 0, 0 }, buf);
			Assert.Equal(unchecked((int)0x89ABCDEF), BytesUtil.BytesToInt32(buf, 0));

			// Offset 1 checks that writes start at the given position, on top of bytes left by the
			// previous call.
			BytesUtil.Uint16ToBytes(0xFF80, buf, 1);
			Assert.Equal(0xFF80, BytesUtil.BytesToUint16(buf, 1));

			var value = unchecked((long)0x8899AABBCCDDEEFF);
			BytesUtil.LongToBytes(value, buf, 0);
			Assert.Equal(0x88, buf[0]);
			Assert.Equal(value, BytesUtil.BytesToLong(buf, 0));
		}

		[Fact]
		public void DeleteFilesBeforeRemovesOnlyOldFiles()
		{
			// A fresh directory named by a GUID keeps the test's files apart from anything else in
			// the temp folder.
			var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			var oldFile = Path.Combine(dir, "old.log");
			var newFile = Path.Combine(dir, "new.log");
			File.WriteAllText(oldFile, "");
			File.WriteAllText(newFile, "");
			// The file is three days old against a two-day cutoff, so only this file qualifies for
			// deletion.
			File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-3));

			FileUtil.DeleteFilesBefore(dir, 2);
			Assert.False(File.Exists(oldFile));
			Assert.True(File.Exists(newFile));

			Directory.Delete(dir, true);
			// A second call on the deleted directory must complete without throwing.
			FileUtil.DeleteFilesBefore(dir, 2);
		}

		[Fact]
		public void HashIsLowerCaseMd5()
		{
			Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HashUtil.Hash("abc"));
		}

		[Fact]
		public void IdPrimaryObjEqualsById()
		{
			var a = new IdPrimaryObj { id = 7 };
			// Equality and hash code follow the id alone, and a string holding the same digits is
			// not equal.
			Assert.Equal(a, new IdPrimaryObj { id = 7 });
			Assert.Equal(a.GetHashCode(), new IdPrimaryObj { id = 7 }.GetHashCode());
			Assert.NotEqual(a, new IdPrimaryObj { id = 8 });
			Assert.False(a.Equals("7"));
		}

		[Fact]
		public void EncryptorFormsCodesAndRejectsWrongOnes()
		{
			// Hyphens are dropped and short input is padded with zeros to five groups of four.
			// From longer input only the last 20 characters are kept.
			Assert.Equal("1234-0000-0000-0000-0000", Encryptor.EncodeStr("12-34"));
			Assert.Equal("GHIJ-KLMN-OPQR-STUV-WXYZ", Encryptor.EncodeStr("ABCDEF-GHIJKLMNOPQRSTUVWXYZ"));
			// Decrypting arbitrary hex must raise a cryptographic exception instead of returning a
			// value.
			Assert.ThrowsAny<CryptographicException>(() => Encryptor.Decrypt("0123456789ABCDEF"));
		}

		[Fact]
		public void ReadConfigFileFillsFieldsFromSection()
		{
			var path = Path.GetTempFileName();
			// toPort=1 in [Other] must be ignored, spaces around the equals sign are trimmed, and
			// serverPort, absent from the file, stays 11280.
			File.WriteAllText(path, "[Other]\ntoPort=1\n\n[Config]\nserverAddr = example.test\ntoPort=8080\n");
			var config = new SockM.Config();

			ConfigReader.ReadConfigFile(config, path);
			File.Delete(path);

			Assert.Equal("example.test", config.serverAddr);
			Assert.Equal(8080, config.toPort);
			Assert.Equal(11280, config.serverPort);
		}

		[Fact]
		public void CtiChecksNumbersAndMissingPorts()
		{
			Assert.True(Cti.IsValidNumber("0312345678"));
			Assert.False(Cti.IsValidNumber(""));
			Assert.False(Cti.IsValidNumber(Cti.NUMBER_NONOTICE));

			var cti = new Cti();
			// Opening a device that does not exist returns false instead of throwing, and leaves
			// the object not connecting.
			Assert.False(cti.Open("/dev/no-such-port", Cti.TYPE_ND3));
			Assert.False(cti.IsConnecting());
		}
	}
}
